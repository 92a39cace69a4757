/*
 * Groups a provider's display name, the CERTENROLLLib CCspInformation object it came from, and an
 * ArrayList of its algorithms, each exposed as a settable property.
 */
using System;
using System.Collections;
using CERTENROLLLib;

namespace ElmeRo
{
    public class CSPInfo
    {
        public CCspInformation Csp
        {
            get { return m_csp; }
            set { m_csp = value; }
        }

        public ArrayList CspAlgorithms
        {
            get { return m_cspAlgorithms; }
            set { m_cspAlgorithms = value; }
        }

        public String Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        private String m_name;
        private CCspInformation m_csp;
        /// <summary>
        /// Starts as an empty list rather than null, so algorithms can be added right after
        /// construction, while assigning the property replaces the whole list.
        /// </summary>
        private ArrayList m_cspAlgorithms = new ArrayList();
    }
}
