using System;
using System.Collections;
using System.Security.Cryptography;

using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.TeleTrust;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Security;

using System.IO;
using System.Net;

namespace ElmeRo
{
	/// <summary>
	/// SignatureVerifier is a class which verifies a signature provided in PKCS#7 format.
	/// </summary>
	public partial class SignatureVerifier
	{
		// oid hashtable lookup
		private static readonly Hashtable oidMap = new Hashtable();

		// Generate Signed Data parser
		private CmsSignedData m_signedDataParser = null;
		private IX509Store m_certs = null;
		private SignerInformationStore m_signers = null;
		/// <summary>
		/// Set once per signer by verifyIndividualSignature. The RSA and signed-attribute helpers
		/// read it, so it must be assigned before any of them runs.
		/// </summary>
		private X509Certificate m_signerCert = null;
		// Store result and Log
		private SigVerifyResult m_result = new SigVerifyResult();
		private Utils m_utils = new Utils();
		/// <summary>
		/// The log is HTML. These fragments prefix pass or fail lines, and any text taken from the
		/// signature goes through WebUtility.HtmlEncode before it is logged.
		/// </summary>
		private string cross_image = "<img src='cross.png' alt='Fail' width='16' height='16' align='top'/>";
		private string tick_image = "<img src='tick.png' alt='Success' width='16' height='16' align='top'/>";

		/// <summary>
		/// Creats an instance of SignatureVerifier.
		/// </summary>
		public SignatureVerifier()
		{
			// Keys must equal IDigest.AlgorithmName, because DerEncode looks up the OID by that
			// name, e.g. "SHA-256". The map is static but is filled here, so every new instance
			// writes the same pairs again.
			oidMap["RIPEMD128"] = TeleTrusTObjectIdentifiers.RipeMD128;
			oidMap["RIPEMD160"] = TeleTrusTObjectIdentifiers.RipeMD160;
			oidMap["RIPEMD256"] = TeleTrusTObjectIdentifiers.RipeMD256;

			oidMap["SHA-1"] = X509ObjectIdentifiers.IdSha1;
			oidMap["SHA-224"] = NistObjectIdentifiers.IdSha224;
			oidMap["SHA-256"] = NistObjectIdentifiers.IdSha256;
			oidMap["SHA-384"] = NistObjectIdentifiers.IdSha384;
			oidMap["SHA-512"] = NistObjectIdentifiers.IdSha512;

			oidMap["MD2"] = PkcsObjectIdentifiers.MD2;
			oidMap["MD4"] = PkcsObjectIdentifiers.MD4;
			oidMap["MD5"] = PkcsObjectIdentifiers.MD5;
		}

		/// <summary>
		/// Searches for signer certificate in certificate store with the same serial 
		/// number and issuer as in signer information.
		/// </summary>
		/// <param name="signer">The signer information</param>
		/// <param name="certs">The store of certificates to search</param>
		/// <returns>The signer certificate</returns>
		private X509Certificate getSignerCertificate(SignerInformation signer, IX509Store certs)
		{
			try
			{
				writeLog("<br><u><b>Searching for signer certificate</b></u>");

				// Get certificate details from the IssuerSerial
				writeLog("<li>SignerID Issuer: " + WebUtility.HtmlEncode(((X509CertStoreSelector)signer.SignerID).IssuerAsString));
				// SignerID is used as an X509CertStoreSelector. Its issuer and serial are what
				// GetMatches uses below to pick certificates.
				byte[] serialData = ((X509CertStoreSelector)signer.SignerID).SerialNumber.ToByteArray();
				string serialString = null;
				if (serialData == null) serialString = "[Not present]";
				serialString = m_utils.convertByteArrayToHexString(serialData);
				writeLog("<li>SignerID Serial Number: " + serialString);

				// Now see if we can find a certificate to match these details in the Cert Store passed in
				ArrayList certStore = new ArrayList(certs.GetMatches(signer.SignerID));
				X509Certificate signerCert = null;
				if (certStore.Count > 0)
				{
					// With several matches every candidate is logged, but only the first is used
					// for verification.
					if (certStore.Count > 1)
					{
						writeLog("Multiple signer certificates found...");
						int i = 1;
						foreach (X509Certificate cert in certStore)
						{
							writeLog("<li>Signer Certificate " + i.ToString() + ": " + WebUtility.HtmlEncode(cert.SubjectDN.ToString()) + " " + cert.SerialNumber.ToString());
							++i;
						}
						writeLog("Validating signature against Signer Certificate 1");
					}
					signerCert = (X509Certificate)certStore[0];
					writeLog(tick_image + " Signer certificate located ok.");
				}
				else
					writeLog(cross_image + " Could not find signer certificate as no certificates were provided in the signature.  Could not validate signature");

				// Null means no match or an error. The caller stops checking this signer on null.
				return signerCert;
			}
			catch (Exception ex)
			{
				writeLog(cross_image + " Error finding signer certificate.  " + WebUtility.HtmlEncode(ex.Message) + " .Could not validate signature");
				return null;
			}
		}

		/// <summary>
		/// Quick write to log
		/// </summary>
		private void writeLog(string msg)
		{
			// Message always holds the most recent line. A caller that wants a summary must set
			// Message after its last writeLog.
			m_result.Log.Add(msg + "<br>");
			m_result.Message = msg;
		}

		/// <summary>
		/// Determines type of encryption and digest algorithms used in the signature
		/// </summary>
		/// <param name="signer">The signer information</param>
		/// <returns>A string containing details of the digest and encryption algorithms or NULL if they cannot be determined (in which case the validation will fail).</returns>
		private string getSignatureName(SignerInformation signer)
		{
			// Added cater for direct signature with RSA
			string encryptionAlgName = SignerUtilities.GetEncodingName(signer.EncryptionAlgorithmID.ObjectID);
			// When the OID already names a full signature algorithm, it is returned as is and the
			// digest OID is not consulted.
			if (encryptionAlgName != null)
			{
				writeLog("Signature Algorithm is " + encryptionAlgName);
				return encryptionAlgName;
			}

			// check for unrecognised digest algorithm
			string digestAlgName = DigestUtilities.GetAlgorithmName(signer.DigestAlgorithmID.ObjectID);
			if (digestAlgName == null)
			{
				writeLog(cross_image + " Unrecognised digest algorithm.  Cannot verify signature.");
				return null;
			}
			else
			{
				// see if we can get an encryption algorithm
				string cipherAlgName = CipherUtilities.GetAlgorithmName(signer.EncryptionAlgorithmID.ObjectID);
				if (cipherAlgName == null)
				{
					writeLog(cross_image + " Unrecognised encryption algorithm.  Cannot verify signature.");
					return null;
				}
				else
				{
					// Only the text before the first '/' is kept, so "X/Y/Z" contributes "X". The
					// combined name, e.g. "SHA-256withRSA", is what GetSigner receives.
					int slashPos = cipherAlgName.IndexOf('/');
					cipherAlgName = cipherAlgName.Substring(0, slashPos);

					string sigName = digestAlgName + "with" + cipherAlgName;
					writeLog("Signature Algorithm is " + sigName + ".");
					return sigName;
				}
			}
		}

		/// <summary>
		/// Validates a signature contained in "signer" against signed attributes included with that signature.
		/// The signed attributes are passed in to use as a signed content parameter against which the signature is validated.
		/// </summary>
		/// <param name="signer">The signer whose signature is to be validated</param>
		/// <param name="verifier">The algortihm used to verify the signature</param>
		/// <param name="signedAttibsBytes">The bytes of the signed attibutes</param>
		/// <returns>True if signature validates</returns>
		private bool validateAgainstSignedAttibs(SignerInformation signer, ISigner verifier, byte[] signedAttibsBytes)
		{
			// Requires m_signerCert to be set.
			verifier.Init(false, m_signerCert.GetPublicKey());
			verifier.BlockUpdate(signedAttibsBytes, 0, signedAttibsBytes.Length);
			byte[] encSignature = signer.GetSignature();

			// Validate signature using signed attributes
			if (!verifier.VerifySignature(encSignature))
			{
				writeLog(cross_image + " Attempt to validate signature against signed attributes failed.");
				return false;
			}
			else
			{
				writeLog(tick_image + " Signature verified against signed attributes.");
				return true;
			}
		}

		/// <summary>
		/// Return a DER encoding of the specified hash using the algorithm specified.  Used to construct valid
		/// content for RSA to sign from separate hash and digest values.  Same as performed by Java OpenSSLRSA.
		/// </summary>
		/// <param name="hash">The digest.</param>
		/// <param name="digest">The digest alg</param>
		/// <returns>The dER encoded hash as required for correct RSA signing</returns>
		private byte[] DerEncode(byte[] hash, IDigest digest)
		{
			// NULL parameters are written as in a PKCS#1 v1.5 DigestInfo. For SHA-256 the result
			// is 51 bytes: 19 bytes of headers and OID, then the 32-byte hash.
			AlgorithmIdentifier algId = new AlgorithmIdentifier((DerObjectIdentifier)oidMap[digest.AlgorithmName], DerNull.Instance);
			DigestInfo di = new DigestInfo(algId, hash);
			return di.GetDerEncoded();
		}

		/// <summary>
		/// Verifies that the signature within "signer" was generated correctly (at least to the extent that the 
		/// RSA signer certificate was used to encrypt the correct hash value) against a hash value passed in.
		/// </summary>
		/// <param name="signer">The signer</param>
		/// <param name="hashedContent">The hash to verify the signature against</param>
		/// <returns>True if the signature matches the hashed content</returns>
		public bool verifyRSASignatureAgainstHash(SignerInformation signer, byte[] hashedContent)
		{
			try
			{
				// The signer's digest OID decides which OID DerEncode writes, so hashedContent
				// must come from the same algorithm.
				IDigest digestInst = DigestUtilities.GetDigest(signer.DigestAlgorithmID.ObjectID);
				byte[] encSignature = signer.GetSignature();

				// setup algorithm to decrypt with signerCert public key
				IAsymmetricBlockCipher rsaDecipher = new Pkcs1Encoding(new RsaBlindedEngine());
				rsaDecipher.Init(false, m_signerCert.GetPublicKey());

				// decrypt using public key
				byte[] decSignedContent;
				try
				{
					writeLog("Decrypting signature with signer certificate's public key...");
					// Throws if the key does not match or the padding is invalid. It is caught
					// here so the log can name this step.
					decSignedContent = rsaDecipher.ProcessBlock(encSignature, 0, encSignature.Length);
					writeLog("Decrypted DER encoded signature: " + m_utils.byteArrayToASCIIString(decSignedContent));
					writeLog(tick_image + " Signature decrypted OK!  Signer certificate is correct.");
				}
				catch (Exception ex)
				{
					writeLog(cross_image + " Failed to decrypt signature.  Either the signature is corrupt or the signing certificate specified is not the one which signed this data.  (" + WebUtility.HtmlEncode(ex.Message) + ").");
					return false;
				}

				// DER encode the content to create the signature-style value
				byte[] signedContent;
				try
				{
					signedContent = DerEncode(hashedContent, digestInst);
				}
				catch (Exception ex)
				{
					writeLog(cross_image + " Failed to encode digest.  Provided digest data may be corrupt.  " + WebUtility.HtmlEncode(ex.Message));
					return false;
				}

				// check content length of encrypted hash
				writeLog("Comparing data hash with decrypted signature...");
				writeLog("DER encoding of hashed data: " + m_utils.byteArrayToASCIIString(signedContent));

				// Consider extra 0x05 and 0x00 octets of encrypted signed length.
				// This was fine when using hashes to test the encryption itself, but when using real digests
				// this doesn't happen and the signature verification fails (as fewer octets are signed).
				if (decSignedContent.Length == signedContent.Length)
				{
					// Same length: the bytes must match exactly.
					for (int i = 0; i < decSignedContent.Length; ++i)
					{
						if (decSignedContent[i] != signedContent[i])
						{
							writeLog(cross_image + " Decrypted signature did not match provided digest.  The wrong data has been specified, or the data is corrupt.");
							return false;
						}
					}
				}
				else if (decSignedContent.Length == signedContent.Length - 2)
				{
					// reduce length of encoded signature by 2
					int decStart = decSignedContent.Length - hashedContent.Length - 2;
					// Handles a DigestInfo without the NULL parameters (05 00), which is two bytes
					// shorter. decStart is where the OCTET STRING tag begins in the decrypted
					// block. signedContentStart is that position plus 2 in the local encoding.
					int signedContentStart = signedContent.Length - hashedContent.Length - 2;

					// Bytes 1 and 3 are the short-form lengths of the outer SEQUENCE and the
					// AlgorithmIdentifier. Lowering both by 2 matches the shorter form, e.g. for
					// SHA-256, 0x31 becomes 0x2F and 0x0D becomes 0x0B. This relies on single-byte
					// lengths, which holds while the encoding stays under 128 bytes; SHA-512 gives
					// 83.
					signedContent[1] -= 2;
					signedContent[3] -= 2;

					// Compares the tail: OCTET STRING tag, length byte and the hash itself.
					for (int i = 0; i < hashedContent.Length + 2; ++i)
					{
						if (decSignedContent[decStart + i] != signedContent[signedContentStart + i])
						{
							writeLog(cross_image + " Decrypted signature did not match provided digest.  The wrong data has been specified, or the data is corrupt.");
							return false;
						}
					}
					// Then compares headers and OID. These sit before the omitted 05 00, so both
					// arrays share the same offsets there.
					for (int i = 0; i < decStart; ++i)
					{
						if (decSignedContent[i] != signedContent[i])
						{
							writeLog(cross_image + " Decrypted signature did not match provided digest.  The wrong data has been specified, or the data is corrupt.");
							return false;
						}
					}

				}
				else
				{
					// Any other length difference fails.
					writeLog(cross_image + " Failed to verifiy signature.  Signature length did not match digest length.  Possible data specified as a hash when not hashed or signature is not RSA.  Signature Length: " + decSignedContent.Length.ToString() + " Content Length (DER hash): " + signedContent.Length.ToString());
					return false;
				}

				writeLog(tick_image + " Decrypted signature matches hash ok");

				return true;
			}
			catch (Exception ex)
			{
				// Any unexpected exception is reported as a failed verification rather than
				// thrown.
				writeLog(cross_image + " There was an error whilst validating this signature.  " + WebUtility.HtmlEncode(ex.Message));
				return false;
			}
		}

		/// <summary>
		/// Validates a signature contained in "signer" against content contained in "contentBytes" using the
		/// algorithm contained in "verifier".
		/// </summary>
		/// <param name="signer">The signer whose signature is to be validated</param>
		/// <param name="verifier">The algortihm used to verify the signature</param>
		/// <param name="contentBytes">The bytes of the included content</param>
		/// <param name="isDigest">Whether the bytes passed represent the actual content or a hash of it</param>
		/// <returns>True if signature validates</returns>
		private bool validateAgainstProvidedContent(SignerInformation signer, ISigner verifier, byte[] contentBytes, bool isDigest)
		{
			// With isDigest true, contentBytes must already be a hash made with the signer's
			// digest algorithm, since it is wrapped without further hashing.
			if (isDigest)
			{
				return verifyRSASignatureAgainstHash(signer, contentBytes);
			}
			else
			{
				// Hashes with the algorithm named in the signer info, never a fixed one.
				IDigest digestInst = DigestUtilities.GetDigest(signer.DigestAlgorithmID.ObjectID);
				digestInst.BlockUpdate(contentBytes, 0, contentBytes.Length);
				byte[] digest = new byte[digestInst.GetDigestSize()];
				digestInst.DoFinal(digest, 0);

				writeLog("Hash of original data: " + m_utils.byteArrayToASCIIString(digest));

				return verifyRSASignatureAgainstHash(signer, digest);
			}
		}

		/// <summary>
		/// Checks whether the signing time (if present) is during the period of validity of the signer certificate.
		/// </summary>
		/// <param name="signerCert">The signer certificate</param>
		/// <param name="signer">The signer</param>
		/// <returns>True if signature contained signing time which is valid on the signer certificate</returns>
		private bool checkSignatureTime(X509Certificate signerCert, SignerInformation signer)
		{
			// check signature time (if present) is within signer certificate validity period
			Asn1EncodableVector v = signer.SignedAttributes.GetAll(Org.BouncyCastle.Asn1.Cms.CmsAttributes.SigningTime);
			// Zero signing-time attributes passes without a check, one is checked against the
			// certificate, and more than one fails.
			switch (v.Count)
			{
				case 0:
					writeLog("Signing time attribute is not present - certificate validity at time of signing not checked.");
					return true;
				case 1:
					Org.BouncyCastle.Asn1.Cms.Attribute attribute = (Org.BouncyCastle.Asn1.Cms.Attribute)v[0];
					if (attribute == null) return false;
					Asn1Set asn1Set = attribute.AttrValues;
					if (asn1Set.Count != 1)
					{
						// RFC 2985 
						writeLog("A signing-time attribute MUST have a single attribute value.");
						return false;
					}

					Org.BouncyCastle.Asn1.Cms.Time time = Org.BouncyCastle.Asn1.Cms.Time.GetInstance(asn1Set[0].ToAsn1Object());
					// CheckValidity throws when the time falls outside the certificate's validity
					// period. The catch turns that into false.
					try
					{
						// check that certificate is valid at time signature was performed
						signerCert.CheckValidity(time.Date);
						writeLog("Signer certificate was valid when signature was generated.");
					}
					catch (Exception)
					{
						writeLog("Signer certificate was NOT valid when signature was generated.");
						return false;
					}
					break;
				default:
					// The SignedAttributes in a signerInfo MUST NOT include multiple instances of the signing-time attribute.  
					// RFC 2985
					writeLog("The SignedAttributes in a signerInfo MUST NOT include multiple instances of the signing-time attribute.");
					return false;
			}
			return true;
		}

		/// <summary>
		/// Checks to see whether the hash provided matches the contents contained in the signature data
		/// </summary>
		/// <param name="signer">The signer.</param>
		/// <param name="includedContent">The content which was included with the signature.</param>
		/// <param name="providedContent">The content which was provided.</param>
		/// <param name="isDigest">Whether the content provided was a digest/hash.</param>
		/// <returns></returns>
		private bool checkIncludedAgainstProvidedHash(SignerInformation signer, byte[] includedContent, byte[] providedContent, bool isDigest)
		{
			writeLog("<br><b>Checking hash of provided content against included content hash...</b>");

			byte[] providedContentDigest = null;
			byte[] includedContentDigest = null;

			string providedHex = null;
			string includedHex = null;

			// One instance hashes both inputs. DoFinal resets a BouncyCastle digest, so the second
			// hash starts clean.
			IDigest digestInstance = DigestUtilities.GetDigest(signer.DigestAlgorithmID.ObjectID);
			if (isDigest)
			{
				// A supplied digest is used as is. The length check below catches one of a
				// different size.
				providedContentDigest = providedContent;
			}
			else
			{
				providedContentDigest = new byte[digestInstance.GetDigestSize()];
				digestInstance.BlockUpdate(providedContent, 0, providedContent.Length);
				digestInstance.DoFinal(providedContentDigest, 0);
			}

			// Hash the included content
			includedContentDigest = new byte[digestInstance.GetDigestSize()];
			digestInstance.BlockUpdate(includedContent, 0, includedContent.Length);
			digestInstance.DoFinal(includedContentDigest, 0);

			providedHex = m_utils.byteArrayToASCIIString(providedContentDigest);
			writeLog("Hash of provided content: " + providedHex);

			includedHex = m_utils.byteArrayToASCIIString(includedContentDigest);
			writeLog("Hash of included content: " + includedHex);

			// Checked before the byte loop so the loop never indexes past the shorter array.
			if (providedContentDigest.Length != includedContentDigest.Length)
			{
				writeLog(cross_image + " Hashes do not match.  The content provided is either corrupt or is not the same as the data which was originally signed.");
				return false;
			}

			for (int i = 0; i < providedContentDigest.Length; ++i)
			{
				if (providedContentDigest[i] != includedContentDigest[i])
				{
					writeLog(cross_image + " Hashes do not match.  The content provided is either corrupt or is not the same as the data which was originally signed.");
					return false;
				}
			}

			writeLog(tick_image + " Hashes are equal.  Content provided is valid.");
			return true;
		}

		/// <summary>
		/// Parses the signature into internal data structures.
		/// </summary>
		/// <param name="signature">The PKCS#7 signature.</param>
		/// <returns>True if signature parsed OK.</returns>
		private bool setupParser(byte[] signature)
		{
			// Setup parser
			try
			{
				// The constructor throws on malformed input. The catch below turns that into
				// false.
				m_signedDataParser = new CmsSignedData(signature);
				// Get certificates and signers
				m_certs = m_signedDataParser.GetCertificates("COLLECTION");
				m_signers = m_signedDataParser.GetSignerInfos();
				// Yields e.g. "There is 1 signer." or "There are 2 signers".
				writeLog("There " + (m_signers.Count > 1 ? "are " : "is ") + m_signers.Count.ToString() + (m_signers.Count > 1 ? " signers" : " signer."));
			}
			catch (Exception ex)
			{
				writeLog(cross_image + " There was an error parsing the signature.  Signature could be corrupt or in an incompatible format.  Error: " + WebUtility.HtmlEncode(ex.Message));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Verifies an individual signature
		/// </summary>
		/// <param name="signer">The signer.</param>
		/// <param name="content">The original content which was signed (to compare with</param>
		/// <param name="isDigest">Whether the content passed is the content or a digest</param>
		/// <returns>True if signature valid</returns>
		private bool verifyIndividualSignature(SignerInformation signer, byte[] content, bool isDigest)
		{
			//Type of signature verifier
			string signatureAlgName = getSignatureName(signer);
			// Fails before the certificate lookup, so nothing more is logged for this signer.
			if (signatureAlgName == null) return false;

			ISigner verifier = SignerUtilities.GetSigner(signatureAlgName);

			// Try to find signer certificate
			m_signerCert = getSignerCertificate(signer, m_certs);
			// Must run before any verification step, since they read m_signerCert.
			if (m_signerCert == null) return false;

			writeLog("<br><u><b>Analysing Signature</b></u>");

			// Get signed attributes and include content
			byte[] signedAttibsBytes = signer.GetEncodedSignedAttributes();
			CmsProcessable includedContent = m_signedDataParser.SignedContent;

			// Signature may be OK
			bool sigOK = true;

			// Some detail
			if (signedAttibsBytes != null)
				writeLog("<li>Signed Attributes: Included");
			else
				writeLog("<li>Signed Attributes: Not Included");

			if (includedContent != null)
				writeLog("<li>Signature Contains Content: Yes");
			else
				writeLog("<li>Signature Contains Content: No");

			if (content != null)
			{
				writeLog("<li>Original Content: " + (isDigest ? "Provided (as a hash of the original data)" : "Provided"));
			}
			else
			{
				writeLog("<li>Original Content: Not Provided.");
				if (includedContent != null)
					writeLog("Validating against the content provided within the signature");
				else
				{
					writeLog(cross_image + " As no content has been provided and no content exists within the signature this signature cannot be verified successfully");
					// Marks the failure but carries on, so the remaining checks still write their
					// log lines.
					sigOK = false;
				}
			}

			writeLog("<br><u><b>Validating Signature</b></u>");

			// With signed attributes present, the signature covers the encoded attributes rather
			// than the content. The content is checked separately below.
			if (signedAttibsBytes != null)
			{
				writeLog("<b>Validating against signed attributes...</b>");
				// Passes false so the attribute bytes are hashed before the RSA comparison.
				if (!validateAgainstProvidedContent(signer, verifier, signedAttibsBytes, false))
					sigOK = false;
				if (!checkSignatureTime(m_signerCert, signer))
					sigOK = false;

				if (includedContent != null)
				{
					// Validate against content contained within the signature
					writeLog("<b>Validating against included content...</b>");
					// Writes the included content into memory to get its bytes.
					MemoryStream outStreamInc = new MemoryStream();
					includedContent.Write(outStreamInc);
					byte[] includedContentBytes = outStreamInc.ToArray();
					if (!checkSignedAttribHash(signer, includedContentBytes, false))
						sigOK = false;

					if (content != null)
					{
						// Validate provided content against content in signed attributes
						writeLog("<b>Validating against provided content...</b>");
						if (!checkSignedAttribHash(signer, content, isDigest))
							sigOK = false;
					}
				}
				else
				{
					if (content == null)
					{
						writeLog("No content in signature and no content provided");
						sigOK = false;
					}
					else
					{
						// Validate provided content against content in signed attributes
						writeLog("<b>Validating against provided content...</b>");
						if (!checkSignedAttribHash(signer, content, isDigest))
							sigOK = false;
					}
				}
			}
			else
			{
				// Without signed attributes, the signature covers the content directly.
				if (includedContent != null)
				{
					// Validate against content contained within the signature
					writeLog("<b>Validating against included content...</b>");
					MemoryStream outStreamInc = new MemoryStream();
					includedContent.Write(outStreamInc);
					byte[] includedContentBytes = outStreamInc.ToArray();
					if (!validateAgainstProvidedContent(signer, verifier, includedContentBytes, false))
						sigOK = false;

					if (content != null)
					{
						// Validate provided content against included content
						writeLog("<b>Validating against provided content...</b>");
						// Provided content is compared by digest with the included content, not
						// verified against the signature.
						if (!checkIncludedAgainstProvidedHash(signer, includedContentBytes, content, isDigest))
							sigOK = false;
					}
				}
				else
				{
					if (content == null)
					{
						writeLog("No content in signature and no content provided");
						sigOK = false;
					}
					else
					{
						// Validate against provided content
						writeLog("<b>Validating against provided content...</b>");
						// isDigest is passed through, so a supplied hash is wrapped without
						// rehashing.
						if (!validateAgainstProvidedContent(signer, verifier, content, isDigest))
							sigOK = false;
					}
				}
			}
			return sigOK;
		}

		/// <summary>
		/// Verifies a signature provided in PKCS#7 format, where the content originally signed is NOT included in the signature.
		/// Will verify against signed attributes if present, against included content (if present in the signature) or will use the provided content. The content contained within the PKCS#7 signature will override the provided content for the purposes of verification (so if wrong content is provided, the signature will still validate).
		/// To prevent this, "contents" or an empty array or null should be passed in along with the appropriate signature and the validation will be only against included content and the validity of the content will
		/// be verified by comparing digests.
		/// </summary>
		/// <param name="signature">The signature in PKCS#7 format.</param>
		/// <param name="content">The original content (or a digest of it).</param>
		/// <param name="isDigest">Whether the content provided is a digest or the actual content.</param>
		/// <returns>A result containing a descrioption of whether validation was successful and a log of the verification actions</returns>
		public SigVerifyResult verifySignature(byte[] signature, byte[] content, bool isDigest)
		{
			//How did it go
			m_result.init();
			// Stays true only if every signer passes.
			bool sigOK = true;

			// start the log
			writeLog("<font size='3' face='verdana' color='navy'>");
			writeLog("<u><b>Starting Signature Validation Process</b></u>");

			// Setup parser and check signature in there
			if (!setupParser(signature))
				return m_result;

			// Loop through signers - normally just 1
			foreach (SignerInformation signer in m_signers.GetSigners())
			{
				// The loop does not stop at the first failure, so every signer is checked and
				// logged.
				if (!verifyIndividualSignature(signer, content, isDigest))
					sigOK = false;
			}

			// write out result
			writeLog("<br><u><b>Validation Result</b></u>");
			if (sigOK)
			{
				writeLog(tick_image + " Signature validated ok.");
				m_result.SignatureValid = true;
				// Set after writeLog, because writeLog would otherwise leave the HTML line as the
				// message.
				m_result.Message = "Signature is valid.";
			}
			else
			{
				writeLog(cross_image + " Signature failed to validate.");
				m_result.Message = "Signature is NOT valid!";
			}

			// The same m_result object serves every call on this instance.
			return m_result;
		}
	}
}
