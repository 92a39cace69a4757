// Stand-in for CAPICOM, the Windows COM certificate library, with the members RegistryUtils uses:
// Import reads a DER certificate or the serialized certificate that a registry Blob value holds,
// Export gives the certificate back as base64 DER.
using System;
using Org.BouncyCastle.X509;

namespace CAPICOM
{
    public enum CAPICOM_ENCODING_TYPE
    {
        CAPICOM_ENCODE_BASE64 = 0
    }

    public class CertificateClass
    {
        // Property id of the encoded certificate in a serialized certificate store element.
        private const int CERT_CERT_PROP_ID = 32;
        private byte[] m_der;

        public void Import(string EncodedCertificate)
        {
            byte[] data = Convert.FromBase64String(EncodedCertificate);
            byte[] der = isCertificate(data) ? data : findSerializedCert(data);
            if (der == null || !isCertificate(der))
                throw new ArgumentException("The data holds no certificate");
            m_der = der;
        }

        public string Export(CAPICOM_ENCODING_TYPE EncodingType)
        {
            return Convert.ToBase64String(m_der);
        }

        private static bool isCertificate(byte[] data)
        {
            try
            {
                return new X509CertificateParser().ReadCertificate(data) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Walks the properties (id, reserved, length, data; little-endian) and answers the data
        // of property 32, or null when the bytes are not such a run or hold no certificate.
        private static byte[] findSerializedCert(byte[] data)
        {
            int pos = 0;
            while (pos + 12 <= data.Length)
            {
                int id = BitConverter.ToInt32(data, pos);
                int len = BitConverter.ToInt32(data, pos + 8);
                if (len < 0 || pos + 12 + len > data.Length)
                    return null;
                if (id == CERT_CERT_PROP_ID)
                {
                    byte[] der = new byte[len];
                    Array.Copy(data, pos + 12, der, 0, len);
                    return der;
                }
                pos += 12 + len;
            }
            return null;
        }
    }
}
