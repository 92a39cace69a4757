using System;
using System.Collections;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace ElmeRo
{
    /// <summary>
    /// Base of the CMS generators: the content type and digest OIDs, and the certificates that go
    /// into the output.
    /// </summary>
    public class KCmsSignedGenerator
    {
        public static readonly string Data = CmsObjectIdentifiers.Data.Id;
        public static readonly string DigestSha1 = OiwObjectIdentifiers.IdSha1.Id;
        public static readonly string DigestSha256 = NistObjectIdentifiers.IdSha256.Id;
        public static readonly string DigestSha512 = NistObjectIdentifiers.IdSha512.Id;

        protected ArrayList m_certs = new ArrayList();

        /// <summary>
        /// Every certificate the store holds goes into the output.
        /// </summary>
        public void AddCertificates(IX509Store certStore)
        {
            foreach (X509Certificate cert in certStore.GetMatches(null))
                m_certs.Add(cert);
        }
    }
}
