/*
 * Creates and checks signed licence files. LicenseObject holds the licence fields. Its signature
 * is the SHA-1 digest of those fields joined as ASCII text, XORed with a 20-byte mask and
 * Base64-encoded. KLicense wraps a single LicenseObject. generate fills in the fields, signs them
 * and writes the object as XML. verify reads a file back into that same object, then checks the
 * signature, the key and, for evaluation licences, the start date. It also records the days left
 * for getEvalTimeLeft.
 */
using System;
using System.IO;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace LicenseTool
{
	[Serializable]
	public class LicenseObject
	{
        [XmlIgnore]
        private string vendor = "Teltalin Ltd";

        [XmlIgnore]
        private string product = "Signature Toolkit";

        [XmlIgnore]
        private string version = "1.0";

        [XmlIgnore]
        private string key = "f69a-b03e-cf5a-97b2";

        [XmlIgnore]
        private string type = "Evaluation 30 Day";

        /// <summary>
        /// Defaults to the time the object is built; load overwrites it through the ValidFrom
        /// setter when the XML has a value.
        /// </summary>
        [XmlIgnore]
        private long validFrom = DateTime.Now.Ticks;

        [XmlIgnore]
        private string signature = "";

        [XmlIgnore]
        public const string LICENSE_TYPE_NONE = "Unlicensed";

        [XmlIgnore]
        public const string LICENSE_TYPE_30_DAY_EVAL = "Evaluation 30 Day";

        [XmlIgnore]
        public const string LICENSE_TYPE_INDIVIDUAL = "Individual";

        [XmlIgnore]
        public const string LICENSE_TYPE_SITE_10 = "Site - 10 Users";

        [XmlIgnore]
        public const string LICENSE_TYPE_SITE_50 = "Site - 50 Users";

        [XmlIgnore]
        public const string LICENSE_TYPE_SITE_UNLIMITED = "Site - Unlimited";

        // Placeholder value; 20 bytes are required
        [XmlIgnore]
        private byte[] internalXorValue =  { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                  0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                                  0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// Held as DateTime ticks, so the XML carries a plain long; verify rebuilds a DateTime from
        /// it.
        /// </summary>
        public long ValidFrom
        {
            get
            {
                return validFrom;
            }
            set
            {
                validFrom = value;
            }
        }

        public string Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        public string Vendor
        {
            get
            {
                return vendor;
            }
            set
            {
                vendor = value;
            }
        }

        public string Product
        {
            get
            {
                return product;
            }
            set
            {
                product = value;
            }
        }

        public string Version
        {
            get
            {
                return version;
            }
            set
            {
                version = value;
            }
        }

        public string Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }

        /// <summary>
        /// Serialized beside the fields it covers; generateSignature fills it and verifySignature
        /// compares against it.
        /// </summary>
        public string Signature
        {
            get
            {
                return signature;
            }
            set
            {
                signature = value;
            }
        }

        private string hash()
        {
            // The order and text form of these fields define what is signed, with validFrom joined
            // as decimal ticks. Changing either makes every existing licence file fail
            // verification.
            string toHash = "" + vendor + product + version + key + type + validFrom;

            // Get Bytes
            byte[] bytesToHash = Encoding.ASCII.GetBytes(toHash);

            // Create SHA1
            SHA1 sha = new SHA1CryptoServiceProvider();

            // Hash data
            byte[] sig = sha.ComputeHash(bytesToHash);

            // SHA-1 yields 20 bytes, so the loop covers the whole digest and needs the mask to
            // have at least 20 bytes.
            byte[] xoredArray = new byte[20];
            // XOr data
            for (int i = 0; i < 20; i++)
            {
                xoredArray[i] = (byte)(sig[i] ^ internalXorValue[i]);
            }

            // convert to base64
            string b64sig = Convert.ToBase64String(xoredArray);
            // 20 bytes encode to 28 Base64 characters.
            return b64sig;
        }

        public bool verifySignature()
        {
            string targetSig = Signature;
            string calcSig = hash();

            // Compares upper-cased forms, so signatures that differ only in letter case count as
            // equal.
            if (targetSig.ToUpper().CompareTo(calcSig.ToUpper()) == 0)
            {
                return true;
            }
            return false;
        }

        public void generateSignature()
        {
            signature = hash();
        }
	}

	public class KLicense
	{
        /// <summary>
        /// Set only when verify reaches the evaluation check; otherwise it keeps 0 or its last
        /// value.
        /// </summary>
        int	m_evalTimeLeft;

		/// <summary>
		/// generate changes this object in place; a successful load replaces it.
		/// </summary>
		LicenseObject m_licenseObj = new LicenseObject();

        /// <summary>
        /// A null argument keeps the object's current value. Any exception while setting fields or
        /// signing returns false before anything is written.
        /// </summary>
        public bool generate(String filename, String vendor, String product, String version, String key, String licenseType, DateTime validFrom)
        {
            try
            {
                if (vendor != null)
                    m_licenseObj.Vendor = vendor;
                if (product != null)
                    m_licenseObj.Product = product;
                if (version != null)
                    m_licenseObj.Version = version;
                if (key != null)
                    m_licenseObj.Key = key;
                if (licenseType != null)
                    m_licenseObj.Type = licenseType;
                m_licenseObj.ValidFrom = validFrom.Ticks;
                // Must come after every setter, because the signature covers all of those fields.
                m_licenseObj.generateSignature();
            }
            catch (System.Exception e) { return false; }

            return save(filename);
        }

        /// <summary>
        /// Returns null when the licence is valid, otherwise the first failure message. Checks run
        /// in order: load, signature, key, then evaluation period.
        /// </summary>
        public String verify(String licenseFile, String licenseKey)
        {
            if (!load(licenseFile))
                return ("No license file found.");

            if (!m_licenseObj.verifySignature())
                return ("License file is corrupt.");

            if (licenseKey.ToUpper().CompareTo(m_licenseObj.Key.ToUpper()) != 0)
                return ("License key is invalid.");

            // Exact, case-sensitive match, so only this type string gets the time check.
            if (m_licenseObj.Type == LicenseObject.LICENSE_TYPE_30_DAY_EVAL)
            {
                // check validDate
                DateTime validStart = new DateTime(m_licenseObj.ValidFrom);
                TimeSpan timeSpan = DateTime.Now.Subtract(validStart);

                // For example, a start 10 days and 5 hours ago gives Days 10, leaving 20. At Days
                // 30 the result is 0 and the licence is still valid; at Days 31 it is -1 and
                // expired.
                m_evalTimeLeft = 30 - timeSpan.Days;

                if (timeSpan.Days > 30)
                    return ("Evaluation license has expired.");
            }
            return null;
        }

        public String getLicenseTypeStr()
        {
            return m_licenseObj.Type;
        }

        public int getEvalTimeLeft()
        {
            return m_evalTimeLeft;
        }

		#region Serlialization
		
		/// <summary>
		/// Writes the public read/write properties as XML, replacing any existing file. Any
		/// exception returns false.
		/// </summary>
		public bool save(string filename)
		{
			try
			{
				XmlSerializer xmlser = new XmlSerializer(typeof(LicenseObject));
				TextWriter txtw = new StreamWriter(filename);
				
				xmlser.Serialize(txtw,m_licenseObj);;
				txtw.Close();
			}
			catch (System.Exception e)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// On failure m_licenseObj keeps its previous value. Properties missing from the XML keep
		/// the new object's defaults.
		/// </summary>
		public bool load(string filename)
		{
			try
			{
				XmlSerializer xmlser = new XmlSerializer(typeof(LicenseObject));
				TextReader txtr = new StreamReader(filename);
				
				m_licenseObj = (LicenseObject)xmlser.Deserialize(txtr);
				txtr.Close();
			}
			catch (System.Exception e)
			{
				return false;
			}
		    return true;
        }

		#endregion
	}
}
