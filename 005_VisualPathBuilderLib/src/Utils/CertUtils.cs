/*
 * Static helpers over BouncyCastle certificates for path validation: conversion to and from the
 * .NET X509Certificate2 through DER bytes, identity comparison, revocation lookup through CRL
 * distribution points, and root, CA, name and time checks. The string constants are the status
 * values stored on certificates and compared by callers such as CertPath.Validate.
 */
using System;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Collections;
using Org.BouncyCastle.Asn1.X509;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Asn1;
using System.Net;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace VisualPathBuilderLib.Utils
{
	public class CertUtils
	{
		/// <summary>
		/// Values returned by IsRevoked, or set when revocation is skipped; callers compare them by
		/// value.
		/// </summary>
		public const string REVOCATION_STATUS_UNKNOWN = "Unknown";
		public const string REVOCATION_STATUS_OK = "OK";
		public const string REVOCATION_STATUS_REVOKED = "Revoked";
		public const string REVOCATION_NOT_CHECKED  = "Not Checked";
		/// <summary>
		/// Signature outcomes that CertPath.Validate stores on each certificate.
		/// </summary>
		public const string SIGNATURE_VALID = "Valid";
		public const string SIGNATURE_NOT_VALID = "Not Valid";
		public const string SIGNATURE_UNABLE_TO_VERIFY = "Unable to verify";

		public static X509Certificate2 ConvertToMicrosoftCert(X509Certificate c)
		{
			byte[] bytes = c.GetEncoded();

			// Mono's X509Certificate2 is immutable: Import throws, so the bytes go to the constructor.
			X509Certificate2 c2 = new X509Certificate2(bytes);
			return c2;
		}

		public static bool AreEqual(X509Certificate c1, X509Certificate c2)
		{
			// Two certificates count as the same when their issuer name and serial number match;
			// no other contents are compared.
			if (c1.IssuerDN.Equivalent(c2.IssuerDN) && c1.SerialNumber.CompareTo(c2.SerialNumber) == 0)
				return true;

			return false;
		}

		public static bool AreEqual(X509Certificate2 msc1, X509Certificate2 msc2)
		{
			// Both are reparsed through BouncyCastle so the same issuer-and-serial rule applies.
			X509Certificate c1 = ConvertToBCCert(msc1);
			X509Certificate c2 = ConvertToBCCert(msc2);

			if (c1.IssuerDN.Equivalent(c2.IssuerDN) && c1.SerialNumber.CompareTo(c2.SerialNumber) == 0)
				return true;

			return false;
		}

		public static X509Certificate ConvertToBCCert(X509Certificate2 msc)
		{
			// Exporting as Cert yields the DER encoding, which the parser reads back into a
			// BouncyCastle certificate.
			byte[] export = msc.Export(X509ContentType.Cert);
			X509CertificateParser parser = new X509CertificateParser();
			X509Certificate ret = parser.ReadCertificate(export);
			return ret;
		}

		/// <summary>
		/// Fetches the http CRLs of the certificate's distribution points: Revoked when one lists
		/// it, OK when one fetched does not, Unknown when there is no distribution point or none
		/// could be fetched.
		/// </summary>
		public static string IsRevoked(X509Certificate c)
		{
			string status = REVOCATION_STATUS_UNKNOWN;
			Asn1OctetString ext = c.GetExtensionValue(X509Extensions.CrlDistributionPoints);
			if (ext == null)
				return status;

			CrlDistPoint crlDistPoint = CrlDistPoint.GetInstance(Asn1Object.FromByteArray(ext.GetOctets()));
			foreach (DistributionPoint dp in crlDistPoint.GetDistributionPoints())
			{
				DistributionPointName dpName = dp.DistributionPointName;
				// Only distribution points given as a full name are used; points with a relative
				// name or no name are skipped.
				if (dpName == null || dpName.PointType != DistributionPointName.FullName)
					continue;
				foreach (GeneralName name in GeneralNames.GetInstance(dpName.Name).GetNames())
				{
					string location = name.Name.ToString();
					// The prefix check admits both http and https URIs; other schemes and non-URI
					// names are skipped.
					if (name.TagNo != GeneralName.UniformResourceIdentifier || !location.StartsWith("http"))
						continue;
					try
					{
						// A download or parse failure drops into the empty catch, so the next
						// location is tried and status is left unchanged.
						X509Crl crl = new X509CrlParser().ReadCrl(new WebClient().DownloadData(location));
						// The first CRL that lists the certificate ends the search; otherwise
						// status becomes OK once any CRL was read, even if other locations failed.
						if (crl.IsRevoked(c))
							return REVOCATION_STATUS_REVOKED;
						status = REVOCATION_STATUS_OK;
					}
					catch (Exception)
					{
					}
				}
			}
			return status;
		}

		public static bool IsRootCert(X509Certificate c)
		{
			if (c == null)
				return false;

			// A matching subject and issuer is not enough, since a certificate can name itself as
			// issuer yet be signed by another key.
			if (c.SubjectDN.Equivalent(c.IssuerDN))
			{
				// Now we need to check and make sure that it is self signed also.
				try
				{
					c.Verify(c.GetPublicKey());
					return true;
				}
				catch (Exception)
				{
					return false;
				}
			}
			else
				return false;
		}

		public static string GetCommonName(X509Certificate c)
		{
			// A null certificate yields an empty string, while a subject without a common name
			// yields null.
			if (c == null)
				return "";

			IList arr = c.SubjectDN.GetValueList(X509ObjectIdentifiers.CommonName);
			if (arr.Count <= 0)
				return null;

			return (string)arr[0];
		}

		public static bool IsTimeValid(X509Certificate c)
		{
			if (c == null)
				return false;

			// IsValidNow compares the current time with the certificate's not-before and not-after
			// dates.
			return c.IsValidNow; 
		}

		public static bool IsCACert(X509Certificate c)
		{
			if (c == null)
				return false;

			// BouncyCastle returns -1 when the basic constraints extension is absent or does not
			// mark a CA, and otherwise the path length limit, so any other value means a CA.
			int constraint = c.GetBasicConstraints();
			if (constraint != -1)
				return true;

			return false;
		}
	}
}
