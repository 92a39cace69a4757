/*
 * Shows a Bouncy Castle certificate in the Windows certificate viewer dialog. It re-encodes the
 * certificate as a .NET certificate and passes that certificate's native context handle to
 * CryptUI.dll through P/Invoke. The struct mirrors the native view-info layout, so its field order
 * and types must match it. ShowCert fills in only the size, handle, title, flags and start page
 * and leaves every other field zero.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Org.BouncyCastle.X509;

namespace VisualPathBuilderLib.Display
{
    class DisplayCert
    {
        /// <summary>
        /// Set in dwFlags to hide the dialog's option for adding the shown certificate to a store.
        /// </summary>
        public const int CRYPTUI_DISABLE_ADDTOSTORE = 0x00000010;

        public struct CRYPTUI_VIEWCERTIFICATE_STRUCT
        {
            public Int32 dwSize;
            public IntPtr hwndParent;
            public Int32 dwFlags;
            [MarshalAs(UnmanagedType.LPWStr)] 
            public String szTitle;
            public IntPtr pCertContext;
            public IntPtr rgszPurposes;
            public Int32 cPurposes;
            public IntPtr pCryptProviderData;
            public Boolean fpCryptProviderDataTrustedUsage;
            public Int32 idxSigner;
            public Int32 idxCert;
            public Boolean fCounterSigner;
            public Int32 idxCounterSigner;
            public Int32 cStores;
            public IntPtr rghStores;
            public Int32 cPropSheetPages;
            public IntPtr rgPropSheetPages;
            public Int32 nStartPage;
        }

        [DllImport("CryptUI.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern Boolean CryptUIDlgViewCertificate(
            ref CRYPTUI_VIEWCERTIFICATE_STRUCT pCertViewInfo,
            ref Boolean pfPropertiesChanged);


        public static void ShowCert(Org.BouncyCastle.X509.X509Certificate bcCert)
        {
            // The DER encoding from Bouncy Castle is parsed again into an X509Certificate2, so
            // that a native certificate context exists whose handle the dialog can read.
            X509Certificate2 msCert = new X509Certificate2( bcCert.GetEncoded());
            CRYPTUI_VIEWCERTIFICATE_STRUCT CertViewInfo;

            CertViewInfo = new CRYPTUI_VIEWCERTIFICATE_STRUCT();
            // dwSize carries the marshaled size of the whole struct, as the native side expects.
            CertViewInfo.dwSize = Marshal.SizeOf(CertViewInfo);
            CertViewInfo.pCertContext = msCert.Handle;
            CertViewInfo.szTitle = "Certificate Info";
            CertViewInfo.dwFlags = CRYPTUI_DISABLE_ADDTOSTORE;
            CertViewInfo.nStartPage = 0;
            bool pfPropertiesChanged = false;
            if (!CryptUIDlgViewCertificate(ref CertViewInfo, ref pfPropertiesChanged))
            {
                int errorCode = Marshal.GetLastWin32Error();
            }
            // Releases the native context only after the modal dialog has returned, because the
            // handle is in use until then.
            msCert.Reset();
        }

    }
}
