/*
 * Holds one path-building error message and, optionally, the certificate it concerns. Both values
 * are set at construction and are read-only afterwards.
 */
using System;

namespace VisualPathBuilderLib.Results
{
    public class PathBuildError
    {
        private string m_errorMsg;
        private VPCertificate m_errorCert;

        public PathBuildError(String message, VPCertificate errorCert)
        {
            m_errorMsg = message;
            m_errorCert = errorCert;

        }

        /// <summary>
        /// ErrorCert stays null when no certificate is tied to the message.
        /// </summary>
        public PathBuildError(String message)
        {
            m_errorMsg = message;
            m_errorCert = null;

        }

        public String ErrorMsg
        {
            get { return m_errorMsg; }
        }

        public VPCertificate ErrorCert
        {
            get { return m_errorCert; }
        }
    }
}
