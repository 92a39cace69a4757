using System;
using VisualPathBuilderLib.Store;
using VisualPathBuilderLib.Utils;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Org.BouncyCastle.X509;
using System.Collections;
using VisualPathBuilderLib.Results;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace VisualPathBuilderLib
{
    public class PathBuilder
    {
        private CertStore m_store = new CertStore();
        private Boolean m_checkRevocation = false;
        private String m_lastError = null;
        private Boolean m_certsAdded = false;

        public PathBuilder()  
        {
        }
 
        public Boolean CheckRevocation
        {
            get { return m_checkRevocation; }
            set { m_checkRevocation=value; }
        }

        /// <summary>
        /// This method will add a certificate to the store of potential CA certificates.
        /// These certificates don't necessarily have to be CA certificates, but having
        /// a non-CA certificate appear in this list won't change anything when it comes to
        /// building a certification path, it will simply be ignored since it can't vouch
        /// for anything else.
        /// </summary>
        /// <param name="certToAdd">The X509 cert to add to the store of intermediate CA certs</param>
        public void AddCACertificate(Org.BouncyCastle.X509.X509Certificate certToAdd)
        {
            m_store.AddCACertificate(certToAdd, "Provided Certificate");
        }

        /// <summary>
        /// This method will add a certificate to the store of potential CA certificates.
        /// These certificates don't necessarily have to be CA certificates, but having
        /// a non-CA certificate appear in this list won't change anything when it comes to
        /// building a certification path, it will simply be ignored since it can't vouch
        /// for anything else.
        /// </summary>
        /// <param name="certToAdd">The X509 cert to add to the store of intermediate CA certs</param>
        public void AddCACertificate(X509Certificate2 certToAdd)
        {
            Org.BouncyCastle.X509.X509Certificate bcCert = CertUtils.ConvertToBCCert(certToAdd);
            m_store.AddCACertificate(bcCert, "Provided Certificate");
        }

        /// <summary>
        /// This method will add a certificate to the store of trusted root CA certificates.
        /// These certificates are the de facto root CA certificates and should be provided
        /// for cases where the root CA certificates are not available from the Microsoft Store
        /// or deemed trustworthy enough from a local machine store.
        /// </summary>
        /// <param name="certToAdd">A trusted root CA cert to add to the local store</param>
        public void AddTrustedRootCertificate(X509Certificate2 certToAdd)
        {
            Org.BouncyCastle.X509.X509Certificate bcCert = CertUtils.ConvertToBCCert(certToAdd);
            m_store.AddTrustedRootCertificate(bcCert, "Provided Certificate");
        }

        /// <summary>
        /// This method will add a certificate to the store of trusted root CA certificates.
        /// These certificates are the de facto root CA certificates and should be provided
        /// for cases where the root CA certificates are not available from the Microsoft Store
        /// or deemed trustworthy enough from a local machine store.
        /// </summary>
        /// <param name="certToAdd">A trusted root CA cert to add to the local store</param>
        public void AddTrustedRootCertificate(Org.BouncyCastle.X509.X509Certificate certToAdd)
        {
            m_store.AddTrustedRootCertificate(certToAdd, "Provided Certificate");
        }

        
        /// <summary>
        /// This method will add a certificate from the provided file to the store of potential CA certificates.
        /// These certificates don't necessarily have to be CA certificates, but having
        /// a non-CA certificate appear in this list won't change anything when it comes to
        /// building a certification path, it will simply be ignored since it can't vouch
        /// for anything else.
        /// </summary>
        /// <param name="certFilename">The full path to a certificate to add to the store of CA certs.</param>
        public void AddCACertificate(String certFilename)
        {
            if (!File.Exists(certFilename))
                throw new IOException("The specified certificate file '" + certFilename + "' does not exist");

            FileStream certStream = new FileStream(certFilename, FileMode.Open, FileAccess.Read);
            X509CertificateParser certParse = new X509CertificateParser();
            X509Certificate cert = certParse.ReadCertificate(certStream);
            certStream.Close();
            AddCACertificate(cert);
        }

        /// <summary>
        /// This method adds a list of potential CA certificates to the store of intermediate CA certificates
        /// </summary>
        /// <param name="certs">Certificates to add to the store of intermediate CA cers</param>
        public void AddCACertificates(Org.BouncyCastle.X509.X509Certificate[] certs)
        {
            foreach (Org.BouncyCastle.X509.X509Certificate cert in certs)
                AddCACertificate(cert);
        }

        /// <summary>
        /// This method adds a list of potential CA certificates to the store of intermediate CA certificates
        /// </summary>
        /// <param name="certs">Certificates to add to the store of intermediate CA cers</param>
        public void AddCACertificates(X509Certificate2[] certs)
        {
            foreach (X509Certificate2 msCert  in certs)
                AddCACertificate(msCert);
       }

        /// <summary>
        /// This method adds a list of potential CA certificates to the store of intermediate CA certificates
        /// </summary>
        /// <param name="msCerts">Certificates to add to the store of intermediate CA cers</param>
       public void AddCACertificates(ArrayList msCerts)
       {
           foreach (X509Certificate2 msCert in msCerts)
                 AddCACertificate(msCert);
       }
 
        /// <summary>
        /// This method adds a list of certificates to the store of trusted root CA certificates
        /// </summary>
        /// <param name="certs">Certificates to add to the store of trusted root CA certs</param>
        public void AddTrustedRootCertificates(Org.BouncyCastle.X509.X509Certificate[] certs)
        {
            foreach (Org.BouncyCastle.X509.X509Certificate cert in certs)
                AddTrustedRootCertificate(cert);
        }

        /// <summary>
        /// This method adds a list of certificates to the store of trusted root CA certificates
        /// </summary>
        /// <param name="certs">Certificates to add to the store of trusted root CA certs</param>
        public void AddTrustedRootCertificates(X509Certificate2[] certs)
        {
            foreach (X509Certificate2 msCert in certs)
                AddTrustedRootCertificate(msCert);
        }

        /// <summary>
        /// This method adds a list of certificates to the store of trusted root CA certificates
        /// </summary>
        /// <param name="msCerts">Certificates to add to the store of trusted root CA certs</param>
        public void AddTrustedRootCertificates(ArrayList msCerts)
        {
            foreach (X509Certificate2 msCert in msCerts)
                AddTrustedRootCertificate(msCert);
        }

         /// <summary>
        /// Method that determines whether or not a given certificate  is considered trustworthy.
        /// 
        /// The definition of trustworthy is that the cert can be traced to a certificate
        /// in the store of trusted root certificates.
        /// 
        /// returns: The last certificate of the validated path or null
        /// if not trusted.
        /// </summary>

        public X509Certificate IsCertTrusted(Org.BouncyCastle.X509.X509Certificate cert)
        {
            CertPath certInfo = GetPath(cert);
            VPCertificate[] certs = certInfo.GetOrderedCerts();

            if (certInfo.Result.Result == PathBuildResult.OK)
                return certs[certs.Length - 1].BCCertificate;
            return null;
        }

        /// <summary>
        /// This method builds the path for the certificate and returns the certificate
        /// that follows it in the path, or null if no valid path was found.
        /// </summary>
        public X509Certificate GetIssuer(Org.BouncyCastle.X509.X509Certificate cert)
        {
            CertPath pathInfo = GetPath(cert);
            if (pathInfo.Result.Result == PathBuildResult.OK)
            {
                VPCertificate[] path = pathInfo.GetOrderedCerts();
                for (int count = 0; count < path.Length; count++)
                {
                    if (path[count].BCCertificate.IssuerDN.Equivalent(cert.IssuerDN) &&
                        (path[count].BCCertificate.SerialNumber.CompareTo(cert.SerialNumber) == 0))
                    {
                        if (count < path.Length - 1)  // if we are not at the end of the list
                            return path[count + 1].BCCertificate;
                        return path[count].BCCertificate;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// This method will attempt to load the certificate stored
        /// at the certFilename location and use that certificate as the 
        /// seed for a certificate path.  The certification path is the path
        /// in which all certificates in the path end with the original
        /// seed certificate.  The first certificate in the array is the
        /// root certificate and the last is the original.
        /// </summary>
        /// <param name="certFilename">The certificate filename to use to
        /// start the path discovery process.</param>
        /// <returns>
        /// The certification path discovery.  Includes diagnostic information
        /// and the actual path (if it is found).  (If one was not found, the 
        /// certificate path returned will be empty).
        /// </returns>
        public CertPath GetPath(String certFilename)
        {
            X509Certificate cert = null;
            CertPath pathResult = new CertPath(false);
            PathBuildResult pathBuildResult = new PathBuildResult();

            try
            {
                FileStream certStream = new FileStream(certFilename, FileMode.Open, FileAccess.Read);
                X509CertificateParser certParse = new X509CertificateParser();
                cert = certParse.ReadCertificate(certStream);
                certStream.Close();
            }
            catch (Exception ex)
            {
                pathBuildResult.AddError("There was an error loading the certificate from " + certFilename + ".  File may be corrupt or is not a valid certificate");
                pathBuildResult.Result = PathBuildResult.FAIL;
                return new CertPath(pathBuildResult);
            }
            if (cert == null)
            {
                pathBuildResult.AddError("Could not parse certificate data contained in " + certFilename + ".  File may be corrupt or does not contain valid ASN1 encoding for an X509 certificate.");
                pathBuildResult.Result = PathBuildResult.FAIL;
                return new CertPath(pathBuildResult);
            }
            return GetPath(cert);
        }

        /// <summary>
        /// This method will take a certificate and try to build a path to 
        /// a trusted certificate.  It ties the certificate to the most likely
        /// issuer certificate, and if that issuer certificate is not ultimately
        /// a trusted certificate, it will attempt to find its issuer as well.
        /// The certification path is the path
        /// in which all certificates in the path end with the original
        /// seed certificate.  The first certificate in the array is the
        /// root certificate and the last is the original.
        /// </summary>
        /// <param name="cert">The certificate
        /// object to use to start the path discovery process.</param>
        public CertPath GetPath(Org.BouncyCastle.X509.X509Certificate cert)
        {
            CertPath pathResult = null;
            pathResult = findPath(cert);
            pathResult.Validate();
            return pathResult;
        }

        public CertPath GetPath(X509Certificate2 msCert)
        {
            Org.BouncyCastle.X509.X509Certificate bcCert = CertUtils.ConvertToBCCert(msCert);
            CertPath pathResult = null;
            pathResult = findPath(bcCert);
            pathResult.Validate();
            return pathResult;
        }

        /// <summary>
        /// This is where all the magic happens - seed a cert path verification attempt with
        /// a certificate and this method will try to find the path to a root certificate.
        /// </summary>
        private CertPath findPath(Org.BouncyCastle.X509.X509Certificate endCert)
        {
            PathBuildResult pathResult = new PathBuildResult();
            CertPath path;
            VPCertificate cert;
            VPCertificate nextCert;

            if (endCert == null)
            {
                pathResult.AddError("Certificate passed was null.");
                pathResult.Result = PathBuildResult.FAIL;
                return new CertPath(pathResult);
            }

            path = new CertPath(m_checkRevocation);
            cert = new VPCertificate();
            cert.BCCertificate = endCert;
            cert.DiscoveredFrom = "Provided Certificate";
            if (m_store.IsTrustedRoot(endCert))
            {
                cert.IsRootCertificate = true;
                path.AddCert(cert);
                path.IsRootTrusted = true;
                return path;
            }
            path.AddCert(cert);
            while (cert != null)
            {
                nextCert = m_store.getIssuer(cert.BCCertificate);
                // if no issuer is found, this certificate could not be chained up to a root certificate
                if (nextCert != null)
                {
                    cert = nextCert;
                    if (m_store.IsTrustedRoot(cert.BCCertificate))
                    {
                        path.IsRootTrusted = true;
                        path.AddCert(cert);
                        cert = null;
                    }
                    else
                    {
                        if (CertUtils.IsRootCert(cert.BCCertificate))
                        {
                            path.IsRootTrusted = false;
                            path.AddCert(cert);
                            cert = null;
                        }

                        else
                            path.AddCert(cert);
                    }
                }
                else
                    cert = null;
            }

            return path;
        }

        /// <summary>
        /// Writes the trusted-root and CA certificates to the file, one a line, marked ROOT or CA,
        /// as base64 DER; with includeMSCerts also those of the local machine's Root and CA
        /// stores. Returns null on success, otherwise the error.
        /// </summary>
        public String SaveCertificateStore(String filename, bool includeMSCerts)
        {
            try
            {
                StreamWriter writer = new StreamWriter(filename);
                writeCertificates(writer, STORE_ROOT, m_store.TrustedRootCerts.Values);
                writeCertificates(writer, STORE_CA, m_store.CaCerts.Values);
                if (includeMSCerts)
                {
                    RegistryUtils registry = new RegistryUtils();
                    writeCertificates(writer, STORE_ROOT, registry.getCertificatesFromStore("Root", RegistryUtils.LOCAL_MACHINE));
                    writeCertificates(writer, STORE_CA, registry.getCertificatesFromStore("CA", RegistryUtils.LOCAL_MACHINE));
                }
                writer.Close();
            }
            catch (Exception e)
            {
                return "There was an error saving the certificate store: " + e.Message;
            }
            return null;
        }

        private const String STORE_ROOT = "ROOT";
        private const String STORE_CA = "CA";

        private void writeCertificates(StreamWriter writer, String mark, ICollection certs)
        {
            if (certs == null)
                return;
            foreach (Object c in certs)
            {
                X509Certificate cert = (c is VPCertificate) ? ((VPCertificate)c).BCCertificate : (X509Certificate)c;
                writer.WriteLine(mark + " " + Convert.ToBase64String(cert.GetEncoded()));
            }
        }

        /// <summary>
        /// Adds the certificates of a file written by SaveCertificateStore back as trusted roots
        /// and CA certificates. Returns null on success, otherwise the error.
        /// </summary>
        public String LoadCertificateStore(String filename)
        {
            try
            {
                X509CertificateParser parser = new X509CertificateParser();
                foreach (String line in File.ReadAllLines(filename))
                {
                    String[] parts = line.Split(' ');
                    if (parts.Length != 2)
                        continue;
                    X509Certificate cert = parser.ReadCertificate(Convert.FromBase64String(parts[1]));
                    if (parts[0] == STORE_ROOT)
                        AddTrustedRootCertificate(cert);
                    else
                        AddCACertificate(cert);
                }
            }
            catch (Exception e)
            {
                return "There was an error loading the certificate store: " + e.Message;
            }
            return null;
        }
    }

    public class VPCertificate
    {
        private const String DISC_PROV_STORE = "Provided certificate";
        private const String DISC_AIA_HTTP = "AIA Extension (http)";
        private const String DISC_LOC_MACHINE_STORE = "Local Machine Store";

        private Boolean m_isRootCert = false;
        private Boolean m_isTimeValid = false;
        private Boolean m_isTrustedRoot = false;
        private String m_isSignatureValid = "Unable to verify";
        private String m_isRevoked = "Unknown";
        private String m_discoveredFrom = DISC_PROV_STORE;
        private X509Certificate m_bcCert;
        private X509Certificate2 m_msCert;
        private Boolean m_isDummy = false;

        public Boolean IsTrustedRoot
        {
            get { return m_isTrustedRoot; }
            set { m_isTrustedRoot = value; }
        }

        public Boolean IsDummy
        {
            get { return m_isDummy; }
            set { m_isDummy = value; }
        }

        public String IsRevoked
        {
            get { return m_isRevoked; }
            set { m_isRevoked= value; }
        }

        public Boolean IsRootCertificate
        {
            get { return m_isRootCert; }
            set { m_isRootCert = value;}
        }

        public String DiscoveredFrom
        {
            get { return m_discoveredFrom; }
            set { m_discoveredFrom = value; }
        }

        public Boolean IsTimeValid
        {
            get { return m_isTimeValid; }
            set { m_isTimeValid = value; }
        }

        public String IsSignatureValid
        {
            get { return m_isSignatureValid; }
            set { m_isSignatureValid = value; }
        }


        public X509Certificate BCCertificate
        {
            get { return m_bcCert; }
            set { m_bcCert = value; }
        }

        public X509Certificate2 MsCert
        {
            get
            {
                return CertUtils.ConvertToMicrosoftCert(m_bcCert);
            }
        }
    }
}
