/*
 * Tests CMS signature creation and verification with SignatureGen and SignatureVerifier, signing
 * with the certificate enrolled by the shared "store" fixture. Signatures are made encapsulated or
 * detached, with or without signed attributes, over data or over a precomputed digest. Each is
 * then checked by BouncyCastle directly or by the verifier, whose result carries a validity flag,
 * a message and a text or HTML log. Two tests build signatures by hand with fresh keys to reach a
 * signing time outside the certificate's validity and a DigestInfo without NULL parameters. Store
 * lookup, raw signatures and the Utils encoding helpers come last.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ElmeRo;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.X509.Store;
using Xunit;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace Tests
{
    [Collection("store")]
    public class ElmeRoSignatureTests
    {
        private static readonly byte[] DATA = Encoding.ASCII.GetBytes("The quick brown fox");
        private SignatureGen m_gen = new SignatureGen();
        private X509Certificate2 m_cert;

        public ElmeRoSignatureTests(EnrolledSigner signer)
        {
            m_cert = signer.Cert;
        }

        private byte[] sign(byte[] data, bool isDigest, bool includeContent, bool signedAttribs, int hashAlg)
        {
            // Creates the signature with the fixture certificate, then getSigAsBinary turns the
            // result into DER bytes that BouncyCastle and the verifier can parse.
            return m_gen.getSigAsBinary(m_gen.generatePKCS7Signature(data, isDigest, includeContent, signedAttribs, m_cert, null, hashAlg));
        }

        private static SigVerifyResult verify(byte[] signature, byte[] content, bool isDigest)
        {
            // A null content means the encapsulated content is verified; isDigest says whether
            // content is already a digest.
            return new SignatureVerifier().verifySignature(signature, content, isDigest);
        }

        [Fact]
        public void EncapsulatedSignatureWithSignedAttributesVerifiesAlone()
        {
            // The string overload is expected to encode as UTF-8, which the non-ASCII characters
            // in the string check.
            byte[] signature = m_gen.getSigAsBinary(m_gen.generatePKCS7Signature("The quick brown fox, naïve café", false, true, true, m_cert, null, SignatureGen.SIG_ALG_RSA_SHA512));
            CmsSignedData cms = new CmsSignedData(signature);
            Assert.Equal(Encoding.UTF8.GetBytes("The quick brown fox, naïve café"), (byte[])cms.SignedContent.GetContent());
            SignerInformation signer = (SignerInformation)new System.Collections.ArrayList(cms.GetSignerInfos().GetSigners())[0];
            // BouncyCastle checks the signature on its own, with the .NET certificate converted to
            // its form.
            Assert.True(signer.Verify(Org.BouncyCastle.Security.DotNetUtilities.FromX509Certificate(m_cert)));
            Assert.NotNull(signer.SignedAttributes[CmsAttributes.SigningTime]);

            SigVerifyResult result = verify(signature, null, false);
            // The text log is passed as the failure message so that a failing run shows the
            // verifier's steps.
            Assert.True(result.SignatureValid, result.getLogAsText());
            Assert.Equal("Signature is valid.", result.Message);
        }

        [Fact]
        public void DetachedSignatureVerifiesOnlyWithItsContent()
        {
            // Detached (content not included), with signed attributes, using SHA-256.
            byte[] signature = sign(DATA, false, false, true, SignatureGen.SIG_ALG_RSA_SHA256);
            Assert.True(verify(signature, DATA, false).SignatureValid);
            Assert.True(m_gen.verifyPKCS7Signature(DATA, signature));

            // A one-letter change must fail both the verifier and verifyPKCS7Signature.
            byte[] changed = Encoding.ASCII.GetBytes("The quick brown fix");
            SigVerifyResult result = verify(signature, changed, false);
            Assert.False(result.SignatureValid);
            Assert.False(m_gen.verifyPKCS7Signature(changed, signature));
            string log = result.getLogAsText();
            Assert.Contains("Hashes do not match", log);
            Assert.EndsWith("Signature failed to validate.\r\n", log);
            // The text log holds no markup, while the HTML log separates lines with <br>.
            Assert.DoesNotContain("<", log);
            Assert.Contains("<br>", result.getLogAsHtml());

            // A detached signature without its content cannot verify.
            Assert.False(verify(signature, null, false).SignatureValid);
        }

        [Fact]
        public void SignatureWithoutSignedAttributesVerifies()
        {
            byte[] signature = sign(DATA, false, true, false, SignatureGen.SIG_ALG_RSA_SHA1);
            // With signed attributes off, the signer info has no attribute set at all.
            Assert.Null(((SignerInformation)new System.Collections.ArrayList(new CmsSignedData(signature).GetSignerInfos().GetSigners())[0]).SignedAttributes);
            Assert.True(verify(signature, null, false).SignatureValid);
            // Encapsulated content may also be supplied from outside; it must match, so the three
            // bytes below fail.
            Assert.True(verify(signature, DATA, false).SignatureValid);
            Assert.False(verify(signature, new byte[] { 1, 2, 3 }, false).SignatureValid);
        }

        [Fact]
        public void SignedDigestVerifiesAgainstTheSameDigest()
        {
            byte[] digest = SHA256.Create().ComputeHash(DATA);
            // With isDigest true the bytes are taken as the SHA-256 digest, and the content is not
            // included.
            byte[] signature = sign(digest, true, false, true, SignatureGen.SIG_ALG_RSA_SHA256);
            Assert.True(verify(signature, digest, true).SignatureValid);
            // The same signature also verifies against the original data, which the verifier
            // hashes itself when isDigest is false.
            Assert.True(verify(signature, DATA, false).SignatureValid);
            // The digest of a single zero byte differs and must fail.
            Assert.False(verify(signature, SHA256.Create().ComputeHash(new byte[1]), true).SignatureValid);
        }

        [Fact]
        public void BadInputIsRefused()
        {
            // An unknown hashAlg value and empty data are refused with messages that start with
            // these texts.
            Assert.StartsWith("hashAlg is not recognised", Assert.Throws<Exception>(() => sign(DATA, false, true, true, 2)).Message);
            Assert.StartsWith("dataToSign is null or empty", Assert.Throws<Exception>(() => sign(new byte[0], false, true, true, 1)).Message);
            Assert.StartsWith("signerCert is null", Assert.Throws<Exception>(
                () => m_gen.generatePKCS7Signature(DATA, false, true, true, null, null, 1)).Message);

            // Passing data where a signature belongs gives a parse error in the result rather than
            // an exception.
            SigVerifyResult result = verify(DATA, DATA, false);
            Assert.False(result.SignatureValid);
            Assert.Contains("There was an error parsing the signature", result.Message);
        }

        [Fact]
        public void SigningTimeOutsideTheCertificateMakesTheSignatureInvalid()
        {
            // A fresh key and certificate, so that a fixed past signing time can be set that the
            // verifier is expected to reject.
            AsymmetricCipherKeyPair key = TestCerts.NewKey();
            Org.BouncyCastle.X509.X509Certificate cert = TestCerts.Cert("Time Signer", key);
            Asn1EncodableVector attrs = new Asn1EncodableVector(
                new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.ContentType, new DerSet(CmsObjectIdentifiers.Data)),
                new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(SHA1.Create().ComputeHash(DATA)))),
                new Org.BouncyCastle.Asn1.Cms.Attribute(CmsAttributes.SigningTime, new DerSet(new DerUtcTime(new DateTime(2001, 1, 1)))));
            KCmsSignedDataGenerator gen = new KCmsSignedDataGenerator();
            // The attribute table supplies content type and a SHA-1 message digest that matches
            // DigestSha1, together with the chosen signing time.
            gen.KAddSigner(key.Private, cert, null, KCmsSignedGenerator.DigestSha1, new AttributeTable(attrs), null);
            gen.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { cert })));
            byte[] signature = gen.Generate(KCmsSignedGenerator.Data, new CmsProcessableByteArray(DATA), true).GetEncoded();

            SignerInformation signer = (SignerInformation)new System.Collections.ArrayList(new CmsSignedData(signature).GetSignerInfos().GetSigners())[0];
            // BouncyCastle accepts the signature, so the verifier's failure comes from the
            // signing-time check alone.
            Assert.True(signer.Verify(cert.GetPublicKey()));
            SigVerifyResult result = verify(signature, null, false);
            Assert.False(result.SignatureValid);
            Assert.Contains("Signer certificate was NOT valid when signature was generated.", result.getLogAsText());
        }

        [Fact]
        public void DigestEncodedWithoutNullParametersMustMatchToTheLastByte()
        {
            AsymmetricCipherKeyPair key = TestCerts.NewKey();
            Org.BouncyCastle.X509.X509Certificate cert = TestCerts.Cert("No Null Signer", key);
            KCmsSignedDataGenerator gen = new KCmsSignedDataGenerator();
            // No signed attributes: the signature is made directly over the content digest.
            gen.KAddSigner(key.Private, cert, null, KCmsSignedGenerator.DigestSha1, null, null);
            gen.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { cert })));
            // Detached output is unpacked to SignedData so its signer info can be replaced.
            SignedData sd = SignedData.GetInstance(gen.Generate(KCmsSignedGenerator.Data, new CmsProcessableByteArray(DATA), false).ContentInfo.Content);
            SignerInfo si = SignerInfo.GetInstance(sd.SignerInfos[0]);

            // Sign the digest with a DigestInfo whose algorithm has no NULL parameters.
            byte[] digest = SHA1.Create().ComputeHash(DATA);
            // The algorithm identifier has no parameters, so this DigestInfo's DER differs from
            // one that carries NULL parameters.
            byte[] block = new DigestInfo(new AlgorithmIdentifier(new DerObjectIdentifier(KCmsSignedGenerator.DigestSha1)), digest).GetDerEncoded();
            // PKCS#1 v1.5 encoding with the private key produces the signature value over the
            // DigestInfo.
            Pkcs1Encoding rsa = new Pkcs1Encoding(new RsaEngine());
            rsa.Init(true, key.Private);
            // The new signer info keeps the signer id and algorithms but has no attribute sets.
            si = new SignerInfo(si.SignerID, si.DigestAlgorithm, (Asn1Set)null, si.DigestEncryptionAlgorithm,
                new DerOctetString(rsa.ProcessBlock(block, 0, block.Length)), (Asn1Set)null);
            // Rebuilt ContentInfo with the replaced signer; since the data is detached, the check
            // below passes only the digest.
            byte[] signature = new ContentInfo(CmsObjectIdentifiers.SignedData,
                new SignedData(sd.DigestAlgorithms, sd.EncapContentInfo, sd.Certificates, sd.CRLs, new DerSet(si))).GetEncoded();

            Assert.True(verify(signature, digest, true).SignatureValid);
            // Flipping the lowest bit of the digest's last byte must fail the check.
            digest[digest.Length - 1] ^= 1;
            Assert.False(verify(signature, digest, true).SignatureValid);
        }

        [Fact]
        public void StoresFindTheSigningCertificateBySubject()
        {
            // Lookup by the fixture subject returns the enrolled certificate, and an unknown
            // subject returns null.
            Assert.Equal(m_cert.Thumbprint, m_gen.getSigningCert(EnrolledSigner.SUBJECT, false).Thumbprint);
            Assert.Null(m_gen.getSigningCert("CN=Nobody Known Here", false));
            Assert.Contains(m_gen.getAllSigningCerts(false).ToArray(), c => ((X509Certificate2)c).Thumbprint == m_cert.Thumbprint);
            // The CA certificate list includes the CA that issued the fixture certificate.
            Assert.Contains(m_gen.getAllCACerts(false).ToArray(), c => ((X509Certificate2)c).Subject.Contains("Local Stand-in CA"));
        }

        [Fact]
        public void RawSignatureFailsAfterOneByteChanges()
        {
            // A raw signature, not a CMS structure, over the data with SHA-256.
            byte[] signature = m_gen.generateRawSignature(DATA, m_cert, "SHA256");
            Assert.True(m_gen.verifyRawSignature(DATA, signature, m_cert));
            // A copy built from RawData has no private key and still verifies, so only the public
            // key is needed.
            Assert.True(m_gen.verifyRawSignature(DATA, signature, new X509Certificate2(m_cert.RawData)));
            // Flipping one bit in one byte must make verification fail.
            signature[3] ^= 0x40;
            Assert.False(m_gen.verifyRawSignature(DATA, signature, m_cert));
        }

        [Fact]
        public void UtilsTellEncodingsApartAndConvertHex()
        {
            Utils utils = new Utils();
            // Hex digits with a space and CRLF still count as ASCII hex.
            byte[] hex = Encoding.ASCII.GetBytes("0aFF 10\r\n");
            byte[] text = Encoding.ASCII.GetBytes("Hello, world!");
            byte[] base64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(DATA));
            Assert.True(utils.dataIsASCIIHex(hex));
            Assert.False(utils.dataIsASCIIHex(text));
            Assert.True(utils.dataIsText(text));
            // Binary bytes are not text.
            Assert.False(utils.dataIsText(new byte[] { 0x30, 0x82, 0x00 }));
            Assert.True(utils.dataIsBase64(base64));
            Assert.False(utils.dataIsBase64(text));

            // Hex output is upper case with no separators.
            Assert.Equal("0AFF10", utils.convertByteArrayToHexString(new byte[] { 0x0a, 0xff, 0x10 }));
            Assert.Equal(DATA, utils.asciiStringToByteArray(utils.byteArrayToASCIIString(DATA)));
            // asciiStringToByteArray returns the original bytes both from the plain string and
            // from its hex form.
            Assert.Equal(DATA, utils.asciiStringToByteArray(utils.convertByteArrayToHexString(DATA)));

            string file = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllBytes(file, DATA);
            Assert.Equal(DATA, utils.readFileToByteArray(file));
        }
    }
}
