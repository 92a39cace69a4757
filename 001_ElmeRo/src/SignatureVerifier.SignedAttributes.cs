using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace ElmeRo
{
	public partial class SignatureVerifier
	{
		/// <summary>
		/// Checks the digest of the content (or the content itself when it is a digest) against the
		/// signer's messageDigest signed attribute.
		/// </summary>
		/// <param name="signer">The signer.</param>
		/// <param name="content">The content, or its digest.</param>
		/// <param name="isDigest">Whether the content passed is a digest.</param>
		/// <returns>False when the attribute is missing or differs.</returns>
		private bool checkSignedAttribHash(SignerInformation signer, byte[] content, bool isDigest)
		{
			writeLog("<br><b>Checking hash of content against the message digest signed attribute...</b>");

			byte[] contentDigest = content;
			if (!isDigest)
			{
				IDigest digestInstance = DigestUtilities.GetDigest(signer.DigestAlgorithmID.Algorithm);
				contentDigest = new byte[digestInstance.GetDigestSize()];
				digestInstance.BlockUpdate(content, 0, content.Length);
				digestInstance.DoFinal(contentDigest, 0);
			}
			writeLog("Hash of content: " + m_utils.byteArrayToASCIIString(contentDigest));

			Org.BouncyCastle.Asn1.Cms.Attribute attribute = signer.SignedAttributes == null ? null : signer.SignedAttributes[CmsAttributes.MessageDigest];
			if (attribute == null || attribute.AttrValues.Count != 1)
			{
				writeLog(cross_image + " The message digest signed attribute is missing.");
				return false;
			}
			byte[] signedDigest = Asn1OctetString.GetInstance(attribute.AttrValues[0]).GetOctets();
			writeLog("Message digest signed attribute: " + m_utils.byteArrayToASCIIString(signedDigest));

			if (!Org.BouncyCastle.Utilities.Arrays.AreEqual(contentDigest, signedDigest))
			{
				writeLog(cross_image + " Hashes do not match.  The content is either corrupt or is not the same as the data which was originally signed.");
				return false;
			}
			writeLog(tick_image + " Hashes are equal.  Content is valid.");
			return true;
		}
	}
}
