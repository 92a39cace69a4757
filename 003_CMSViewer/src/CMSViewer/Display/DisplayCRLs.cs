/*
 * Builds the CRL branch of the viewer tree from the CRLs in a CmsSignedData and checks a chosen
 * CRL's signature. display adds a "CRLs" parent node. displaySeperateCRLs then walks the CRLs in
 * store order, numbering them from 1, and adds a node, data rows in the shared NTDVMap, a
 * signature node and a revoked-certificates subtree for each. The signature node's id is
 * CRL_SIG_ID_STR plus that number. verifySignature parses the number back and re-walks the store
 * to find the CRL, so both walks rely on the store yielding CRLs in the same order.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Math;
using CMSViewer.Display;
using CMSViewer.DataMap;
using CMSViewer.Types;

namespace CMSViewer.Display
{
	/// <summary>
	/// Displays the certificate revocation lists held in the signed data.
	/// </summary>
	public class DisplayCRLs
	{
		private CmsSignedData m_signedDataParser;
		private Hashtable m_actionMap;
		private NTDVMap m_dataViewMap;
		private Hashtable m_crlMap = new Hashtable();
		private string CRL_SIG_ID_STR = "crlsignature#";

		public DisplayCRLs(CmsSignedData signedDataParser, Hashtable actionMap, NTDVMap dataViewMap)
		{
			m_signedDataParser = signedDataParser;
			m_actionMap = actionMap;
			m_dataViewMap = dataViewMap;
		}
		
		/// <summary>
		/// Only certificates whose subject matches the CRL issuer are tried, and the first that
		/// verifies ends the search with null. The "not found" text comes back when no subject
		/// matched, and the mismatch text when some matched but every Verify threw.
		/// </summary>
		private string verifySigAgainstCerts(X509Crl crl, ICollection certs)
		{
			string failMsg = "Could not find the signing certificate for this CRL.";

			foreach (X509Certificate cert in certs)
			{
				if (cert.SubjectDN.Equivalent (crl.IssuerDN))
				{
					try
					{
						crl.Verify(cert.GetPublicKey());
						return null;
					}
					catch (Exception)
					{
						failMsg = "A certificate that matched the CRL issuer was found but it did not verify against the signature";
					}
				}
			}
			return failMsg;
		}

		/// <summary>
		/// For example, "crlsignature#2" gives 2, and the loop returns the second CRL the store
		/// yields; 0 or a number past the count falls through to null.
		/// </summary>
		public X509Crl getCrlFromId(string nodeName)
		{
			int numCrl = getCrlNumFromSigId(nodeName);

			if (numCrl == -1)
				return null;

			IX509Store crlStore = m_signedDataParser.GetCrls("COLLECTION");
			if (crlStore != null)
			{
				// Find the CRLs
				ICollection certColl = crlStore.GetMatches(null);

				if (certColl.Count == 0)
					return null;

				int count = 1;
				foreach (X509Crl crl in certColl)
				{
					if (numCrl == count)
						return crl;
					count++;
				}
			}
			return null;
		}

		public void verifySignature(string nodeName, Hashtable certMap)
		{
			X509Crl crl = getCrlFromId(nodeName);

			if (crl == null)
			{
				ResultDialog.ShowDialog (ResultDialog.ERROR, "Signature Validation Error", 
					"Could not find associated CRL for this signature.");
				return;
			}

			string failMsg = null;

			// First check the certs in the signature.
			IX509Store certStore = m_signedDataParser.GetCertificates("COLLECTION");
			// Certificates embedded in the signed data are tried first; certMap is consulted only
			// when none of them verifies the CRL.
			failMsg = verifySigAgainstCerts (crl, certStore.GetMatches(null));
			
			if (failMsg != null)			// if failed to verify crl check list.
				failMsg = verifySigAgainstCerts (crl, certMap.Values);

			// If it verified then no message will be shown.
			if (failMsg != null)
			{
				ResultDialog.ShowDialog (ResultDialog.ERROR, "Signature Validation Error", failMsg);
			}
		}

		private static string getCrlId(X509Crl crl)
		{
			// The id joins the issuer DN text with ThisUpdate as a UTC file time, so two CRLs from
			// the same issuer with the same this-update time produce the same id, and the later
			// Hashtable.Add calls throw on such a duplicate.
			return (crl.IssuerDN).ToString () + crl.ThisUpdate.ToFileTimeUtc().ToString();
		}
		
		private string getCrlSigId(int numCrl)
		{
			return CRL_SIG_ID_STR +  numCrl;
		}

		private int getCrlNumFromSigId(string sigId)
		{
			if (sigId == null || sigId.Length < CRL_SIG_ID_STR.Length)
				return -1;

			// Only the length of the prefix is used, not its text; "crlsignature#3" yields 3.
			// Int32.Parse throws FormatException when the remainder is not an integer, including
			// the empty remainder of a string equal to the prefix.
			return Int32.Parse (sigId.Substring (CRL_SIG_ID_STR.Length, sigId.Length - CRL_SIG_ID_STR.Length));
		}

		private void displaySignature(TreeNode parent, X509Crl crl, int numCrl)
		{
			byte[] sig = crl.GetSignature();
			if (sig != null)
			{
				string dataType = "Signature";
				string signerId = getCrlSigId(numCrl);
				string b64Sig = Convert.ToBase64String(sig);

				TreeNode nd = CMSTree.AddNode ("Signature", signerId, parent, ActionID.VERIFY_CRL_SIGNATURE, m_actionMap);
				nd.ImageIndex = 12;

				DataItem[] ds = new DataItem[3];
				ds[0] = new DataItem (dataType, "As Base64", b64Sig, DataTypes.B64_DATA);
				// Get the sig. algorithm OID
				string sigOid = crl.SigAlgOid;

				// Returning here skips addMapping, so a signature node without an OID has no rows
				// and getItems answers with the placeholder.
				if (sigOid == null) 
					return;

				string algName = CipherUtilities.GetAlgorithmName (new DerObjectIdentifier(sigOid));
				ds[1] = new DataItem (dataType, "Algorithm OID", sigOid, DataTypes.UTF8_DATA);
				// An empty row fills the third slot when no name is found, so the registered array
				// never holds a null entry.
				if (algName != null && algName.Length > 0)
					ds[2] = new DataItem (dataType, "Algorithm Name", algName, DataTypes.UTF8_DATA);
				else 
					ds[2] = new DataItem (dataType, "", "", DataTypes.UTF8_DATA);
				m_dataViewMap.addMapping (signerId, ds);
			}
		}

		private void displayRevokedCerts(TreeNode parent, X509Crl crl, int numCrl)
		{
			// Revoked certificates.
			ICollection revCerts = crl.GetRevokedCertificates();
			// No "Revoked Certificates" node is added when the CRL has no entries.
			// BouncyCastle answers null rather than an empty collection when there are none.
			if (revCerts != null && revCerts.Count > 0)
			{
				TreeNode certNode = CMSTree.AddNode("Revoked Certificates", "RevokedCerts" + getCrlId (crl), parent, ActionID.NO_ACTION, m_actionMap);
				foreach (X509CrlEntry entry in revCerts)
				{
					DateTime revDate = entry.RevocationDate;
					X509Name certIssuer = entry.GetCertificateIssuer();
					string issuerName = "";
					if (certIssuer != null)
						issuerName = certIssuer.ToString ();

					BigInteger serialNumber = entry.SerialNumber;
					string serialStr = "";
					if (serialNumber != null)
						serialStr = entry.SerialNumber.ToString();
	
					// The id holds the CRL's number, so CRLs that revoke the same serial number
					// keep apart.
					string certId = "crlCertificate" + numCrl + "#" + serialStr;
					TreeNode nd = CMSTree.AddNode("SerialNumber=" + serialStr, certId, certNode, ActionID.NO_ACTION, m_actionMap);
					nd.ImageIndex = 0;
					
					DataItem[] ds = new DataItem[3];
					string dataType = "Revoked Certificate";
					ds[0] = new DataItem (dataType, "Serial Number", serialStr, DataTypes.UTF8_DATA);
					ds[1] = new DataItem (dataType, "Revocation Date", revDate.ToLongDateString() + " " + revDate.ToLongTimeString(), DataTypes.UTF8_DATA);
					// issuerName is never null here; it is empty when the entry carries no
					// certificate issuer.
					if (issuerName != null && issuerName.Length > 0)
						ds[2] = new DataItem (dataType, "Issuer", issuerName, DataTypes.UTF8_DATA);
					else
						ds[2] = new DataItem (dataType, "", "", DataTypes.UTF8_DATA);

					m_dataViewMap.addMapping (certId, ds);
				}
			}
		}

		private int displaySeperateCRLs(ICollection crls, TreeNode crlsNode)
		{
			// Counting starts at 1 to match the numbering getCrlFromId uses when it looks a CRL up
			// by signature id.
			int crlCnt = 1;
			foreach (X509Crl crl in crls)
			{
				// Create a seperate object for each CRL.
				string crlId = "crl" + getCrlId (crl);
				TreeNode crlNode = CMSTree.AddNode("Certificate Revocation List #" + crlCnt, crlId, crlsNode, ActionID.CRL_ACTION, m_actionMap);
				crlNode.ImageIndex = 16;
				// Hashtable.Add throws if another CRL already produced the same id.
				m_crlMap.Add (crlId, crl);

				// Setup data engine for CRL data.
				DataItem[] ds = new DataItem[4];
				string dataType = "CRL Data";
				ds[0] = new DataItem (dataType, "Issuer", (crl.IssuerDN).ToString(), DataTypes.UTF8_DATA);
				ds[1] = new DataItem (dataType, "Version", crl.Version.ToString(), DataTypes.UTF8_DATA);

				string ccTime = crl.ThisUpdate.ToLongDateString() + " " + crl.ThisUpdate.ToLongTimeString();
				ds[2] = new DataItem (dataType, "This Update", ccTime, DataTypes.UTF8_DATA);

				string nextTime = "";
				// NextUpdate is optional in a CRL, so an absent value leaves the "Next Update" row
				// blank.
				if (crl.NextUpdate != null)
					nextTime = crl.NextUpdate.Value.ToLongDateString () + " " + crl.NextUpdate.Value.ToLongTimeString ();
				ds[3] = new DataItem (dataType, "Next Update", nextTime, DataTypes.UTF8_DATA);

				m_dataViewMap.addMapping (crlId, ds);
				
				// Display the signature information
				displaySignature (crlNode, crl, crlCnt);
			
				// Display the CRL entries (revoked certs)
				displayRevokedCerts (crlNode, crl, crlCnt);
				
				crlCnt++;
			}
			// The counter ends one past the last CRL, so three CRLs leave crlCnt at 4 and 3 is
			// returned.
			return crlCnt - 1;
		}

		public void clear ()
		{
			// Only the CRL cache is emptied; mappings already added to the shared NTDVMap remain.
			m_crlMap.Clear ();
		}

		public void display(TreeNode parent)
		{
			IX509Store crlStore = m_signedDataParser.GetCrls("COLLECTION");
			if (crlStore != null)
			{
				// Find the CRLs
				ICollection crls = crlStore.GetMatches(null);

				// With no CRLs, neither the parent node nor the "CRLs" summary mapping is created.
				if (crls.Count == 0)
					return;

				// CRL Parent Node
				TreeNode crlsNode = CMSTree.AddNode("Certificate Revocation Lists", "CRLs", parent, ActionID.NO_ACTION, m_actionMap);
				crlsNode.ImageIndex = 15;
		
				int numCrl = displaySeperateCRLs (crls, crlsNode);

				// Setup the data-engine for the CRLs summary.
				DataItem[] ds = new DataItem[1];
				ds[0] = new DataItem ("Certificate Revocation Lists", "Count",  numCrl.ToString(), DataTypes.UTF8_DATA);
				// The summary is registered after the child CRLs because the count is only known
				// once displaySeperateCRLs returns.
				m_dataViewMap.addMapping ("CRLs", ds);
			}
		}
	}
}
