using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using ElmeRo;

/// <summary>
/// Enrols a certificate for a subject with the local stand-in CA, signs a file with it and
/// verifies the signature.
/// </summary>
class ElmeRoExample
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: ElmeRoExample <subject, e.g. \"CN=Example Signer\"> <file>");
            return 1;
        }
        CSRGenerator csr = new CSRGenerator();
        CSPInfo csp = (CSPInfo)csr.getCSPs()[0];
        string request = csr.generateCSR(args[0], 2048, csp.Name, CSRGenerator.PK_SPEC_SIGNATURE,
            CSRGenerator.CONTEXT_USER, true, CSRGenerator.KU_DIGITAL_SIGNATURE | CSRGenerator.KU_NON_REPUDIATION,
            null, null, "RSA", "SHA256");
        string issued = csr.acceptResponse(csr.submitToCA(request, ""), CSRGenerator.CONTEXT_USER);

        // The store's Subject may list the parts in another order than args[0]: look it up as issued.
        SignatureGen gen = new SignatureGen();
        X509Certificate2 cert = gen.getSigningCert(new X509Certificate2(Convert.FromBase64String(issued)).Subject, false);
        Console.WriteLine("Signing with " + cert.Subject + " (" + cert.Thumbprint + ")");
        byte[] data = File.ReadAllBytes(args[1]);
        string signature = gen.generatePKCS7Signature(data, false, false, true, cert, null, SignatureGen.SIG_ALG_RSA_SHA256);

        SigVerifyResult result = new SignatureVerifier().verifySignature(gen.getSigAsBinary(signature), data, false);
        Console.WriteLine(result.getLogAsText());
        Console.WriteLine(result.Message);
        return result.SignatureValid ? 0 : 1;
    }
}
