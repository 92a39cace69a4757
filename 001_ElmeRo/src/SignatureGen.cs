using System;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Crypto;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace ElmeRo
{
    /// <summary>
    /// Finds certificates in Windows stores, signs data with RSA (raw or as CMS/PKCS#7) and
    /// converts certificates to BouncyCastle form.
    /// </summary>
    public class SignatureGen
    {

        /// <summary>
        /// getSigningCert - return the signing certificate which has a match
        //  for the Requestor name in its subject
        /// </summary>
        /// <param name="certSubject"></param>
        /// <param name="localMachine"></param>
        /// <returns></returns>
        public X509Certificate2 getSigningCert(String certSubject, bool localMachine)
        {
            X509Store store = new X509Store(StoreName.My, localMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);

            var enumerator = store.Certificates.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 c = enumerator.Current;
                // This is a substring match, so the first certificate in enumeration order whose
                // subject contains the text wins. An empty certSubject matches any certificate
                // that has a key. Returns null when nothing matches.
                if (c.Subject.Contains(certSubject) && c.HasPrivateKey)
                {
                    store.Close();
                    return c;
                }
            }
            store.Close();
            return null;
        }

        /// <summary>
        /// Displays the cert on window system.
        /// </summary>
        /// <param name="cert"></param>
        public void showCert(X509Certificate2 cert)
        {
            X509Certificate2UI.DisplayCertificate(cert);
        }

        /// <summary>
        /// Returns all certs in the MY store for the user or machine
        /// which have a private key 
        /// </summary>
        /// <param name="localMachine"></param>
        /// <returns></returns>
        public ArrayList getAllSigningCerts(bool localMachine)
        {
            ArrayList certs = new ArrayList();
            X509Store store = new X509Store(StoreName.My, localMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var enumerator = store.Certificates.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 c = enumerator.Current;
                // Only certificates with a private key are kept, since only those can sign.
                if (c.HasPrivateKey) certs.Add(c);
            }
            store.Close();
            return certs;
        }

        public ArrayList getAllRootCerts(bool localMachine)
        {
            ArrayList certs = new ArrayList();
            // Root and AuthRoot are both read, so a certificate present in both appears twice.
            X509Store store = new X509Store(StoreName.Root, localMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var enumerator = store.Certificates.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 c = enumerator.Current;
                certs.Add(c);
            }
            store.Close();

            store = new X509Store(StoreName.AuthRoot, localMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var enumerator2 = store.Certificates.GetEnumerator();
            while (enumerator2.MoveNext())
            {
                X509Certificate2 c = enumerator2.Current;
                certs.Add(c);
            }
            store.Close();
            return certs;
        }

        public ArrayList getAllIntCACerts(bool localMachine)
        {
            ArrayList certs = new ArrayList();
            X509Store store = new X509Store(StoreName.CertificateAuthority, localMachine ? StoreLocation.LocalMachine : StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var enumerator = store.Certificates.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 c = enumerator.Current;
                certs.Add(c);
            }
            store.Close();
            return certs;
        }

        public ArrayList getAllCACerts(bool localMachine)
        {
            ArrayList rootCas = getAllRootCerts(localMachine);
            // Roots come first, then intermediates. No duplicates are removed.
            ArrayList intCas = getAllIntCACerts(localMachine);
            ArrayList allCAs = new ArrayList();
            allCAs.AddRange(rootCas);
            allCAs.AddRange(intCas);
            return allCAs;
        }

        /// <summary>
        /// Generates a raw signature using the private key of
        /// the cert provided as a parameter. Data must be SHA256
        /// --other sig algs not available at this stage.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="cert"></param>
        /// <param name="sigAlg"></param>
        /// <returns></returns>
        public byte[] generateRawSignature(byte[] data, X509Certificate2 cert, String sigAlg)
        {
            // The certificate's own key provider signs, so the key need not be exportable.
            // sigAlg is ignored and SHA-256 is always used.
            RSACryptoServiceProvider rsaCryptProv = (RSACryptoServiceProvider)cert.PrivateKey;

            // SignData hashes the data itself, so the raw data is passed, not a digest.
            return rsaCryptProv.SignData(data, CryptoConfig.MapNameToOID("SHA256"));
        }

        /// <summary>
        /// Verifies the sigAlg against the provided data.
        /// Only works for SHA256 at the moment.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="signature"></param>
        /// <param name="cert"></param>
        /// <returns></returns>
        public bool verifyRawSignature(byte[] data, byte[] signature, X509Certificate2 cert)
        {
            // Verification uses only the public key, so no private key is needed.
            RSACryptoServiceProvider rsaCryptProv = (RSACryptoServiceProvider)cert.PublicKey.Key;
            return rsaCryptProv.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature);
        }

        /// <summary>
        /// Verifies a PKCS#7 signature through SignatureVerifier.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="pkcs7Signature"></param>
        /// <returns></returns>
        public bool verifyPKCS7Signature(byte[] data, byte[] pkcs7Signature)
        {
            return new SignatureVerifier().verifySignature(pkcs7Signature, data, false).SignatureValid;
        }

        /// <summary>
        /// Converts a Microsoft X509Certificate2 object to
        /// a BouncyCastle object.
        /// </summary>
        /// <param name="msCert"></param>
        /// <returns></returns>
        private Org.BouncyCastle.X509.X509Certificate getBCCertFromMsCert(X509Certificate2 msCert)
        {
           // The DER bytes are reparsed so that BouncyCastle can embed the certificate in CMS
           // output.
           byte[] cert = msCert.GetRawCertData();
           X509CertificateParser parser = new X509CertificateParser();
           Org.BouncyCastle.X509.X509Certificate bcCert = parser.ReadCertificate(cert);

           return bcCert;
        }

        /// <summary>
        /// Returns the message digest ID appropriate to the
        /// hashAlg parameter. 
        /// Defaults to SHA1 if the passed value is not recognised
        /// </summary>
        /// <param name="hashAlg"></param>
        /// <returns></returns>
        private String getDigestID(int hashAlg)
        {
            // Unknown values fall back to SHA-1. The public signer rejects such values before
            // getting here.
            switch (hashAlg)
            {
                case SIG_ALG_RSA_SHA1:
                    return KCmsSignedGenerator.DigestSha1;
                case SIG_ALG_RSA_SHA256:
                    return KCmsSignedGenerator.DigestSha256;
                case SIG_ALG_RSA_SHA512:
                    return KCmsSignedGenerator.DigestSha512;
                default:
                    return KCmsSignedGenerator.DigestSha1;
            }
        }

        /// <summary>
        /// These values are used both as hash choices and as signature algorithm ids. Only 1, 3 and
        /// 5 are accepted.
        /// </summary>
        public const int SIG_ALG_RSA_SHA1 = 1;
       public const int SIG_ALG_RSA_SHA256 = 3;
       public const int SIG_ALG_RSA_SHA512 = 5;

       /// <summary>
       /// Generates the hash of the input string or byte[] based on the 
       /// has alg parameter given.
       /// If the data to be signed is a digest this method just returns 
       /// the same data.
       /// Defaults to SHA1 is the hashAlg parameter given is not 
       /// recognised.
       /// </summary>
       /// <param name="dataToSign"></param>
       /// <param name="isDigest"></param>
       /// <param name="hashAlg"></param>
       /// <returns></returns>
       private byte[] getHash(byte[] data, bool isDigest, int hashAlg)
       {
           HashAlgorithm hashProv = null;
           byte[] hash = null;
           // When isDigest is set, the data is taken as already hashed and its length is not
           // checked against hashAlg.
           if (isDigest)
           {
               hash = data;
           }
           else
           {
               switch (hashAlg)
               {
                   case SIG_ALG_RSA_SHA1:
                       hashProv = new SHA1CryptoServiceProvider();
                       break;
                   case SIG_ALG_RSA_SHA256:
                       hashProv = new SHA256CryptoServiceProvider();
                       break;
                   case SIG_ALG_RSA_SHA512:
                       hashProv = new SHA512CryptoServiceProvider();
                       break;
                   default:
                       hashProv = new SHA1CryptoServiceProvider();
                       break;
               }

               hash = hashProv.ComputeHash(data);
           }

           return hash;
       }

       public byte[] getSigAsBinary(String base64PKCS7)
       {
           return System.Convert.FromBase64String(base64PKCS7);
       }

       /// <summary>
       /// Generates a PKCS#7/CMS signature
       //   base64PKCS7 - a base64 encoded PKCS#7 signature
       //   dataToSign - if you wish to keep the original message, digest the message and
       //   pass the message digest in this parameter.
       //   includeData - this need be set to false only if the signature is detached --
       //   the message digest will not be stored in the PKCS#7 signature in this case.
       //   includSignedAttribs - if false the signed attributes in the PKCS#7 will not be populated. 
       //   MessageDigest will always be populated as it is crucial 
       //   SigningCertificate will always be populated.
       //   YOU MAY BE SETTING YOURSELF UP TO BE VULNERABLE AGAINST ATTACK IF YOU SET THIS PARAMETER TO
       //   FALSE.
       /// </summary>
       /// <param name="dataToSign"></param>
       /// <param name="includeData"></param>
       /// <param name="includeSignedAttribs"></param>
       /// <param name="otherCerts"></param>
       /// <returns></returns>
       public String generatePKCS7Signature(String dataToSign, bool isDigest, bool includeContent,
           bool includeSignedAttribs, X509Certificate2 signerCert, X509Certificate2[] otherCerts, int hashAlg)
       {

           UTF8Encoding encoding = new UTF8Encoding();
           // The text is signed as UTF-8, so non-ASCII characters are kept.
           byte[] data = encoding.GetBytes(dataToSign);
           return generatePKCS7Signature(data, isDigest, includeContent, includeSignedAttribs, signerCert, otherCerts, hashAlg);
       }

        /// <summary>
        /// Generates a PKCS#7/CMS signature
        //   base64PKCS7 - a base64 encoded PKCS#7 signature
        //   dataToSign - if you wish to keep the original message, digest the message and
        //   pass the message digest in this parameter.
        //   includeData - this need be set to false only if the signature is detached --
        //   the message digest will not be stored in the PKCS#7 signature in this case.
        //   includSignedAttribs - if false the signed attributes in the PKCS#7 will not be populated. 
        //   MessageDigest will always be populated as it is crucial 
        //   SigningCertificate will always be populated.
        //   YOU MAY BE SETTING YOURSELF UP TO BE VULNERABLE AGAINST ATTACK IF YOU SET THIS PARAMETER TO
        //   FALSE.
        /// </summary>
        /// <param name="dataToSign"></param>
        /// <param name="includeData"></param>
        /// <param name="includeSignedAttribs"></param>
        /// <param name="otherCerts"></param>
        /// <returns></returns>
        public String generatePKCS7Signature(byte[] dataToSign, bool isDigest, bool includeContent, 
            bool includeSignedAttribs, X509Certificate2 signerCert, X509Certificate2[] otherCerts, int hashAlg)
        {
            //Validate input to ensure we have sufficient info to proceed
            if (dataToSign == null || dataToSign.Length == 0)
                throw new Exception("dataToSign is null or empty.  Please provide data to be signed");
            // This null check runs before the later duplicate one, so the later check never fires.
            if (signerCert == null)
                throw new Exception("signerCert is null.  Please provide a signer certificate obtained using getSigningCert() or getAllSigningCerts()");
            if (hashAlg != SIG_ALG_RSA_SHA1 && hashAlg != SIG_ALG_RSA_SHA256 && hashAlg != SIG_ALG_RSA_SHA512)
                throw new Exception("hashAlg is not recognised.  Please specify either SignatureGen.SIG_ALG_RSA_SHA1, SignatureGen.SIG_ALG_RSA_SHA256 or SignatureGen.SIG_ALG_RSA_SHA512");

            //certs needed to build signer chain
            IList certList = new ArrayList();
            CmsProcessable cmsData = new CmsProcessableByteArray(dataToSign);

            if (signerCert == null)
                throw new Exception("No signer certificate provided.  This must be specified in order to sign data.");

            Org.BouncyCastle.X509.X509Certificate cert = getBCCertFromMsCert(signerCert);
            // The signer certificate goes first, followed by any extra certificates, all embedded
            // in the output.
            certList.Add(cert);

            if (otherCerts != null)
            {
                foreach (X509Certificate2 msCert in otherCerts)
                {
                    // Each extra certificate is parsed, so a null entry in otherCerts throws.
                    Org.BouncyCastle.X509.X509Certificate bcCert = getBCCertFromMsCert(msCert);
                    certList.Add(bcCert);
                }
            }

            IX509Store certStore = X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(certList));
            KCmsSignedDataGenerator cmsGenerator = new KCmsSignedDataGenerator();

            //hash the input to extract the signed attribs
            byte[] digestAsBytes = getHash(dataToSign, isDigest, hashAlg);
            
            //create signed attributes
            Asn1EncodableVector signedAttribs = new Asn1EncodableVector();
            
            AttributeTable signedAttribTable = null;
            // With attributes, the signature covers messageDigest, signingTime and contentType.
            // Without them it covers the content directly.
            if (includeSignedAttribs)
            {
                Org.BouncyCastle.Asn1.Cms.Attribute messageDigest = new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.MessageDigest, 
                    new DerSet(new DerOctetString(digestAsBytes)));

                Org.BouncyCastle.Asn1.Cms.Attribute signingTime = new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.SigningTime, 
                    new DerSet(new DerUtcTime(DateTime.Now)));

                Org.BouncyCastle.Asn1.Cms.Attribute contentType = new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.ContentType, 
                    new DerSet(CmsObjectIdentifiers.Data));

                signedAttribs.Add(messageDigest);
                signedAttribs.Add(signingTime);
                signedAttribs.Add(contentType);

                signedAttribTable = new AttributeTable(signedAttribs);
            }

            string digestID = getDigestID(hashAlg);

            // Both the BouncyCastle and the Windows forms of the signer are passed in. The Windows
            // form supplies the private key.
            cmsGenerator.KAddSigner(null, cert, signerCert, digestID, signedAttribTable, null);
            cmsGenerator.AddCertificates(certStore);
            // When includeContent is false the output is a detached signature and the verifier
            // must supply the data.
            CmsSignedData signedData = cmsGenerator.Generate(KCmsSignedGenerator.Data, cmsData, includeContent);

            string b64EncSig = Convert.ToBase64String(signedData.GetEncoded());

            return b64EncSig;
        }
    }

    /// <summary>
    /// Class for returning the result of a signature verification method.
    /// </summary>
    internal class SignatureResult
    {
        /// <summary>
        /// Creates an empty SignatureResult object with 
        /// </summary>
        public SignatureResult()
        { 
            
        }

        /// <summary>
        /// Creates a SignatureResult
        /// </summary>
        /// <param name="signatureValid"></param>
        public SignatureResult(bool signatureValid)
        {
            m_signatureValid = signatureValid;
        }

        /// <summary>
        /// Creates an empty signatureResult object with
        /// a message to record the result of the signature verification
        /// </summary>
        /// <param name="signatureValid"></param>
        /// <param name="message"></param>
        public SignatureResult(bool signatureValid, String message)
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
            // Entries are joined with nothing added between them. Any line breaks must already be
            // inside the entries.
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
            // After each <br> becomes a newline, every remaining tag is removed by a non-greedy
            // match.
            string result = Regex.Replace(log, "<.*?>", string.Empty);
            return result;
        }

        private bool m_signatureValid = false;
        private ArrayList m_log = new ArrayList();
        private String m_message = "";
    }
}
