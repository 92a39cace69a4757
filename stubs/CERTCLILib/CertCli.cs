// Stand-in for CERTCLILib, the client of a Windows certificate server. There is no server here:
// the stand-in is a small certificate authority on this machine. It keeps its key and
// self-signed certificate in a folder under the user's application data, made on first use, and
// issues at once each request whose signature verifies.
using System;
using System.Collections;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;

namespace CERTCLILib
{
    public interface CCertConfig { string GetConfig(int Flags); }

    public interface CCertRequest
    {
        int Submit(int Flags, string strRequest, string strAttributes, string strConfig);
        string GetCertificate(int Flags);
        string GetDispositionMessage();
        int GetRequestId();
        int GetLastStatus();
    }

    public class CCertConfigClass : CCertConfig
    {
        public const string AUTHORITY_NAME = "Local Stand-in CA";

        /// <summary>
        /// Flags is ignored, and the answer is always this machine's name with the fixed authority
        /// name. CertCli instead gives the configured certification authority.
        /// </summary>
        public string GetConfig(int Flags)
        {
            return Environment.MachineName + "\\" + AUTHORITY_NAME;
        }
    }

    public class CCertRequestClass : CCertRequest
    {
        private const int CR_DISP_DENIED = 2;
        private const int CR_DISP_ISSUED = 3;
        private const int CR_OUT_CHAIN = 0x100;
        private static readonly string s_folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CertSrvStandIn");
        private static int s_lastRequestId = 0;

        private X509Certificate m_issued;
        private X509Certificate m_caCert;
        private string m_message = "";
        private int m_status = 0;
        private int m_requestId = 0;

        /// <summary>
        /// The request is issued or denied at once, so the pending disposition a real certificate
        /// server can return never comes back. Flags and strAttributes are ignored.
        /// </summary>
        public int Submit(int Flags, string strRequest, string strAttributes, string strConfig)
        {
            if (strConfig != new CCertConfigClass().GetConfig(0))
                throw new IOException("The certification authority '" + strConfig + "' could not be reached");
            m_requestId = ++s_lastRequestId;
            m_issued = null;
            try
            {
                Pkcs10CertificationRequest req = new Pkcs10CertificationRequest(Convert.FromBase64String(stripPem(strRequest)));
                if (!req.Verify())
                    throw new InvalidDataException("The request's signature did not verify");
                AsymmetricCipherKeyPair caKey = loadAuthority();
                CertificationRequestInfo info = req.GetCertificationRequestInfo();

                X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
                gen.SetSerialNumber(new BigInteger(64, new SecureRandom()).Add(BigInteger.One));
                gen.SetIssuerDN(m_caCert.SubjectDN);
                gen.SetSubjectDN(info.Subject);
                gen.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
                gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
                gen.SetPublicKey(req.GetPublicKey());
                foreach (Asn1Encodable a in info.Attributes)
                {
                    AttributePkcs attr = AttributePkcs.GetInstance(a);
                    if (!attr.AttrType.Equals(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest)) continue;
                    X509Extensions exts = X509Extensions.GetInstance(attr.AttrValues[0]);
                    foreach (DerObjectIdentifier oid in exts.ExtensionOids)
                    {
                        X509Extension ext = exts.GetExtension(oid);
                        gen.AddExtension(oid, ext.IsCritical, Asn1Object.FromByteArray(ext.Value.GetOctets()));
                    }
                }
                m_issued = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", caKey.Private));
                m_status = 0;
                m_message = "Issued";
                return CR_DISP_ISSUED;
            }
            catch (Exception ex)
            {
                m_status = ex.HResult;
                m_message = "Denied: " + ex.Message;
                return CR_DISP_DENIED;
            }
        }

        /// <summary>
        /// Only the CR_OUT_CHAIN bit is read. The encoding bits are ignored, and the answer is
        /// always base64 without the header lines that CertCli adds for CR_OUT_BASE64HEADER.
        /// </summary>
        public string GetCertificate(int Flags)
        {
            if ((Flags & CR_OUT_CHAIN) == 0)
                return Convert.ToBase64String(m_issued.GetEncoded());
            Asn1EncodableVector certs = new Asn1EncodableVector(m_issued.CertificateStructure, m_caCert.CertificateStructure);
            SignedData chain = new SignedData(new DerSet(), new ContentInfo(CmsObjectIdentifiers.Data, null),
                new DerSet(certs), null, new DerSet());
            return Convert.ToBase64String(new ContentInfo(CmsObjectIdentifiers.SignedData, chain).GetDerEncoded());
        }

        public string GetDispositionMessage() { return m_message; }
        public int GetRequestId() { return m_requestId; }
        public int GetLastStatus() { return m_status; }

        /// <summary>The base64 of a text with or without PEM lines.</summary>
        internal static string stripPem(string text)
        {
            string b64 = "";
            foreach (string line in text.Split('\n'))
                if (!line.StartsWith("-----")) b64 += line.Trim();
            return b64;
        }

        /// <summary>Loads the authority's key and certificate, making them on first use.</summary>
        private AsymmetricCipherKeyPair loadAuthority()
        {
            string keyFile = Path.Combine(s_folder, "ca-key.pem");
            string certFile = Path.Combine(s_folder, "ca-cert.der");
            if (!File.Exists(keyFile) || !File.Exists(certFile))
            {
                Directory.CreateDirectory(s_folder);
                RsaKeyPairGenerator kpg = new RsaKeyPairGenerator();
                kpg.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
                AsymmetricCipherKeyPair pair = kpg.GenerateKeyPair();
                X509Name name = new X509Name("CN=" + CCertConfigClass.AUTHORITY_NAME + ", O=" + Environment.MachineName);
                X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
                gen.SetSerialNumber(BigInteger.One);
                gen.SetIssuerDN(name);
                gen.SetSubjectDN(name);
                gen.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
                gen.SetNotAfter(DateTime.UtcNow.AddYears(10));
                gen.SetPublicKey(pair.Public);
                gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
                gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
                File.WriteAllBytes(certFile, gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private)).GetEncoded());
                using (StreamWriter sw = new StreamWriter(keyFile))
                    new PemWriter(sw).WriteObject(pair);
            }
            m_caCert = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(certFile));
            using (StreamReader sr = new StreamReader(keyFile))
                return (AsymmetricCipherKeyPair)new PemReader(sr).ReadObject();
        }
    }
}
