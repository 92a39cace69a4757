/*
 * Holds the data for one algorithm: a long name, a short name, and a minimum and maximum size. The
 * constructor sets all four together, and each can be read or replaced afterward through its
 * property.
 */
using System;

namespace ElmeRo
{
    public class CSPAlgorithm
    {
        private String m_name;

        public String ShortName
        {
            get { return m_shortName; }
            set { m_shortName = value; }
        }

        public String Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public int MinSize
        {
            get { return m_minSize; }
            set { m_minSize = value; }
        }

        public int MaxSize
        {
            get { return m_maxSize; }
            set { m_maxSize = value; }
        }

        private String m_shortName;
        private int m_minSize;
        private int m_maxSize;

        /// <summary>
        /// Values are stored unchecked, exactly as passed, and the long name comes before the short
        /// name in the argument order.
        /// </summary>
        public CSPAlgorithm(String name, String shortName, int minSize, int maxSize)
        {
            m_name = name;
            m_shortName = shortName;
            m_minSize = minSize;
            m_maxSize = maxSize;
        }
    }
}
