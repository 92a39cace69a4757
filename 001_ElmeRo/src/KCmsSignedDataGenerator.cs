/*
 * Builds a CMS SignedData structure that is signed only with RSA. KAddSigner queues each signer's
 * key, certificates, digest OID and attribute tables. Generate then writes the content to bytes
 * once and, for each queued signer in order, picks the bytes to sign, signs them through sign and
 * adds a SignerInfo. It also gathers the certificates that the base class collected into the
 * output. sign uses the BouncyCastle key when one is given and otherwise the private key of the
 * Windows certificate. Signers stay queued after Generate, so a second call signs again with all
 * of them.
 */
using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace ElmeRo
{
    /// <summary>
    /// Makes CMS/PKCS#7 SignedData with RSA signers. A signer's key is either a BouncyCastle
    /// private key or, when none is given, the private key of its Windows certificate, so a key
    /// that cannot be exported still signs.
    /// </summary>
    public class KCmsSignedDataGenerator : KCmsSignedGenerator
    {
        /// <summary>
        /// Holds the arguments of one KAddSigner call until Generate reads them.
        /// </summary>
        private class Signer
        {
            /// <summary>
            /// When this is null, sign uses the private key of MsCert instead, so at least one of
            /// the two must be usable.
            /// </summary>
            public AsymmetricKeyParameter PrivateKey;
            public X509Certificate Cert;
            public X509Certificate2 MsCert;
            public string DigestOID;
            public AttributeTable SignedAttr;
            public AttributeTable UnsignedAttr;
        }

        /// <summary>
        /// The order of adding sets the order of both the digest algorithms and the SignerInfos in
        /// the output.
        /// </summary>
        private ArrayList m_signers = new ArrayList();

        public void KAddSigner(AsymmetricKeyParameter privateKey, X509Certificate cert, X509Certificate2 msCert,
            string digestOID, AttributeTable signedAttr, AttributeTable unsignedAttr)
        {
            Signer s = new Signer();
            s.PrivateKey = privateKey;
            s.Cert = cert;
            s.MsCert = msCert;
            s.DigestOID = digestOID;
            s.SignedAttr = signedAttr;
            s.UnsignedAttr = unsignedAttr;
            m_signers.Add(s);
        }

        /// <summary>
        /// With signed attributes the signature covers their DER-encoded SET, otherwise the
        /// content. The content goes inside only when encapsulate is true.
        /// </summary>
        public CmsSignedData Generate(string contentType, CmsProcessable content, bool encapsulate)
        {
            // The content is written to bytes once and shared by every signer and by the
            // encapsulated content, so its Write must give the same bytes each time.
            MemoryStream ms = new MemoryStream();
            content.Write(ms);
            byte[] contentBytes = ms.ToArray();

            Asn1EncodableVector digestAlgs = new Asn1EncodableVector();
            Asn1EncodableVector signerInfos = new Asn1EncodableVector();
            foreach (Signer s in m_signers)
            {
                // A digest algorithm is added once per signer, so two signers with the same OID
                // put it into the vector twice.
                AlgorithmIdentifier digestAlg = new AlgorithmIdentifier(new DerObjectIdentifier(s.DigestOID), DerNull.Instance);
                digestAlgs.Add(digestAlg);

                Asn1Set signedAttrs = null;
                // When there are signed attributes, the signature covers their DER-encoded set.
                // This code adds no messageDigest or content-type attribute itself, so the
                // caller's table must hold them for a check such as checkSignedAttribHash to pass.
                byte[] toSign = contentBytes;
                if (s.SignedAttr != null)
                {
                    signedAttrs = new DerSet(s.SignedAttr.ToAsn1EncodableVector());
                    toSign = signedAttrs.GetEncoded(Asn1Encodable.Der);
                }
                Asn1Set unsignedAttrs = s.UnsignedAttr == null ? null : new DerSet(s.UnsignedAttr.ToAsn1EncodableVector());

                // The signer is named by the issuer and serial number of Cert, so Cert is needed
                // even when MsCert signs. The signature algorithm is always given as
                // rsaEncryption, whatever the key is.
                signerInfos.Add(new SignerInfo(
                    new SignerIdentifier(new IssuerAndSerialNumber(s.Cert.IssuerDN, s.Cert.SerialNumber)),
                    digestAlg, signedAttrs,
                    new AlgorithmIdentifier(Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance),
                    new DerOctetString(sign(s, toSign)), unsignedAttrs));
            }

            Asn1EncodableVector certs = new Asn1EncodableVector();
            foreach (X509Certificate cert in m_certs)
                certs.Add(cert.CertificateStructure);

            // When encapsulate is false, eContent is null and the verifier must be given the
            // content separately.
            Org.BouncyCastle.Asn1.Cms.ContentInfo encapContent = new Org.BouncyCastle.Asn1.Cms.ContentInfo(
                new DerObjectIdentifier(contentType), encapsulate ? new BerOctetString(contentBytes) : null);
            // The certificates set is left out when none were added. CRLs are always left out.
            SignedData signedData = new SignedData(new DerSet(digestAlgs), encapContent,
                certs.Count > 0 ? new DerSet(certs) : null, null, new DerSet(signerInfos));
            return new CmsSignedData(new Org.BouncyCastle.Asn1.Cms.ContentInfo(CmsObjectIdentifiers.SignedData, signedData));
        }

        private byte[] sign(Signer s, byte[] data)
        {
            // The signer's OID picks the digest. On the Windows path its AlgorithmName is used
            // only as a name: "SHA-256" becomes "SHA256".
            IDigest digest = DigestUtilities.GetDigest(s.DigestOID);
            if (s.PrivateKey != null)
            {
                // RsaDigestSigner hashes data itself and signs the hash wrapped in a DigestInfo,
                // so data must not be hashed beforehand.
                RsaDigestSigner signer = new RsaDigestSigner(digest);
                signer.Init(true, s.PrivateKey);
                signer.BlockUpdate(data, 0, data.Length);
                return signer.GenerateSignature();
            }
            // This cast works only when the certificate's key is an RSACryptoServiceProvider. Any
            // other key type throws InvalidCastException.
            RSACryptoServiceProvider rsa = (RSACryptoServiceProvider)s.MsCert.PrivateKey;
            // SignData hashes data itself with the named algorithm, for example "SHA-1" with the
            // hyphen removed gives "SHA1".
            return rsa.SignData(data, digest.AlgorithmName.Replace("-", ""));
        }
    }
}
