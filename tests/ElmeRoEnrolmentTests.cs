/*
 * Tests certificate request generation, CA submission and installation through CSRGenerator, with
 * one enrolled signing certificate shared by every class in the "store" collection. EnrolledSigner
 * builds an RSA signature-key request, submits it, accepts the response into the current user's
 * store, exports a password-protected PFX, and then looks up the installed certificate by subject
 * through SignatureGen. xUnit creates it once for the collection and disposes it at the end, which
 * removes the matching certificates from the My and Root stores and deletes the persisted key. The
 * tests cover provider listing, request contents, issuance and refusal, and the installed result.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ElmeRo;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.X509;
using Xunit;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace Tests
{
    /// <summary>
    /// One certificate enrolled through CSRGenerator with the stand-in CA and installed into the
    /// user's My store; removed again, with its key and the CA certificate, at the end.
    /// </summary>
    public class EnrolledSigner : IDisposable
    {
        /// <summary>
        /// Dispose removes any certificate whose subject contains this string, which also covers
        /// the full subject with ", O=Tests" appended.
        /// </summary>
        public const string SUBJECT = "CN=ElmeRo Test Signer";
        public string PfxFile = Path.GetTempFileName();
        public string Installed;
        public X509Certificate2 Cert;

        public EnrolledSigner()
        {
            CSRGenerator csr = new CSRGenerator();
            // Uses the first listed provider with a 1024-bit signature key and digital-signature
            // usage; no extended key usages or template.
            string request = csr.generateCSR(SUBJECT + ", O=Tests", 1024, ((CSPInfo)csr.getCSPs()[0]).Name, CSRGenerator.PK_SPEC_SIGNATURE,
                CSRGenerator.CONTEXT_USER, true, CSRGenerator.KU_DIGITAL_SIGNATURE, null, null, "RSA", "SHA256");
            // Installed receives the Base64 DER of the accepted certificate, and the PFX is
            // protected with the password "secret".
            Installed = csr.acceptResponse(csr.submitToCA(request, ""), CSRGenerator.CONTEXT_USER, true, PfxFile, "secret");
            // Looks the certificate up again by subject, so Cert is the copy in the store and
            // carries the private key.
            Cert = new SignatureGen().getSigningCert(SUBJECT, false);
        }

        public void Dispose()
        {
            // Root is cleaned as well, because certificates whose subject names the issuing CA are
            // removed from it too.
            foreach (StoreName name in new StoreName[] { StoreName.My, StoreName.Root })
            {
                X509Store store = new X509Store(name, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadWrite);
                // Removal iterates over a copied collection rather than the live store list.
                foreach (X509Certificate2 c in new X509Certificate2Collection(store.Certificates))
                    if (c.Subject.Contains(SUBJECT) || c.Subject.Contains("Local Stand-in CA"))
                        store.Remove(c);
                store.Close();
            }
            if (Cert != null)
            {
                // Setting PersistKeyInCsp to false before Clear deletes the key container rather
                // than just releasing the handle.
                RSACryptoServiceProvider key = (RSACryptoServiceProvider)Cert.PrivateKey;
                key.PersistKeyInCsp = false;
                key.Clear();
            }
        }
    }

    /// <summary>
    /// ICollectionFixture gives one EnrolledSigner to both classes marked [Collection("store")],
    /// and xUnit runs those classes one after the other.
    /// </summary>
    [CollectionDefinition("store")]
    public class StoreCollection : ICollectionFixture<EnrolledSigner> { }

    [Collection("store")]
    public class ElmeRoEnrolmentTests
    {
        private EnrolledSigner m_signer;
        private CSRGenerator m_csr = new CSRGenerator();

        public ElmeRoEnrolmentTests(EnrolledSigner signer)
        {
            m_signer = signer;
        }

        /// <summary>
        /// Builds a Base64 request with a key-exchange key, digital-signature plus key-encipherment
        /// usage, the email-protection extended key usage and template argument "User".
        /// </summary>
        private string request(string dn, string hash)
        {
            ArrayList ekus = new ArrayList();
            ekus.Add("1.3.6.1.5.5.7.3.4");
            return m_csr.generateCSR(dn, 1024, ((CSPInfo)m_csr.getCSPs()[0]).Name, CSRGenerator.PK_SPEC_KEY_EXCHANGE,
                CSRGenerator.CONTEXT_USER, true, CSRGenerator.KU_DIGITAL_SIGNATURE | CSRGenerator.KU_KEY_ENCIPHER, ekus, "User", "RSA", hash);
        }

        [Fact]
        public void ProviderListsRsaWithItsKeySizes()
        {
            // Exactly one provider is expected, and RSA is its first algorithm.
            CSPInfo csp = (CSPInfo)Assert.Single(m_csr.getCSPs());
            CSPAlgorithm rsa = (CSPAlgorithm)csp.CspAlgorithms[0];
            Assert.Equal("RSA", rsa.ShortName);
            // The RSA size range must cover both 1024 and 4096 bits.
            Assert.True(rsa.MinSize <= 1024 && rsa.MaxSize >= 4096);
            // A hash algorithm's MaxSize is its digest length in bits.
            Assert.Contains(csp.CspAlgorithms.ToArray(), a => ((CSPAlgorithm)a).ShortName == "SHA256" && ((CSPAlgorithm)a).MaxSize == 256);
        }

        [Fact]
        public void RequestHoldsSubjectKeyAndExtensionsAndIsSigned()
        {
            // Calling getPublicKey before any request is generated throws a plain Exception with
            // this message.
            Assert.Equal("A request must be generated before the public key can be retrieved",
                Assert.Throws<Exception>(() => m_csr.getPublicKey()).Message);

            Pkcs10CertificationRequest req = new Pkcs10CertificationRequest(Convert.FromBase64String(request("CN=Alice, O=Example, C=GB", "SHA256")));
            Assert.True(req.Verify());
            CertificationRequestInfo info = req.GetCertificationRequestInfo();
            // BouncyCastle prints the DN without spaces after commas but keeps the order of its
            // parts.
            Assert.Equal("CN=Alice,O=Example,C=GB", info.Subject.ToString());
            Assert.Equal(PkcsObjectIdentifiers.Sha256WithRsaEncryption, req.SignatureAlgorithm.Algorithm);
            RsaKeyParameters key = (RsaKeyParameters)req.GetPublicKey();
            Assert.Equal(1024, key.Modulus.BitLength);
            // getPublicKey returns the Base64 DER of the bare RSA key (modulus and exponent), not
            // a SubjectPublicKeyInfo.
            Assert.Equal(Convert.ToBase64String(new RsaPublicKeyStructure(key.Modulus, key.Exponent).GetDerEncoded()), m_csr.getPublicKey());

            // The extensions are expected as the first value of the request's first attribute.
            X509Extensions exts = X509Extensions.GetInstance(AttributePkcs.GetInstance(info.Attributes[0]).AttrValues[0]);
            // The combined CSRGenerator flags must map onto the same KeyUsage bits.
            Assert.Equal(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment,
                DerBitString.GetInstance(X509Extension.ConvertValueToObject(exts.GetExtension(X509Extensions.KeyUsage))).IntValue);
            Assert.True(ExtendedKeyUsage.GetInstance(X509Extension.ConvertValueToObject(exts.GetExtension(X509Extensions.ExtendedKeyUsage)))
                .HasKeyPurposeId(KeyPurposeID.IdKPEmailProtection));
            // The extension at this OID carries the template argument as a BMPString.
            Assert.Equal("User", DerBmpString.GetInstance(X509Extension.ConvertValueToObject(
                exts.GetExtension(new DerObjectIdentifier("1.3.6.1.4.1.311.20.2")))).GetString());
        }

        [Fact]
        public void MalformedNamesAndUnknownAlgorithmsOrProvidersAreRefused()
        {
            // A malformed DN, an unknown hash name and an unknown provider each throw; the
            // exception type is not fixed.
            Assert.ThrowsAny<Exception>(() => request("not a name", "SHA256"));
            Assert.ThrowsAny<Exception>(() => request("CN=Bob", "SHA999"));
            Assert.ThrowsAny<Exception>(() => m_csr.generateCSR("CN=Bob", 1024, "No Such Provider", CSRGenerator.PK_SPEC_SIGNATURE,
                CSRGenerator.CONTEXT_USER, true, CSRGenerator.KU_DIGITAL_SIGNATURE, null, null, "RSA", "SHA256"));
        }

        [Fact]
        public void AuthorityIssuesRequestedSubjectAndRefusesBrokenRequests()
        {
            // submitToCA with an empty CA name returns Base64 certificates, the issued one first
            // and the CA second.
            string req = request("CN=Carol", "SHA1");
            X509CertificateParser parser = new X509CertificateParser();
            ArrayList chain = new ArrayList(parser.ReadCertificates(Convert.FromBase64String(m_csr.submitToCA(req, ""))));
            X509Certificate issued = (X509Certificate)chain[0], ca = (X509Certificate)chain[1];
            Assert.Equal("CN=Carol", issued.SubjectDN.ToString());
            // Verify throws if the certificate was not signed with the CA key, so no assertion is
            // needed.
            issued.Verify(ca.GetPublicKey());
            // Bit 0 of KeyUsage is digitalSignature.
            Assert.True(issued.GetKeyUsage()[0]);

            byte[] broken = Convert.FromBase64String(req);
            // The last bytes of a PKCS#10 request are its signature value, so flipping one bit
            // there breaks the self-signature.
            broken[broken.Length - 5] ^= 1;
            Assert.StartsWith("The submission failed: ", Assert.Throws<Exception>(() => m_csr.submitToCA(Convert.ToBase64String(broken), "")).Message);
            // An unknown CA in "host\name" form is refused as well.
            Assert.ThrowsAny<Exception>(() => m_csr.submitToCA(req, "elsewhere\\Other CA"));
        }

        [Fact]
        public void AcceptedResponseIsInstalledWithItsKeyAndSavedAsPfx()
        {
            Assert.NotNull(m_signer.Cert);
            Assert.True(m_signer.Cert.HasPrivateKey);
            // Installed equals the Base64 DER of the certificate found in the store.
            Assert.Equal(m_signer.Installed, Convert.ToBase64String(m_signer.Cert.RawData));

            // The PFX file holds Base64 text, which is decoded and then opened with the password.
            X509Certificate2 pfx = new X509Certificate2(Convert.FromBase64String(File.ReadAllText(m_signer.PfxFile)), "secret");
            Assert.True(pfx.HasPrivateKey);
            Assert.Equal(m_signer.Cert.Thumbprint, pfx.Thumbprint);

            // An empty response is refused with this exact message.
            Assert.Equal("The PKCS#7 data was empty", Assert.Throws<Exception>(() => m_csr.acceptResponse("", CSRGenerator.CONTEXT_USER)).Message);
        }
    }
}
