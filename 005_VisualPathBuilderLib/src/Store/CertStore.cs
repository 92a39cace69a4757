/*
 * Keeps two tables of certificates, trusted roots and other CA certificates, and finds the issuer
 * of a given certificate. Each table maps a LookupKey to a VPCertificate, where the key is a
 * subject name plus a duplicate counter. Certificates that share a subject sit under counters 0,
 * 1, 2 and so on, and every lookup probes from 0 upward until a key is missing. getIssuer searches
 * the roots, then the CA table, then the certificate's Authority Information Access download.
 */
using System;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1;
using System.Collections;
using VisualPathBuilderLib.Utils;
using Org.BouncyCastle.Asn1.X509;
using System.Net;
using Org.BouncyCastle.Math;

namespace VisualPathBuilderLib.Store
{
    public class CertStore
    {
        private Hashtable m_caCerts = new Hashtable();
        private Hashtable m_trustedRootCerts = new Hashtable();
        public Hashtable TrustedRootCerts
        {
            get { return m_trustedRootCerts; }
            set { m_trustedRootCerts = value; }
        }

        public Hashtable CaCerts
        {
            get { return m_caCerts; }
            set { m_caCerts = value; }
        }

        public void AddTrustedRootCertificate(X509Certificate certToAdd, String discoveredFrom)
        {
            addCertificateToStore(certToAdd, m_trustedRootCerts, discoveredFrom);
        }

        public void AddCACertificate(X509Certificate certToAdd, String discoveredFrom)
        {
            addCertificateToStore(certToAdd, m_caCerts, discoveredFrom);
        }

        /// <summary>
        /// Stores the certificate under the first free key for its subject, together with its
        /// discovery label. Nothing checks the certificate's content, so adding the same
        /// certificate twice stores it under counters 0 and 1.
        /// </summary>
        private void addCertificateToStore(X509Certificate certToAdd, Hashtable certTable, String discoveredFrom)
        {
            LookupKey lookupKey;
            VPCertificate vpCert = new VPCertificate();

            lookupKey = getNextFreeStorageKey(certToAdd, certTable);
            vpCert.BCCertificate = certToAdd;
            vpCert.DiscoveredFrom = discoveredFrom;
            certTable.Add(lookupKey, vpCert);

        }

        /// <summary>
        /// Probes counters upward from 0. For example, with entries already at 0 and 1 the loop
        /// tests 0, 1 and 2, then returns the key with counter 2.
        /// </summary>
        private LookupKey getNextFreeStorageKey(X509Certificate cert, Hashtable certStore)
        {
            LookupKey key;
            int count = 0;

            key = new LookupKey(cert.SubjectDN, count);
            while (certStore.ContainsKey(key))
            {
                count++;
                key = new LookupKey(cert.SubjectDN, count);
            }
            return key;
        }

        /// <summary>
        /// Downloads from the first caIssuers entry in the AIA extension, using the text form of
        /// that entry's name as the address. It returns the parsed certificate with an AIA
        /// discovery label. It returns null when there is no extension or no caIssuers entry. It
        /// throws when an entry lacks two elements, when the download parses to no certificate, or
        /// when the downloaded certificate is not currently valid.
        /// </summary>
        private VPCertificate getIssuerFromAIA(X509Certificate endCert)
        {
            Asn1OctetString aiaExt;
            Asn1Sequence aiaSequence;
            DerObjectIdentifier aiaOID;
            GeneralName aiaName;
            DerTaggedObject aiaUri;
            DerSequence aiaRoot;
            String httpLoc;
            WebClient caWC;
            byte[] certData;
            X509CertificateParser certParse;
            X509Certificate cert = null;
            VPCertificate vpCert;

            aiaExt = endCert.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
            if (aiaExt != null)
            {
                // GetExtensionValue yields the extension wrapped in an octet string, so its
                // contents are parsed again to reach the access descriptions.
                aiaSequence = (Asn1Sequence)Asn1Object.FromByteArray(aiaExt.GetOctets());
                foreach (DerSequence aiaObj in aiaSequence)
                {
                    if (aiaObj.Count != 2)
                        throw new ArgumentException("There was an error retrieving the issuer certificate from the AIA as specified within the certificate.  Certificate extension was not formatted correctly");
                    aiaOID = (DerObjectIdentifier)aiaObj[0];
                    if (aiaOID.Id == X509ObjectIdentifiers.IdADCAIssuers.Id)
                    {
                        aiaUri = (DerTaggedObject)aiaObj[1];
                        aiaName = GeneralName.GetInstance(aiaUri);
                        httpLoc = aiaName.Name.ToString();
                        caWC = new WebClient();
                        certData = caWC.DownloadData(httpLoc);
                        certParse = new X509CertificateParser();
                        cert = certParse.ReadCertificate(certData);
                        if (cert != null)
                        {
                            if (!cert.IsValidNow)
                                throw new Exception("There was an error retrieving the issuer certificate from the AIA as specified within the certificate.  Downloaded certificate has expired");
                            vpCert = new VPCertificate();
                            vpCert.BCCertificate = cert;
                            vpCert.DiscoveredFrom = "AIA (http) Extension";
                            return vpCert;
                        }
                        else
                            throw new Exception("There was an error retrieving the issuer certificate from the AIA as specified within the certificate.  Downloaded certificate was corrupt or was empty.");
                    }
                    else
                        continue;   // other access methods, such as OCSP, are skipped
                }
            }
            return null;
        }

        /// <summary>
        /// The candidate's subject must match the certificate's issuer name. When both the
        /// authority key identifier and the candidate's subject key identifier are present, their
        /// key bytes must match in length and value; if either is missing, this check is skipped.
        /// Finally, the signature must verify with the candidate's public key, and any exception
        /// thrown by Verify counts as no match.
        /// </summary>
        private bool isIssuer(X509Certificate endCert, X509Certificate issuerCert)
        {
            Asn1OctetString authorityKeyId;
            Asn1OctetString subjectKeyId;
            AuthorityKeyIdentifier issuerAuthority;
            SubjectKeyIdentifier issuerSubject;
            byte[] issuerAKI;
            byte[] issuerSKI;

            if (endCert.IssuerDN.Equivalent(issuerCert.SubjectDN))
            {
                authorityKeyId = endCert.GetExtensionValue(X509Extensions.AuthorityKeyIdentifier);
                subjectKeyId = issuerCert.GetExtensionValue(X509Extensions.SubjectKeyIdentifier);
                if ((authorityKeyId != null) && (subjectKeyId != null))
                {
                    issuerAuthority = AuthorityKeyIdentifier.GetInstance(Asn1Object.FromByteArray(authorityKeyId.GetOctets()));
                    issuerSubject = SubjectKeyIdentifier.GetInstance(Asn1Object.FromByteArray(subjectKeyId.GetOctets()));
                    issuerAKI = issuerAuthority.GetKeyIdentifier();
                    issuerSKI = issuerSubject.GetKeyIdentifier();
                    if (issuerAKI.Length != issuerSKI.Length)
                        return false;
                    for (int count = 0; count < issuerAKI.Length; count++)
                    {
                        if (issuerAKI[count] != issuerSKI[count])
                            return false;
                    }
                }
                try
                {
                    endCert.Verify(issuerCert.GetPublicKey());
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Walks keys for the certificate's issuer name from counter 0 and returns the first entry
        /// that passes isIssuer and is valid now. An entry that matches but is not currently valid
        /// is passed over, and the walk continues.
        /// </summary>
        public VPCertificate getIssuerFromStore(X509Certificate cert, Hashtable certStore)
        {
            LookupKey key;
            VPCertificate vpCert;
            int count = 0;

            key = new LookupKey(cert.IssuerDN, count);
            while (certStore.ContainsKey(key))
            {
                vpCert = (VPCertificate)certStore[key];
                if (isIssuer(cert, vpCert.BCCertificate))
                {
                    if (vpCert.BCCertificate.IsValidNow)
                    {
                        return vpCert;
                    }
                }
                count++;
                key = new LookupKey(cert.IssuerDN, count);
            }
            return null;
        }

        /// <summary>
        /// The search order sets precedence: a trusted root beats a CA certificate with the same
        /// name, and the network is used only if neither table matches. Any exception, including a
        /// failed download or a failed AIA check, becomes null.
        /// </summary>
        public VPCertificate getIssuer(X509Certificate cert)
        {
            VPCertificate vpCert;

            try
            {
                vpCert = getIssuerFromStore(cert, m_trustedRootCerts);
                if (vpCert == null)
                    vpCert = getIssuerFromStore(cert, m_caCerts);
                if (vpCert == null)
                    vpCert = getIssuerFromAIA(cert);
                return vpCert;
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Trust means presence in the root table. Keys under the certificate's own subject are
        /// probed, and each stored entry is compared using CertUtils.AreEqual.
        /// </summary>
        public bool IsTrustedRoot(X509Certificate cert)
        {
            return contains(cert, m_trustedRootCerts);
        }

        private bool contains(X509Certificate cert, Hashtable certStore)
        {
            LookupKey key;
            VPCertificate vpCert;
            int count = 0;

            key = new LookupKey(cert.SubjectDN, count);
            while (certStore.ContainsKey(key))
            {
                vpCert = (VPCertificate)certStore[key];
                if (CertUtils.AreEqual(vpCert.BCCertificate, cert))
                    return true;
                count++;
                key = new LookupKey(cert.SubjectDN, count);
            }
            return false;
        }
    }

    /// <summary>
    /// Table key that pairs an X509Name with a duplicate number. Names compare with Equivalent
    /// rather than by reference, so separately parsed copies of one subject reach the same entries.
    /// </summary>
    public class LookupKey
    {
        private Org.BouncyCastle.Asn1.X509.X509Name m_subjectName = null;
        private int m_dupNum = 0;

        public LookupKey(X509Name name, int duplicateNum)
        {
            m_subjectName = name;
            m_dupNum = duplicateNum;
        }

        public X509Name SubjectName
        {
            get { return m_subjectName; }
            set { m_subjectName = value; }
        }

        public int DupNum
        {
            get { return m_dupNum; }
            set { m_dupNum = value; }
        }

        /// <summary>
        /// XOR-folds each byte of the DER-encoded name, then XORs in the duplicate number. For
        /// example, name bytes 0x30 and 0x05 give 0x35, and counter 1 turns that into 0x34.
        /// </summary>
        public override int GetHashCode()
        {
            int hashCode = 0;
            byte[] encSubjectName = m_subjectName.GetEncoded();
            foreach (byte nameByte in encSubjectName)
            {
                hashCode ^= nameByte;
            }
            hashCode ^= m_dupNum;
            return hashCode;
        }

        public override bool Equals(object obj)
        {
            // Two keys are equal only when their duplicate numbers match and their names are
            // Equivalent. The argument is cast without a type check.
            LookupKey keyToCheck = (LookupKey)obj;

            if (!((keyToCheck.DupNum != m_dupNum) || (!keyToCheck.SubjectName.Equivalent(m_subjectName))))
                return true;
            return false;
        }
    }
}
