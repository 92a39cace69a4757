/*
 * Reads the certificates kept in a Windows registry certificate store and returns them as
 * BouncyCastle certificates. The store's Certificates key is opened under the chosen hive and its
 * subkey names are listed. Each subkey is then reopened to read its Blob value, which goes through
 * CAPICOM as Base64 before BouncyCastle parses it.
 */
using System;
using CAPICOM;
using Microsoft.Win32;
using Org.BouncyCastle.X509;
using System.Collections;

namespace VisualPathBuilderLib.Utils
{
	public class RegistryUtils
    {
        /// <summary>
        /// Store names are appended to this path, so it ends in a backslash, and the Certificates
        /// subkey follows the store name.
        /// </summary>
        const string REGISTRY_ENTRY = @"SOFTWARE\Microsoft\SystemCertificates\";

        /// <summary>
        /// Selector values for registyRoot; any other value makes getCertificatesFromStore return
        /// null.
        /// </summary>
        public const int CURRENT_USER = 1;
        public const int LOCAL_MACHINE = 2;

        /// <summary>
        /// Returns null for an unknown root or a missing store key, and an empty array when the
        /// store has no subkeys.
        /// </summary>
        public Org.BouncyCastle.X509.X509Certificate[] getCertificatesFromStore(string storeName, int registyRoot)
        {
            ArrayList certificateList = new ArrayList();
            RegistryKey registryKey = null;
            
            //Open the registry:
            if(registyRoot == RegistryUtils.LOCAL_MACHINE)
                registryKey = Registry.LocalMachine.OpenSubKey(REGISTRY_ENTRY + storeName + @"\Certificates");
            else if(registyRoot == RegistryUtils.CURRENT_USER)
                registryKey = Registry.CurrentUser.OpenSubKey(REGISTRY_ENTRY + storeName + @"\Certificates");
            else
                return null; // cancel

            //make sure we have a key:
            if(registryKey == null)
                return null;

            //get all entries in SubKeyNames array:
            string[] certSha1s = registryKey.GetSubKeyNames();
            // The list key is closed first because registryKey is reused for each subkey in the
            // loop.
            registryKey.Close();
            foreach(string sha1 in certSha1s)
            {
                //open the key:
                if(registyRoot == RegistryUtils.LOCAL_MACHINE)
                    registryKey = Registry.LocalMachine.OpenSubKey(REGISTRY_ENTRY + storeName + @"\Certificates\"+sha1);
                else if(registyRoot == RegistryUtils.CURRENT_USER)
                    registryKey = Registry.CurrentUser.OpenSubKey(REGISTRY_ENTRY + storeName + @"\Certificates\"+sha1);

                //if we couldn't open the key we assume there is none:
                if(registryKey != null)
                {
                    //convert blob from reg. into bytes[]:

                    byte[] blob = registryKey.GetValue("Blob") as byte[];

                    // import to store
                    CertificateClass cert = new CertificateClass();
                    // CAPICOM takes the blob as a Base64 string, and its Base64 export is decoded
                    // back to bytes for the parser.
                    cert.Import(Convert.ToBase64String(blob));
                    string cer = cert.Export(CAPICOM_ENCODING_TYPE.CAPICOM_ENCODE_BASE64);
                    byte[] certbuffer = Convert.FromBase64String(cer);

                    X509CertificateParser parser = new X509CertificateParser();
                    Org.BouncyCastle.X509.X509Certificate certTmp = parser.ReadCertificate(certbuffer);

                    // add to array
                    certificateList.Add(certTmp);
                    registryKey.Close();
                }
            }
            // ToArray with the element type builds a typed array, so the cast to the certificate
            // array type holds.
            return (Org.BouncyCastle.X509.X509Certificate[])certificateList.ToArray(typeof(Org.BouncyCastle.X509.X509Certificate));
        }
	}
}
