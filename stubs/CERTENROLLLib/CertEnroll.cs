// Stand-in for CERTENROLLLib, the Windows CertEnroll COM library, with the types and members that
// ElmeRo's CSRGenerator and CSPInfo use. It has one software RSA provider: keys live in persisted
// .NET RSA key containers, requests and PFX files are made with BouncyCastle, and an installed
// certificate goes into Mono's X509Store linked to its key.
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using BCX509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace CERTENROLLLib
{
    public enum EncodingType { XCN_CRYPT_STRING_BASE64 = 1, XCN_CRYPT_STRING_BASE64_ANY = 6 }
    public enum X500NameFlags { XCN_CERT_NAME_STR_NONE = 0 }
    public enum ObjectIdGroupId { XCN_CRYPT_ANY_GROUP_ID = 0, XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1 }
    public enum ObjectIdPublicKeyFlags { XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0 }
    public enum AlgorithmFlags { AlgorithmFlagsNone = 0 }
    public enum X509KeySpec { XCN_AT_NONE = 0, XCN_AT_KEYEXCHANGE = 1, XCN_AT_SIGNATURE = 2 }
    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_EXPORT_NONE = 0, XCN_NCRYPT_ALLOW_EXPORT_FLAG = 1 }
    public enum X509PrivateKeyUsageFlags { XCN_NCRYPT_ALLOW_ALL_USAGES = 0xffffff }
    public enum InstallResponseRestrictionFlags { AllowUntrustedRoot = 4 }
    public enum PFXExportOptions { PFXExportChainNoRoot = 1 }
    public enum X509CertificateEnrollmentContext { ContextUser = 1, ContextMachine = 2, ContextAdministratorForceMachine = 3 }

    /// <summary>The X.509 key-usage bits: 0x80 digital signature ... 0x8000 decipher only.</summary>
    [Flags]
    public enum X509KeyUsageFlags
    {
        XCN_CERT_NO_KEY_USAGE = 0,
        XCN_CERT_ENCIPHER_ONLY_KEY_USAGE = 0x1,
        XCN_CERT_CRL_SIGN_KEY_USAGE = 0x2,
        XCN_CERT_KEY_CERT_SIGN_KEY_USAGE = 0x4,
        XCN_CERT_KEY_AGREEMENT_KEY_USAGE = 0x8,
        XCN_CERT_DATA_ENCIPHERMENT_KEY_USAGE = 0x10,
        XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE = 0x20,
        XCN_CERT_NON_REPUDIATION_KEY_USAGE = 0x40,
        XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE = 0x80,
        XCN_CERT_DECIPHER_ONLY_KEY_USAGE = 0x8000
    }

    public interface ICspAlgorithm { string LongName { get; } string Name { get; } int MinLength { get; } int MaxLength { get; } }
    public interface ICspAlgorithms { int Count { get; } ICspAlgorithm get_ItemByIndex(int Index); }
    public interface CCspInformation { string Name { get; } ICspAlgorithms CspAlgorithms { get; } void InitializeFromName(string strName); }
    public interface CCspInformations { int Count { get; } CCspInformation get_ItemByIndex(int Index); void Add(CCspInformation pVal); void AddAvailableCsps(); }
    public interface CObjectId { string Name { get; } string Value { get; } void InitializeFromValue(string strValue); void InitializeFromAlgorithmName(ObjectIdGroupId GroupId, ObjectIdPublicKeyFlags KeyFlags, AlgorithmFlags AlgFlags, string strAlgorithmName); }
    public interface CObjectIds : IEnumerable { int Count { get; } void Add(CObjectId pVal); }
    public interface CX500DistinguishedName { void Encode(string strName, X500NameFlags NameFlags); }
    public interface CX509Extension { }
    public interface CX509Extensions { void Add(CX509Extension pVal); }
    public interface CX509ExtensionKeyUsage : CX509Extension { void InitializeEncode(X509KeyUsageFlags UsageFlags); }
    public interface CX509ExtensionEnhancedKeyUsage : CX509Extension { void InitializeEncode(CObjectIds pValue); }
    public interface CX509PublicKey { string get_EncodedKey(EncodingType Encoding); }

    public interface CX509PrivateKey
    {
        int Length { get; set; }
        X509KeySpec KeySpec { get; set; }
        X509PrivateKeyExportFlags ExportPolicy { get; set; }
        X509PrivateKeyUsageFlags KeyUsage { get; set; }
        bool MachineContext { get; set; }
        CObjectId Algorithm { get; set; }
        CCspInformations CspInformations { get; set; }
    }

    public interface CX509CertificateRequestPkcs10
    {
        CCspInformations CspInformations { get; set; }
        CX509Extensions X509Extensions { get; }
        CX500DistinguishedName Subject { get; set; }
        CObjectId HashAlgorithm { get; set; }
        CX509PublicKey PublicKey { get; }
        void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, CX509PrivateKey pPrivateKey, string strTemplateName);
    }

    public interface CX509Enrollment
    {
        void Initialize(X509CertificateEnrollmentContext Context);
        void InitializeFromRequest(CX509CertificateRequestPkcs10 pRequest);
        string CreateRequest(EncodingType Encoding);
        void InstallResponse(InstallResponseRestrictionFlags Restrictions, string strResponse, EncodingType Encoding, string strPassword);
        string CreatePFX(string strPassword, PFXExportOptions ExportOptions, EncodingType Encoding);
        string get_Certificate(EncodingType Encoding);
    }

    public class CspAlgorithmClass : ICspAlgorithm
    {
        internal string m_longName, m_name;
        internal int m_min, m_max;
        public string LongName { get { return m_longName; } }
        public string Name { get { return m_name; } }
        public int MinLength { get { return m_min; } }
        public int MaxLength { get { return m_max; } }
    }

    public class CspAlgorithmsClass : ICspAlgorithms
    {
        internal ArrayList m_items = new ArrayList();
        public int Count { get { return m_items.Count; } }
        public ICspAlgorithm get_ItemByIndex(int Index) { return (ICspAlgorithm)m_items[Index]; }
    }

    public class CCspInformationClass : CCspInformation
    {
        /// <summary>The one provider this stand-in has: .NET's RSA key containers.</summary>
        public const string PROVIDER_NAME = "Software RSA Provider";
        internal static readonly string[] HASHES = { "SHA1", "SHA256", "SHA384", "SHA512", "MD5" };
        private string m_name;
        private CspAlgorithmsClass m_algs;

        public string Name { get { return m_name; } }
        public ICspAlgorithms CspAlgorithms { get { return m_algs; } }

        /// <summary>
        /// Only the stub's one provider name is accepted, whereas CertEnroll accepts any installed
        /// provider. The algorithm list is RSA plus the fixed HASHES names, not what a real
        /// provider reports.
        /// </summary>
        public void InitializeFromName(string strName)
        {
            if (strName != PROVIDER_NAME)
                throw new ArgumentException("The provider '" + strName + "' is not available");
            m_name = strName;
            m_algs = new CspAlgorithmsClass();
            KeySizes sizes = new RSACryptoServiceProvider().LegalKeySizes[0];
            m_algs.m_items.Add(new CspAlgorithmClass { m_longName = "RSA", m_name = "RSA", m_min = sizes.MinSize, m_max = sizes.MaxSize });
            foreach (string hash in HASHES)
            {
                int size = HashAlgorithm.Create(hash).HashSize;
                m_algs.m_items.Add(new CspAlgorithmClass { m_longName = hash, m_name = hash, m_min = size, m_max = size });
            }
        }
    }

    public class CCspInformationsClass : CCspInformations
    {
        private ArrayList m_items = new ArrayList();
        public int Count { get { return m_items.Count; } }
        public CCspInformation get_ItemByIndex(int Index) { return (CCspInformation)m_items[Index]; }
        public void Add(CCspInformation pVal) { m_items.Add(pVal); }

        /// <summary>
        /// Adds only the one software provider, where CertEnroll adds every provider installed on
        /// the machine.
        /// </summary>
        public void AddAvailableCsps()
        {
            CCspInformation csp = new CCspInformationClass();
            csp.InitializeFromName(CCspInformationClass.PROVIDER_NAME);
            Add(csp);
        }
    }

    public class CObjectIdClass : CObjectId
    {
        private string m_name, m_value;
        public string Name { get { return m_name; } }
        public string Value { get { return m_value; } }

        public void InitializeFromValue(string strValue)
        {
            m_value = new DerObjectIdentifier(strValue).Id;
            m_name = strValue;
        }

        /// <summary>
        /// Only the HASHES names and RSA are known, in any letter case, and KeyFlags and AlgFlags
        /// are ignored. CertEnroll looks the name up in the system's OID table, so other names it
        /// accepts throw here.
        /// </summary>
        public void InitializeFromAlgorithmName(ObjectIdGroupId GroupId, ObjectIdPublicKeyFlags KeyFlags, AlgorithmFlags AlgFlags, string strAlgorithmName)
        {
            string name = strAlgorithmName == null ? "" : strAlgorithmName.ToUpperInvariant();
            if (Array.IndexOf(CCspInformationClass.HASHES, name) >= 0)
                m_value = CryptoConfig.MapNameToOID(name);
            else if (GroupId == ObjectIdGroupId.XCN_CRYPT_ANY_GROUP_ID && name == "RSA")
                m_value = PkcsObjectIdentifiers.RsaEncryption.Id;
            else
                throw new ArgumentException("Unknown algorithm name: " + strAlgorithmName);
            m_name = name;
        }
    }

    public class CObjectIdsClass : CObjectIds
    {
        private ArrayList m_items = new ArrayList();
        public int Count { get { return m_items.Count; } }
        public void Add(CObjectId pVal) { m_items.Add(pVal); }
        public IEnumerator GetEnumerator() { return m_items.GetEnumerator(); }
    }

    public class CX500DistinguishedNameClass : CX500DistinguishedName
    {
        internal X509Name m_name;

        public void Encode(string strName, X500NameFlags NameFlags)
        {
            m_name = new X509Name(strName);
        }
    }

    /// <summary>Holds an encoded extension for the request.</summary>
    public abstract class X509ExtensionClass : CX509Extension
    {
        internal DerObjectIdentifier m_oid;
        internal X509Extension m_ext;
    }

    public class CX509ExtensionKeyUsageClass : X509ExtensionClass, CX509ExtensionKeyUsage
    {
        public void InitializeEncode(X509KeyUsageFlags UsageFlags)
        {
            m_oid = X509Extensions.KeyUsage;
            m_ext = new X509Extension(true, new DerOctetString(new KeyUsage((int)UsageFlags)));
        }
    }

    public class CX509ExtensionEnhancedKeyUsageClass : X509ExtensionClass, CX509ExtensionEnhancedKeyUsage
    {
        public void InitializeEncode(CObjectIds pValue)
        {
            ArrayList purposes = new ArrayList();
            foreach (CObjectId oid in pValue)
                purposes.Add(new DerObjectIdentifier(oid.Value));
            m_oid = X509Extensions.ExtendedKeyUsage;
            m_ext = new X509Extension(false, new DerOctetString(new ExtendedKeyUsage((IEnumerable)purposes)));
        }
    }

    internal class TemplateExtension : X509ExtensionClass
    {
        internal TemplateExtension(string templateName)
        {
            m_oid = new DerObjectIdentifier("1.3.6.1.4.1.311.20.2");
            m_ext = new X509Extension(false, new DerOctetString(new DerBmpString(templateName)));
        }
    }

    public class CX509ExtensionsClass : CX509Extensions
    {
        internal ArrayList m_items = new ArrayList();
        public void Add(CX509Extension pVal) { m_items.Add(pVal); }
    }

    public class CX509PublicKeyClass : CX509PublicKey
    {
        internal RSAParameters m_params;

        /// <summary>
        /// Encoding is ignored, and the key always comes back as plain base64.
        /// </summary>
        public string get_EncodedKey(EncodingType Encoding)
        {
            RsaPublicKeyStructure key = new RsaPublicKeyStructure(
                new Org.BouncyCastle.Math.BigInteger(1, m_params.Modulus), new Org.BouncyCastle.Math.BigInteger(1, m_params.Exponent));
            return Convert.ToBase64String(key.GetDerEncoded());
        }
    }

    public class CX509PrivateKeyClass : CX509PrivateKey
    {
        public int Length { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }
        public X509PrivateKeyUsageFlags KeyUsage { get; set; }
        public bool MachineContext { get; set; }
        public CObjectId Algorithm { get; set; }
        public CCspInformations CspInformations { get; set; }
        /// <summary>
        /// Only Length and MachineContext are used in this stub. KeySpec, ExportPolicy, KeyUsage,
        /// Algorithm and CspInformations are stored but never read, so the private key is exported
        /// later even under XCN_NCRYPT_ALLOW_EXPORT_NONE, which CertEnroll would refuse.
        /// </summary>
        internal RSACryptoServiceProvider m_rsa;

        /// <summary>
        /// Makes the key and keeps it pending in a persisted container named after its public
        /// key, where InstallResponse finds it.
        /// </summary>
        internal void create()
        {
            RSAParameters p;
            using (RSACryptoServiceProvider tmp = new RSACryptoServiceProvider(Length))
            {
                tmp.PersistKeyInCsp = false;
                p = tmp.ExportParameters(true);
            }
            m_rsa = CX509EnrollmentClass.openContainer(CX509EnrollmentClass.pendingName(p.Modulus), MachineContext, p);
        }
    }

    public class CX509CertificateRequestPkcs10Class : CX509CertificateRequestPkcs10
    {
        private CX509ExtensionsClass m_extensions = new CX509ExtensionsClass();
        private CX509PublicKeyClass m_publicKey = new CX509PublicKeyClass();
        internal CX509PrivateKeyClass m_key;
        internal X509CertificateEnrollmentContext m_context;

        public CCspInformations CspInformations { get; set; }
        public CX509Extensions X509Extensions { get { return m_extensions; } }
        public CX500DistinguishedName Subject { get; set; }
        public CObjectId HashAlgorithm { get; set; }
        public CX509PublicKey PublicKey { get { return m_publicKey; } }

        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, CX509PrivateKey pPrivateKey, string strTemplateName)
        {
            m_context = Context;
            m_key = (CX509PrivateKeyClass)pPrivateKey;
            m_key.create();
            m_publicKey.m_params = m_key.m_rsa.ExportParameters(false);
            if (!String.IsNullOrEmpty(strTemplateName))
                m_extensions.Add(new TemplateExtension(strTemplateName));
        }

        internal Pkcs10CertificationRequest build()
        {
            ArrayList oids = new ArrayList(), values = new ArrayList();
            foreach (X509ExtensionClass ext in m_extensions.m_items)
            {
                oids.Add(ext.m_oid);
                values.Add(ext.m_ext);
            }
            AttributePkcs extRequest = new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest,
                new DerSet(new X509Extensions((IList)oids, (IList)values)));
            AsymmetricCipherKeyPair pair = DotNetUtilities.GetRsaKeyPair(m_key.m_rsa.ExportParameters(true));
            string hash = HashAlgorithm == null ? "SHA256" : HashAlgorithm.Name;
            return new Pkcs10CertificationRequest(hash + "WITHRSA", ((CX500DistinguishedNameClass)Subject).m_name,
                pair.Public, new DerSet(extRequest), pair.Private);
        }
    }

    public class CX509EnrollmentClass : CX509Enrollment
    {
        private const string PENDING_PREFIX = "CertEnrollPending-";
        private CX509CertificateRequestPkcs10Class m_request;
        private bool m_machine;
        private BCX509Certificate m_cert;
        private ArrayList m_chain = new ArrayList();
        private RSAParameters m_key;

        internal static string pendingName(byte[] modulus)
        {
            return PENDING_PREFIX + BitConverter.ToString(new SHA1Managed().ComputeHash(modulus)).Replace("-", "");
        }

        /// <summary>
        /// Opens an existing container when key is null, else stores key in a new one (Mono saves
        /// a container when PersistKeyInCsp is set, so the key is imported first).
        /// </summary>
        internal static RSACryptoServiceProvider openContainer(string name, bool machine, RSAParameters? key)
        {
            CspParameters cp = new CspParameters { KeyContainerName = name };
            if (machine) cp.Flags |= CspProviderFlags.UseMachineKeyStore;
            if (key == null) cp.Flags |= CspProviderFlags.UseExistingKey;
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);
            if (key != null)
            {
                rsa.ImportParameters(key.Value);
                rsa.PersistKeyInCsp = true;
            }
            return rsa;
        }

        private static bool isMachine(X509CertificateEnrollmentContext ctx)
        {
            return ctx != X509CertificateEnrollmentContext.ContextUser;
        }

        public void Initialize(X509CertificateEnrollmentContext Context)
        {
            m_machine = isMachine(Context);
        }

        public void InitializeFromRequest(CX509CertificateRequestPkcs10 pRequest)
        {
            m_request = (CX509CertificateRequestPkcs10Class)pRequest;
            m_machine = isMachine(m_request.m_context);
        }

        /// <summary>
        /// Encoding is ignored, and the request is always base64 of the DER PKCS#10.
        /// </summary>
        public string CreateRequest(EncodingType Encoding)
        {
            return Convert.ToBase64String(m_request.build().GetEncoded());
        }

        /// <summary>
        /// Installs the issued certificate whose key is pending in this context into the My
        /// store, with its key, and the chain's CA certificates into the CA and Root stores.
        /// </summary>
        public void InstallResponse(InstallResponseRestrictionFlags Restrictions, string strResponse, EncodingType Encoding, string strPassword)
        {
            // Restrictions, strPassword and Encoding are ignored, and the chain is not checked
            // against a trusted root. The response is installed whether or not AllowUntrustedRoot
            // is passed, where CertEnroll refuses an untrusted root without that flag.
            ICollection certs = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificates(
                Convert.FromBase64String(CERTCLILib.CCertRequestClass.stripPem(strResponse)));
            foreach (BCX509Certificate c in certs)
            {
                RsaKeyParameters pub = c.GetPublicKey() as RsaKeyParameters;
                if (m_cert != null || pub == null) continue;
                try
                {
                    RSACryptoServiceProvider pending = openContainer(pendingName(pub.Modulus.ToByteArrayUnsigned()), m_machine, null);
                    m_key = pending.ExportParameters(true);
                    pending.PersistKeyInCsp = false;
                    pending.Clear();
                    m_cert = c;
                }
                catch (CryptographicException)
                {
                }
            }
            if (m_cert == null)
                throw new CryptographicException("The response holds no certificate for a pending request of this context");

            // Mono links a stored certificate to the container named by the hash of its
            // TBSCertificate, taken with the hash of its signature algorithm.
            string sigAlg = m_cert.SigAlgName.ToUpperInvariant();
            byte[] hash = DigestUtilities.CalculateDigest(sigAlg.Substring(0, sigAlg.IndexOf("WITH")), m_cert.GetTbsCertificate());
            openContainer(BitConverter.ToString(hash).Replace("-", ""), m_machine, m_key);

            StoreLocation location = m_machine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            addToStore(StoreName.My, location, m_cert);
            foreach (BCX509Certificate c in certs)
            {
                if (c.Equals(m_cert)) continue;
                bool root = c.SubjectDN.Equivalent(c.IssuerDN);
                addToStore(root ? StoreName.Root : StoreName.CertificateAuthority, location, c);
                if (!root) m_chain.Add(c);
            }
        }

        private static void addToStore(StoreName name, StoreLocation location, BCX509Certificate cert)
        {
            X509Store store = new X509Store(name, location);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(cert.GetEncoded()));
            store.Close();
        }

        /// <summary>
        /// ExportOptions and Encoding are ignored. The chain is always the issued certificate plus
        /// the non-self-signed CA certificates kept by InstallResponse, which matches
        /// PFXExportChainNoRoot. The private key is written even when ExportPolicy forbade export,
        /// where CertEnroll's CreatePFX fails.
        /// </summary>
        public string CreatePFX(string strPassword, PFXExportOptions ExportOptions, EncodingType Encoding)
        {
            Pkcs12Store pfx = new Pkcs12StoreBuilder().SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            ArrayList chain = new ArrayList();
            chain.Add(new X509CertificateEntry(m_cert));
            foreach (BCX509Certificate c in m_chain)
                chain.Add(new X509CertificateEntry(c));
            pfx.SetKeyEntry("key", new AsymmetricKeyEntry(DotNetUtilities.GetRsaKeyPair(m_key).Private),
                (X509CertificateEntry[])chain.ToArray(typeof(X509CertificateEntry)));
            MemoryStream ms = new MemoryStream();
            pfx.Save(ms, (strPassword ?? "").ToCharArray(), new SecureRandom());
            return Convert.ToBase64String(ms.ToArray());
        }

        public string get_Certificate(EncodingType Encoding)
        {
            // Encoding is ignored, and the certificate is always base64 DER.
            return Convert.ToBase64String(m_cert.GetEncoded());
        }
    }
}
