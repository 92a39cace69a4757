/*
 * Holds a certificate chain ordered from the end certificate toward the root, where each entry is
 * issued by the one after it, and checks that chain. Certificates are appended with AddCert.
 * Validate then checks each entry's validity period, optional revocation status and signature,
 * recording the outcomes on each VPCertificate and every error in the shared PathBuildResult.
 * Display shows the chain and appends a placeholder entry when the last certificate is not marked
 * as a root; Validate sets that mark, so calling Display after Validate reflects the root check.
 * The GetOrdered methods return the same order in three forms.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.X509;
using VisualPathBuilderLib.Display;
using Org.BouncyCastle.Crypto;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using VisualPathBuilderLib.Results;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace VisualPathBuilderLib
{
	public class CertPath
	{
		/// <summary>
		/// Callers reach this object through Result; Validate resets its Result to OK and appends
		/// to Errors, which is never cleared here.
		/// </summary>
		PathBuildResult m_result = new PathBuildResult();

		/// <summary>
		/// Holds only VPCertificate entries, because both AddCert overloads add a VPCertificate;
		/// the casts in Validate and the GetOrdered methods rely on this.
		/// </summary>
		ArrayList m_path = new ArrayList();
		bool m_checkRevocation = false;
		bool isRootTrusted = false;

		/// <summary>
		/// Errors then land in the caller's result object, and revocation checking stays off with
		/// this constructor.
		/// </summary>
		public CertPath(PathBuildResult result)
		{
			m_result = result;
		}

		public bool IsRootTrusted
		{
			get { return isRootTrusted; }
			set { isRootTrusted = value; }
		}

		/// <summary>
		/// The result stays the fresh PathBuildResult from the field initializer.
		/// </summary>
		public CertPath(bool checkRevocation)
		{
			m_checkRevocation = checkRevocation;
		}

		public void Display()
		{
			DisplayForm form = new DisplayForm();
			// Works on a copy, so the placeholder root never enters m_path or later validation.
			ArrayList d = addDummyRoot();
			form.AddCertificates(d);
			form.ShowDialog();
		}

		public void AddCert(X509Certificate cert)
		{
			VPCertificate c = new VPCertificate();
			c.BCCertificate = cert;
			m_path.Add(c);
		}

		public void AddCert(VPCertificate cert)
		{
			m_path.Add(cert);
		}

		public PathBuildResult Result
		{
			get { return m_result; }
			set { m_result = value; }
		}

		private ArrayList addDummyRoot()
		{
			ArrayList ary = new ArrayList();
			ary.AddRange(m_path);

			if (!foundRoot())
			{
				VPCertificate c = new VPCertificate();
				c.DiscoveredFrom = "Undiscovered";
				c.IsDummy = true;
				ary.Add(c);
			}

			return ary;
		}

		private bool foundRoot()
		{
			if (m_path == null || m_path.Count < 1)
				return false;

			// Relies on IsRootCertificate, which Validate sets on the last entry only when it is
			// self-issued and self-signed.
			VPCertificate lastcert = (VPCertificate)m_path[m_path.Count -1];
			if (!lastcert.IsRootCertificate)
				return false;

			return true;
		}

		public bool Validate()
		{
			bool ret = true;
			// Result starts at OK and any failure sets it to FAIL for good, while checking goes on so
			// every error is recorded.
			m_result.Result = PathBuildResult.OK;
			
			// Example: for [leaf, intermediate, root], the leaf is verified with the
			// intermediate's key, the intermediate with the root's key and the root with its own
			// key; an empty path returns true with Result OK.
			for (int i = 0; i < m_path.Count;++i)
			{
                AsymmetricKeyParameter k = null;

                 //Get the cert.
   				VPCertificate vc = (VPCertificate)m_path[i];	
                //First, does the TIME on the cert verify?
				vc.IsTimeValid = Utils.CertUtils.IsTimeValid(vc.BCCertificate);

				if (!vc.IsTimeValid)
				{
					ret = false;	
					m_result.Result = PathBuildResult.FAIL;
					m_result.Errors.Add(new PathBuildError("The certificate has expired or is not yet valid.",vc));
				}

				if (m_checkRevocation)
				{
					//Now, lets check if it's been revoked (optional)
					vc.IsRevoked = Utils.CertUtils.IsRevoked(vc.BCCertificate);
					if (vc.IsRevoked == Utils.CertUtils.REVOCATION_STATUS_REVOKED)
					{
						ret = false;
						m_result.Result = PathBuildResult.FAIL;
						m_result.Errors.Add(new PathBuildError("The certificate has been revoked.", vc));
					}
				}
				else
					vc.IsRevoked = Utils.CertUtils.REVOCATION_NOT_CHECKED;

				//If this is a root certificate, and it's self signed, then we can use
				//our own public key to verify. 
				if (i == (m_path.Count-1))
				{
					// When the last certificate is not a self-signed root, k stays null and the
					// issuer-not-found error is recorded below.
					if (Utils.CertUtils.IsRootCert(vc.BCCertificate))
					{
                        vc.IsRootCertificate = true;
						k = vc.BCCertificate.GetPublicKey();
					}
				}
				else //otherwise we use the issuer's (next) cert's public key.
				{
					VPCertificate vcNext = (VPCertificate)m_path[i + 1];
					k = vcNext.BCCertificate.GetPublicKey();

				}

                //Ok, we're ready to verify with now.

                try
                {
                    if (k == null)
                    {
                        vc.IsSignatureValid = Utils.CertUtils.SIGNATURE_UNABLE_TO_VERIFY;
                        m_result.Result = PathBuildResult.FAIL;
                        m_result.Errors.Add(new PathBuildError("The issuer of this certificate could not be found", vc));
                        ret = false;
                    }
                    else
                    {
                        // Verify throws when the signature does not match the key, and the catch
                        // turns that into a Not Valid status.
                        vc.BCCertificate.Verify(k);
                        vc.IsSignatureValid = Utils.CertUtils.SIGNATURE_VALID;
                    }
                }
                catch (Exception)
                {
                    vc.IsSignatureValid = Utils.CertUtils.SIGNATURE_NOT_VALID;
                    m_result.Result = PathBuildResult.FAIL;
                    m_result.Errors.Add(new PathBuildError("The certificate's signature did not verify.  It could be corrupt or an invalid certificate.", vc));
                    ret = false;
                }

			}

			return ret;
		}

		public VPCertificate[] GetOrderedCerts()
		{
			return (VPCertificate[]) m_path.ToArray(typeof(VPCertificate));
		}

		public X509Certificate[] GetOrderedBCCerts()
		{
			ArrayList ary = new ArrayList();
			foreach(VPCertificate vc in m_path)
				ary.Add(vc.BCCertificate);

			return (X509Certificate[]) ary.ToArray(typeof(X509Certificate));
		}

		/// <summary>
		/// Each MsCert is taken as stored on its entry; nothing here converts it from
		/// BCCertificate.
		/// </summary>
		public X509Certificate2[] GetOrderedMSCerts()
		{
			ArrayList ary = new ArrayList();
			foreach(VPCertificate vc in m_path)
				ary.Add(vc.MsCert);

			return (X509Certificate2[]) ary.ToArray(typeof(X509Certificate2));
		}
    
    }

    //end class
}//end namespace
