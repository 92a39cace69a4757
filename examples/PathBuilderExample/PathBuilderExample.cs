/*
 * Builds the certification path of the certificate file named first on the command line. Each
 * later file is parsed and added as a trusted root when CertUtils.IsRootCert says so, or otherwise
 * as a CA certificate. The program prints each certificate's checks and the path errors, then
 * opens the path window. It returns 1 only when arguments are missing, and 0 even when the path
 * fails.
 */
using System;
using System.IO;
using Org.BouncyCastle.X509;
using VisualPathBuilderLib;
using VisualPathBuilderLib.Results;
using VisualPathBuilderLib.Utils;

/// <summary>
/// Builds and shows the certification path of a certificate file from the CA and root
/// certificate files given.
/// </summary>
class PathBuilderExample
{
    /// <summary>
    /// Required because path.Display opens a Windows Forms window.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.WriteLine("Usage: PathBuilderExample <certificate file> [CA or root certificate files...]");
            return 1;
        }
        PathBuilder builder = new PathBuilder();
        X509CertificateParser parser = new X509CertificateParser();
        // The loop starts at 1 because args[0] is the end certificate, which GetPath reads by file
        // name.
        for (int i = 1; i < args.Length; i++)
        {
            X509Certificate cert = parser.ReadCertificate(File.ReadAllBytes(args[i]));
            if (CertUtils.IsRootCert(cert))
                builder.AddTrustedRootCertificate(cert);
            else
                builder.AddCACertificate(cert);
        }

        CertPath path = builder.GetPath(args[0]);
        foreach (VPCertificate vc in path.GetOrderedCerts())
            Console.WriteLine(CertUtils.GetCommonName(vc.BCCertificate) + ": time " + (vc.IsTimeValid ? "valid" : "not valid")
                + ", signature " + vc.IsSignatureValid + ", revocation " + vc.IsRevoked + ", found in " + vc.DiscoveredFrom);
        foreach (PathBuildError error in path.Result.Errors)
            Console.WriteLine("Error: " + error.ErrorMsg);
        Console.WriteLine(path.Result.Result == PathBuildResult.OK ? "Path OK" : "Path failed");
        // This runs whether or not the path built, and the exit code stays 0 either way.
        path.Display();
        return 0;
    }
}
