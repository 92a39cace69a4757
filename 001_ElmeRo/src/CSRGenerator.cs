using System;
using System.Collections;
using CERTENROLLLib;
using CERTCLILib;

namespace ElmeRo
{
    public class CSRGenerator
    {


        private const int CC_DEFAULTCONFIG = 0;
        private const int CC_UIPICKCONFIG = 0x1;
        private const int CR_IN_BASE64 = 0x1;
        private const int CR_IN_FORMATANY = 0;
        private const int CR_IN_PKCS10 = 0x00000100;
        private const int CR_DISP_ISSUED = 0x00000003;
        private const int CR_DISP_UNDER_SUBMISSION = 0x00000005;
        private const int CR_OUT_BASE64 = 0x00000001;
        private const int CR_OUT_CHAIN = 0x00000100;
        private CX509CertificateRequestPkcs10 m_pkcs10 = null;

        //Key Spec
        public const int PK_SPEC_KEY_EXCHANGE = 1;
        public const int PK_SPEC_SIGNATURE = 2;

        //Key Usages
        public const int KU_CRL_SIGN = 0x00000002;
        public const int KU_DATA_ENCIPHER = 0x00000010;
        public const int KU_DECIPHER_ONLY = 0x00008000;
        public const int KU_DIGITAL_SIGNATURE = 0x00000080;
        public const int KU_ENCIPHER_ONLY = 0x00000001;
        public const int KU_KEY_AGREEMENT = 0x00000008;
        public const int KU_CERT_SIGN = 0x00000004;
        public const int KU_KEY_ENCIPHER = 0x00000020;
        public const int KU_NO_USAGE = 0x00000000;
        public const int KU_NON_REPUDIATION = 0x00000040;
        public const int KU_OFFLINE_CRL_SIGN = 0x00000002;

        //Context
        public const int CONTEXT_USER = 1;
        public const int CONTEXT_MACHINE = 2;
        public const int CONTEXT_ADMIN_FORCE_MACHINE = 3;

        /// <summary>
        /// Call this method to get an array list of CSPs and algorithms.
        /// Each item in the list is a CSPinfo object. From here the developer 
        /// can add items to a list box or combo box by calling item.Name, 
        /// for example.
        /// </summary>
        /// <returns></returns>
        public ArrayList getCSPs()
        {
            ArrayList cspInfos = new ArrayList();
            // AddAvailableCsps fills the collection with every provider installed on this machine,
            // so the result depends on the host.
            CCspInformations availableCsps = new CCspInformationsClass();
            availableCsps.AddAvailableCsps();
            for (int i = 0; i < availableCsps.Count; i++)
            {
                CSPInfo csp = new CSPInfo();
                CCspInformation cspInformation = availableCsps.get_ItemByIndex(i);
                csp.Name = cspInformation.Name;
                csp.Csp = cspInformation;
                //load algorithms
                for(int j=0;j<cspInformation.CspAlgorithms.Count;j++)
                {
                    ICspAlgorithm alg=cspInformation.CspAlgorithms.get_ItemByIndex(j);
                    csp.CspAlgorithms.Add(
                        new CSPAlgorithm(alg.LongName,
                        alg.Name, alg.MinLength, alg.MaxLength)
                    );
                }
                cspInfos.Add(csp);
            }
            return cspInfos;
        }

        /// <summary>
        /// Creates a base64 encoded CSR that can be sent to a web server
        /// or CA for signing. Also allows for the CSP, algorithm, hash alg
        /// and Extended Key Usage to be specified.
        /// </summary>
        /// <param name="requestedDN"></param>
        /// <param name="keySize"></param>
        /// <param name="cspName"></param>
        /// <param name="context"></param>
        /// <param name="exportable"></param>
        /// <param name="keyUsage"></param>
        /// <param name="ekuExtensionOIDs"></param>
        /// <param name="templateName"></param>
        /// <param name="sigAlg"></param>
        /// <param name="hashAlg"></param>
        /// <returns></returns>
        public String generateCSR(String requestedDN, int keySize, String cspName,
            int keySpec, int context, bool exportable, int keyUsage,
            ArrayList ekuExtensionOIDs, String templateName,
            String sigAlg, String hashAlg)

        {
            // The key is built first because the request below is initialised from it and inherits
            // its provider list.
            CX509PrivateKey privateKey = createPrivateKey(keySize, keySpec, keyUsage,
                isMachineStore(context), exportable, cspName, sigAlg);

            // A null template becomes an empty string before it is passed to
            // InitializeFromPrivateKey.
            if (templateName == null) templateName = "";

            //create the a security descriptor and a pkcs10 cert request object
            m_pkcs10 = new CX509CertificateRequestPkcs10Class();
            m_pkcs10.CspInformations = privateKey.CspInformations;
            m_pkcs10.InitializeFromPrivateKey(getContext(context), privateKey, templateName);

            //add extensions
            addExtensions(ref m_pkcs10, keyUsage, ekuExtensionOIDs);

            //add name
            CX500DistinguishedName dn = new CX500DistinguishedNameClass();
            // The DN is parsed as an X.500 string here, so a malformed DN throws before any
            // request is created.
            dn.Encode(requestedDN, X500NameFlags.XCN_CERT_NAME_STR_NONE);
            m_pkcs10.Subject = dn;

            //specify hash algorithm
            CObjectId objHashSpec = new CObjectIdClass();
            // hashAlg is looked up by name within the hash group only. An unknown name fails here
            // instead of being replaced by a default.
            objHashSpec.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
                ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
                AlgorithmFlags.AlgorithmFlagsNone, hashAlg);

            m_pkcs10.HashAlgorithm = objHashSpec;

            //create the request
            CX509Enrollment objectEnroll = new CX509EnrollmentClass();
            objectEnroll.InitializeFromRequest(m_pkcs10);

            // The request comes back as base64 text, ready for submitToCA.
            String finalRequest = objectEnroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);

            return finalRequest;
        }

        /// <summary>
        /// Returns the base64 encoded public key of the most recently
        /// generated request.
        /// </summary>
        /// <returns></returns>
        public String getPublicKey()
        {
            // Without a prior generateCSR call there is no request to read the key from.
            if (m_pkcs10 == null) throw new Exception("A request must be generated before the public key can be retrieved");
            return m_pkcs10.PublicKey.get_EncodedKey(EncodingType.XCN_CRYPT_STRING_BASE64);
        }

        /// <summary>
        /// Once a request for a bae64 encoded certificate has been sent
        /// to a CA this method can be used to submit that request to 
        /// the CA using default configurations. An exception is thrown
        /// if the submission has failed.
        /// </summary>
        /// <param name="b64Request"></param>
        public String submitToCA(String b64Request, String caDetails)
        {
            CCertConfig cfg = new CCertConfigClass();
            CCertRequest icr = new CCertRequestClass();
            // An empty or null CA string falls back to CC_UIPICKCONFIG, so the user may be asked
            // to pick a CA.
            if (caDetails == null || caDetails.Length == 0) caDetails = cfg.GetConfig(CC_UIPICKCONFIG);

            int ret = icr.Submit(CR_IN_BASE64, b64Request, null, caDetails);
            if (ret == CR_DISP_ISSUED)
            {
                // On issue the result is a base64 certificate with its chain.
                String newCert = icr.GetCertificate(CR_OUT_BASE64 | CR_OUT_CHAIN);
                return newCert;
            }
            else
            {
                String msg = icr.GetDispositionMessage();
                // A pending request returns an empty string instead of throwing. The request id is
                // read but not returned.
                if (ret == CR_DISP_UNDER_SUBMISSION)
                {
                    int requestID = icr.GetRequestId();
                    return "";
                }
                else
                {
                    throw new Exception("The submission failed: " + msg
                        + ", Last status: " + icr.GetLastStatus().ToString());
                }
            }
        }

        /// <summary>
        /// Accepts the response, which must be base64 encoded, and installs 
        /// the response into the Windows certificate store. 
        /// 
        /// If saveAsPfx is set to true the cert will also be saved as a 
        /// password-protected pfx file in the location given
        /// by the pfxFilename parameter.
        /// </summary>
        /// <param name="b64PKCS7"></param>
        /// <param name="context"></param>
        /// <param name="saveAsPfx"></param>
        /// <param name="pfxFilename"></param>
        /// <param name="pfxPassword"></param>
        /// <returns>The new cert as a base64 string</returns>
        public String acceptResponse(String b64PKCS7, int context, 
            bool saveAsPfx, String pfxFilename, String pfxPassword)

        {
            // Null or empty data is rejected here, before any enrollment object is created.
            if (b64PKCS7 == null || b64PKCS7.Length == 0) throw new Exception("The PKCS#7 data was empty");

            CX509Enrollment objEnroll = new CX509EnrollmentClass();
            // The context must match the one used to generate the request, so that the pending
            // private key can be found and paired with the response.
            objEnroll.Initialize(getContext(context));

            // AllowUntrustedRoot lets the response install even when its root is not trusted on
            // this host.
            objEnroll.InstallResponse(InstallResponseRestrictionFlags.AllowUntrustedRoot, b64PKCS7, 
                EncodingType.XCN_CRYPT_STRING_BASE64_ANY, null);

            if (saveAsPfx)
            {
                // The PFX includes the chain but not the root. Both pfxFilename and pfxPassword
                // are used only when saveAsPfx is true.
                String pfx = objEnroll.CreatePFX(pfxPassword, PFXExportOptions.PFXExportChainNoRoot, 
                    EncodingType.XCN_CRYPT_STRING_BASE64);

                // The PFX is written as base64 text, not as binary.
                System.IO.File.WriteAllText(pfxFilename, pfx);
            }

            String cert = objEnroll.get_Certificate(EncodingType.XCN_CRYPT_STRING_BASE64);

            return cert;
        }

        /// <summary>
        /// Accepts the response, which must be base64 encoded, and installs 
        /// the response into the Windows certificate store. 
        /// </summary>
        /// <param name="b64PKCS7"></param>
        /// <param name="context"></param>
        /// <returns>The new cert as a base64 string</returns>
        public String acceptResponse(String b64PKCS7, int context)
        {
            // The empty file name and password are never used because saveAsPfx is false.
            return acceptResponse(b64PKCS7, context, false, "", "");
        }

        /// <summary>
        /// Creates a private key and associates it with a CSP.
        /// </summary>
        /// <param name=""></param>
        private CX509PrivateKey createPrivateKey(int keySize, int keySpec, 
            int keyUsage, bool machineStore, bool exportable, String cspName, String sigAlg)
        {
            CCspInformation objCSP = new CCspInformationClass();
            CCspInformations objCSPs = new CCspInformationsClass();
            objCSP.InitializeFromName(cspName);
            objCSPs.Add(objCSP);

            //create the private key
            CX509PrivateKey objPrivateKey = new CX509PrivateKeyClass();
            // keySize is in bits. The provider may reject a size outside the MinSize to MaxSize
            // range reported by getCSPs.
            objPrivateKey.Length = keySize;
            X509KeySpec x509KeySpec =
                X509KeySpec.XCN_AT_NONE;
            // These are bit tests. Key exchange wins when both bits are set, and any other value
            // gives XCN_AT_NONE.
            if ((keySpec & PK_SPEC_KEY_EXCHANGE) > 0) 
                x509KeySpec = X509KeySpec.XCN_AT_KEYEXCHANGE;
            else if ((keySpec & PK_SPEC_SIGNATURE) > 0) 
                x509KeySpec = X509KeySpec.XCN_AT_SIGNATURE;
            else x509KeySpec = X509KeySpec.XCN_AT_NONE;

            if (exportable)
                objPrivateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_FLAG;
            else
            {
                objPrivateKey.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_EXPORT_NONE;
            }

            CObjectId algID = new CObjectIdClass();
            // sigAlg is looked up in any OID group, so either a key algorithm name or a signature
            // algorithm name can resolve.
            algID.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_ANY_GROUP_ID,
                ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
                AlgorithmFlags.AlgorithmFlagsNone, sigAlg);

            objPrivateKey.Algorithm = algID;
            objPrivateKey.KeySpec = x509KeySpec;
            // Usage on the key itself is always set to all. The caller's keyUsage only shapes the
            // request extension.
            objPrivateKey.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_ALL_USAGES;
            objPrivateKey.MachineContext = machineStore;
            // Limiting the key to the single named CSP pins key generation to that provider. An
            // unknown name makes InitializeFromName throw.
            objPrivateKey.CspInformations = objCSPs;
            return objPrivateKey;
        }

        /// <summary>
        /// Adds extensions to the request.
        /// </summary>
        /// <param name="pkcs10"></param>
        private void addExtensions(ref CX509CertificateRequestPkcs10 pkcs10, int keyUsage, ArrayList ekuExtensionOIDs)
        {
            //Extensions
            CX509ExtensionKeyUsage extKU = new CX509ExtensionKeyUsageClass();
            // keyUsage is a bitwise OR of the KU_ constants, cast straight to the CertEnroll flags
            // enum.
            extKU.InitializeEncode((X509KeyUsageFlags)keyUsage);
            pkcs10.X509Extensions.Add((CX509Extension)extKU);

            //ExtendedKeyUsage
            if (ekuExtensionOIDs == null) return;
            CObjectIds objoids = new CObjectIdsClass();
            CX509ExtensionEnhancedKeyUsage extEKUs = new CX509ExtensionEnhancedKeyUsageClass();

            foreach (String oid in ekuExtensionOIDs)
            {
                CObjectId objoid = new CObjectIdClass();
                // Each entry must be a dotted OID string. A non-string entry fails the foreach
                // cast.
                objoid.InitializeFromValue(oid);
                objoids.Add(objoid);
            }

            if (objoids.Count > 0)
            {
                extEKUs.InitializeEncode(objoids);
                pkcs10.X509Extensions.Add((CX509Extension)extEKUs);
            }
        }

        /// <summary>
        /// Gets the context when the requesting user(user or machine)
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private X509CertificateEnrollmentContext getContext(int context)
        {
            X509CertificateEnrollmentContext ctx =
                X509CertificateEnrollmentContext.ContextUser;

            // Any value other than the two machine constants maps to the user context, including 0
            // and unknown values.
            if (context == CONTEXT_MACHINE)
                ctx = X509CertificateEnrollmentContext.ContextMachine;
            else if (context == CONTEXT_ADMIN_FORCE_MACHINE)
                ctx = X509CertificateEnrollmentContext.ContextAdministratorForceMachine;
            else
                ctx = X509CertificateEnrollmentContext.ContextUser;
            return ctx;
        }

        private bool isMachineStore(int context)
        {
            // The admin force-machine context also places the key in the machine store.
            if (context == CONTEXT_ADMIN_FORCE_MACHINE ||
                context == CONTEXT_MACHINE) return true; else return false;
        }
    }
}
