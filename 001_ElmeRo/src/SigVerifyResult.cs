using System;
using System.Collections;
using System.Text.RegularExpressions;

namespace ElmeRo
{
    /// <summary>
    /// Public result of a signature verification: a validity flag, a message and an ArrayList log
    /// of HTML-formatted entries. A new object is invalid, with an empty message and log.
    /// </summary>
    public class SigVerifyResult
    {
        /// <summary>
        /// Creates an empty SignatureResult object
        /// </summary>
        public SigVerifyResult()
        { 
            
        }

        /// <summary>
        /// Creates a SignatureResult
        /// </summary>
        /// <param name="signatureValid"></param>
        public SigVerifyResult(bool signatureValid)
        {
            m_signatureValid = signatureValid;
        }

        /// <summary>
        /// Creates an empty signatureResult object with
        /// a message to record the result of the signature verification
        /// </summary>
        /// <param name="signatureValid"></param>
        /// <param name="message"></param>
        public SigVerifyResult(bool signatureValid, String message)
        {
            m_signatureValid = signatureValid;
            m_message = message;
        }

        /// <summary>
        /// Resets the object.
        /// </summary>
        public void init()
        {
            m_signatureValid = false;
            // Clear keeps the same list object, so anyone holding a reference to Log sees it
            // empty.
            m_log.Clear();
            m_message = "";
        }


        /// <summary>
        /// True if signature is valid, false otherwise.
        /// </summary>
        public bool SignatureValid
        {
            get { return m_signatureValid; }
            set { m_signatureValid = value; }
        }

        /// <summary>
        /// A log describing the details of the signature verification
        /// </summary>
        public ArrayList Log
        {
            get { return m_log; }
            // The setter accepts null, and both log getters then throw.
            set { m_log = value; }
        }

        /// <summary>
        /// A message describing the result of the signature verification
        /// </summary>
        public String Message
        {
            get { return m_message; }
            set { m_message = value; }
        }

        /// <summary>
        /// Returns the Log as a string where each item in the ArrayList
        /// is separated by an html line break.
        /// </summary>
        /// <returns></returns>
        public String getLogAsHtml()
        {
            String log = "";
            // Entries are joined with nothing added between them.
            foreach (String entry in m_log) log += entry;
            return log;
        }

        /// <summary>
        /// Returns the Log as a plain text string where each item in the ArrayList
        /// is separated by a new line.
        /// </summary>
        /// <returns></returns>
        public String getLogAsText()
        {
            String log = "";
            foreach (String entry in m_log) log += entry;
            log = log.Replace("<br>", "\r\n");
            // For example, "a<br><b>x</b>" becomes "a\r\nx". Any tag other than <br> is dropped
            // rather than turned into a newline.
            string result = Regex.Replace(log, "<.*?>", string.Empty);
            return result;
        }

        private bool m_signatureValid = false;
        private ArrayList m_log = new ArrayList();
        private String m_message = "";
    }
}
