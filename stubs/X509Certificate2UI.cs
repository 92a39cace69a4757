// Stand-in for the Windows certificate dialog (System.Security.dll's X509Certificate2UI), which
// throws NotImplementedException under Mono: it shows the certificate's text in a message box.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static void DisplayCertificate(X509Certificate2 certificate)
        {
            MessageBox.Show(certificate.ToString(true), "Certificate");
        }
    }
}
