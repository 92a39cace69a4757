/*
 * Provides the test fixtures: new RSA key pairs, X.509 certificates, CRLs, and an HTTP server on
 * the loopback address. Cert can sign a certificate with its own key or with an issuer's key, and
 * can add AIA and CRL distribution point addresses that the path builder tests point at the
 * server. Crl marks given serial numbers as revoked. Serve answers GET requests from a dictionary
 * that tests may keep filling after the server has started, and the caller must close the returned
 * listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

// The tests share Mono's certificate stores, key containers and registry: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Keys, certificates and CRLs made with BouncyCastle, and a small HTTP server on 127.0.0.1.</summary>
    public static class TestCerts
    {
        /// <summary>
        /// Masking with 0xffffff keeps the start value between 0 and 16777215, so serial numbers
        /// stay positive. Starting from the tick count lets different runs begin at different
        /// serials.
        /// </summary>
        private static int s_serial = Environment.TickCount & 0xffffff;

        public static AsymmetricCipherKeyPair NewKey()
        {
            RsaKeyPairGenerator kpg = new RsaKeyPairGenerator();
            kpg.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return kpg.GenerateKeyPair();
        }

        /// <summary>A certificate for CN=cn, self-signed when issuer is null, valid for days from now (expired when negative).
        /// Its AIA lists an OCSP address before the CA Issuers address aia, the usual order.</summary>
        public static X509Certificate Cert(string cn, AsymmetricCipherKeyPair key, X509Certificate issuer = null,
            AsymmetricCipherKeyPair issuerKey = null, int days = 30, string aia = null, string crl = null)
        {
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=" + cn);
            // Interlocked.Increment gives every certificate in a run its own serial number. CRL
            // entries rely on this to tell certificates apart when they share an issuer and key.
            gen.SetSerialNumber(BigInteger.ValueOf(Interlocked.Increment(ref s_serial)));
            gen.SetSubjectDN(name);
            gen.SetIssuerDN(issuer == null ? name : issuer.SubjectDN);
            // NotBefore is one day before the earlier of now and NotAfter. For days = 30 it is now
            // - 1 day. For days = -5 it is now - 6 days, which keeps it before NotAfter at now - 5
            // days.
            gen.SetNotBefore(DateTime.UtcNow.AddDays(Math.Min(days, 0) - 1));
            gen.SetNotAfter(DateTime.UtcNow.AddDays(days));
            gen.SetPublicKey(key.Public);
            // Every certificate, end certificates included, is marked as a CA in a critical
            // extension.
            gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
            // The OCSP address is aia + ".ocsp". No test serves that path, so a client that tries
            // it first gets 404.
            if (aia != null)
                gen.AddExtension(X509Extensions.AuthorityInfoAccess, false, new AuthorityInformationAccess(new AccessDescription[] {
                    new AccessDescription(AccessDescription.IdADOcsp, new GeneralName(GeneralName.UniformResourceIdentifier, aia + ".ocsp")),
                    new AccessDescription(AccessDescription.IdADCAIssuers, new GeneralName(GeneralName.UniformResourceIdentifier, aia)) }));
            if (crl != null)
                gen.AddExtension(X509Extensions.CrlDistributionPoints, false, new CrlDistPoint(new DistributionPoint[] {
                    new DistributionPoint(new DistributionPointName(new GeneralNames(
                        new GeneralName(GeneralName.UniformResourceIdentifier, crl))), null, null) }));
            // Without issuerKey the certificate is signed with its own key, which makes it
            // self-signed.
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", (issuerKey ?? key).Private));
        }

        public static X509Crl Crl(X509Certificate issuer, AsymmetricCipherKeyPair issuerKey, DateTime thisUpdate, params BigInteger[] revoked)
        {
            X509V2CrlGenerator gen = new X509V2CrlGenerator();
            gen.SetIssuerDN(issuer.SubjectDN);
            gen.SetThisUpdate(thisUpdate);
            // The next update is fixed at 7 days after thisUpdate. Each listed serial is revoked
            // at thisUpdate for key compromise.
            gen.SetNextUpdate(thisUpdate.AddDays(7));
            foreach (BigInteger serial in revoked)
                gen.AddCrlEntry(serial, thisUpdate, CrlReason.KeyCompromise);
            return gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey.Private));
        }

        /// <summary>Serves each path's bytes on 127.0.0.1 and answers the server's base address.</summary>
        public static string Serve(Dictionary<string, byte[]> files, out HttpListener listener)
        {
            // Binding to port 0 makes the system pick a free port. The probe is stopped so that
            // the HttpListener can use the same port in its prefix.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            HttpListener http = new HttpListener();
            http.Prefixes.Add(prefix);
            http.Start();
            // The thread is a background thread, so it cannot keep the test process alive. After
            // Close, GetContext throws; the catch swallows that, and the loop then sees
            // IsListening is false and ends.
            new Thread(() =>
            {
                while (http.IsListening)
                {
                    try
                    {
                        HttpListenerContext ctx = http.GetContext();
                        byte[] body;
                        // Looks up the request's absolute path, such as "/int.cer". When nothing
                        // matches, body stays null, so a 404 is sent with an empty body.
                        ctx.Response.StatusCode = files.TryGetValue(ctx.Request.Url.AbsolutePath, out body) ? 200 : 404;
                        if (body != null)
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            // The caller owns the listener and must close it, as the tests do in finally blocks.
            listener = http;
            return prefix;
        }
    }
}
