/*
 * Tests the certificate path builder on a three-level chain of root, intermediate and end
 * certificate made by TestCerts. A PathBuilder trusts the root and may also hold the intermediate,
 * and GetPath returns a CertPath whose ordered certificates run from the end certificate up to the
 * root, along with a result and a list of errors. Further tests fetch a missing issuer or a CRL
 * from a local HTTP server, save and reload the certificate store, read certificates from a
 * registry blob, fill the display list, and check the helpers in FileUtils and CertUtils.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;
using VisualPathBuilderLib;
using VisualPathBuilderLib.Display;
using VisualPathBuilderLib.Results;
using VisualPathBuilderLib.Utils;
using Xunit;

namespace Tests
{
    public class PathBuilderTests
    {
        /// <summary>
        /// Static fields are set up in declaration order, so all three keys exist before the
        /// certificates below are signed with them.
        /// </summary>
        private static AsymmetricCipherKeyPair s_rootKey = TestCerts.NewKey(), s_intKey = TestCerts.NewKey(), s_endKey = TestCerts.NewKey();
        private static X509Certificate s_root = TestCerts.Cert("Test Root", s_rootKey);
        /// <summary>
        /// Signed with the root's key, and signs the end certificate in turn.
        /// </summary>
        private static X509Certificate s_int = TestCerts.Cert("Test Intermediate", s_intKey, s_root, s_rootKey);
        private static X509Certificate s_end = TestCerts.Cert("Test End", s_endKey, s_int, s_intKey);

        /// <summary>
        /// The root is always trusted. The intermediate is optional, so a test can make the issuer
        /// lookup fail or force it to go over the network. The intermediate is passed through
        /// ConvertToMicrosoftCert, which is the form AddCACertificate takes here.
        /// </summary>
        private static PathBuilder builder(bool withIntermediate)
        {
            PathBuilder pb = new PathBuilder();
            pb.AddTrustedRootCertificate(s_root);
            if (withIntermediate)
                pb.AddCACertificate(CertUtils.ConvertToMicrosoftCert(s_int));
            return pb;
        }

        private static string[] names(CertPath path)
        {
            // Common names in path order, with the end certificate first.
            return Array.ConvertAll(path.GetOrderedCerts(), c => CertUtils.GetCommonName(c.BCCertificate));
        }

        /// <summary>
        /// Joins error messages with "|", so a single error reads as its bare message and an
        /// error-free path gives an empty string.
        /// </summary>
        private static string errors(CertPath path)
        {
            string all = "";
            foreach (PathBuildError e in path.Result.Errors)
                all += (all.Length > 0 ? "|" : "") + e.ErrorMsg;
            return all;
        }

        [Fact]
        public void PathRunsFromTheEndCertificateToTheTrustedRoot()
        {
            PathBuilder pb = builder(true);
            // GetPath has overloads: here it takes a converted certificate, elsewhere a
            // BouncyCastle certificate or a file name.
            CertPath path = pb.GetPath(CertUtils.ConvertToMicrosoftCert(s_end));
            Assert.Equal(new[] { "Test End", "Test Intermediate", "Test Root" }, names(path));
            Assert.Equal(PathBuildResult.OK, path.Result.Result);
            Assert.True(path.IsRootTrusted);
            Assert.Equal(CertUtils.SIGNATURE_VALID, path.GetOrderedCerts()[0].IsSignatureValid);
            // CheckRevocation is never set on this builder, so revocation is expected to be
            // reported as not checked.
            Assert.Equal(CertUtils.REVOCATION_NOT_CHECKED, path.GetOrderedCerts()[0].IsRevoked);
            // IsCertTrusted is expected to return the trusted root the chain reaches, and
            // GetIssuer the direct issuer.
            Assert.True(CertUtils.AreEqual(s_root, pb.IsCertTrusted(s_end)));
            Assert.True(CertUtils.AreEqual(s_int, pb.GetIssuer(s_end)));
        }

        [Fact]
        public void MissingIssuerAndExpiredCertificateAreReported()
        {
            // Without the intermediate, and with no AIA address in s_end, the issuer cannot be
            // found; the build fails with exactly that one error, and IsCertTrusted gives null.
            CertPath path = builder(false).GetPath(s_end);
            Assert.Equal(PathBuildResult.FAIL, path.Result.Result);
            Assert.Equal("The issuer of this certificate could not be found", errors(path));
            Assert.Null(builder(false).IsCertTrusted(s_end));

            // With days = -5, TestCerts.Cert sets NotBefore to 6 days ago and NotAfter to 5 days
            // ago, so the only error expected is the validity one.
            X509Certificate expired = TestCerts.Cert("Expired", TestCerts.NewKey(), s_int, s_intKey, -5);
            Assert.Equal("The certificate has expired or is not yet valid.", errors(builder(true).GetPath(expired)));
        }

        [Fact]
        public void PathFromAFile()
        {
            // GetTempFileName creates an empty file, which is then filled with the DER bytes of
            // the end certificate.
            string file = Path.GetTempFileName();
            File.WriteAllBytes(file, s_end.GetEncoded());
            Assert.Equal(PathBuildResult.OK, builder(true).GetPath(file).Result.Result);

            File.WriteAllText(file, "not a certificate");
            CertPath bad = builder(true).GetPath(file);
            Assert.Equal(PathBuildResult.FAIL, bad.Result.Result);
            // For content that cannot be parsed as a certificate, the error is expected to name
            // the file.
            Assert.Contains(file, errors(bad));
        }

        [Fact]
        public void IssuerIsFetchedFromTheAiaAddress()
        {
            HttpListener http;
            string prefix = TestCerts.Serve(new Dictionary<string, byte[]> { { "/int.cer", s_int.GetEncoded() } }, out http);
            try
            {
                // The builder lacks the intermediate, so it must download it. TestCerts.Cert lists
                // prefix + "int.cer.ocsp" first, which the server answers with 404, and the CA
                // Issuers entry prefix + "int.cer" second. Index 1 of the path is the
                // intermediate, and it is expected to record where it came from.
                X509Certificate end = TestCerts.Cert("AIA End", TestCerts.NewKey(), s_int, s_intKey, 30, prefix + "int.cer");
                CertPath path = builder(false).GetPath(end);
                Assert.Equal(PathBuildResult.OK, path.Result.Result);
                Assert.Equal("AIA (http) Extension", path.GetOrderedCerts()[1].DiscoveredFrom);
            }
            finally
            {
                http.Close();
            }
        }

        [Fact]
        public void RevocationIsCheckedAgainstTheServedCrl()
        {
            AsymmetricCipherKeyPair key = TestCerts.NewKey();
            // The dictionary starts empty and is filled after the certificates exist, because each
            // CRL needs a serial number. The server looks entries up on each request, so these
            // later entries are still served.
            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            HttpListener http;
            string prefix = TestCerts.Serve(files, out http);
            try
            {
                // All three end certificates share one key and issuer. They differ only in serial
                // number and CRL address.
                X509Certificate revoked = TestCerts.Cert("Revoked End", key, s_int, s_intKey, 30, null, prefix + "revoked.crl");
                X509Certificate good = TestCerts.Cert("Good End", key, s_int, s_intKey, 30, null, prefix + "good.crl");
                X509Certificate unreachable = TestCerts.Cert("Unknown End", key, s_int, s_intKey, 30, null, prefix + "missing.crl");
                files["/revoked.crl"] = TestCerts.Crl(s_int, s_intKey, DateTime.UtcNow.AddHours(-1), revoked.SerialNumber).GetEncoded();
                // good.crl lists the serial of a different certificate, so the good certificate is
                // absent from its own CRL. missing.crl is never added and is answered with 404.
                files["/good.crl"] = TestCerts.Crl(s_int, s_intKey, DateTime.UtcNow.AddHours(-1), unreachable.SerialNumber).GetEncoded();

                PathBuilder pb = builder(true);
                // Turned on here so that building the path fetches CRLs; the earlier test shows it
                // is off by default.
                pb.CheckRevocation = true;
                CertPath path = pb.GetPath(revoked);
                // The intermediate is present and valid, so revocation is the only error.
                Assert.Equal("The certificate has been revoked.", errors(path));
                Assert.Equal(CertUtils.REVOCATION_STATUS_REVOKED, path.GetOrderedCerts()[0].IsRevoked);
                Assert.Equal(PathBuildResult.OK, pb.GetPath(good).Result.Result);
                Assert.Equal(CertUtils.REVOCATION_STATUS_OK, CertUtils.IsRevoked(good));
                Assert.Equal(CertUtils.REVOCATION_STATUS_UNKNOWN, CertUtils.IsRevoked(unreachable));
                // The root has no CRL distribution point, so its status cannot be found and is
                // reported as unknown, not OK.
                Assert.Equal(CertUtils.REVOCATION_STATUS_UNKNOWN, CertUtils.IsRevoked(s_root));
            }
            finally
            {
                http.Close();
            }
        }

        [Fact]
        public void SavedStoreBuildsTheSamePathWhenLoaded()
        {
            string file = Path.GetTempFileName();
            // SaveCertificateStore and LoadCertificateStore return null on success and an error
            // message otherwise.
            Assert.Null(builder(true).SaveCertificateStore(file, false));
            PathBuilder loaded = new PathBuilder();
            Assert.Null(loaded.LoadCertificateStore(file));
            // A fresh builder built only from the saved file must find the same intermediate and
            // trust the same root.
            CertPath path = loaded.GetPath(s_end);
            Assert.Equal(new[] { "Test End", "Test Intermediate", "Test Root" }, names(path));
            Assert.True(path.IsRootTrusted);

            Assert.StartsWith("There was an error loading", loaded.LoadCertificateStore(file + ".missing"));
        }

        [Fact]
        public void RegistryStoreIsReadFromSerializedBlobs()
        {
            // A store name unique to this run, under the current user's SystemCertificates key.
            // The finally block deletes the whole key tree again.
            string store = "VPBTest" + Guid.NewGuid().ToString("N");
            string keyName = @"SOFTWARE\Microsoft\SystemCertificates\" + store;
            byte[] der = s_int.GetEncoded();
            MemoryStream blob = new MemoryStream();
            BinaryWriter w = new BinaryWriter(blob);
            // The blob is a run of records, each three little-endian int32 values followed by
            // data. The third value is the byte count of that data. The first record carries 4
            // bytes, and the second carries the intermediate's DER encoding.
            w.Write(3); w.Write(1); w.Write(4); w.Write(0x01020304);
            w.Write(32); w.Write(1); w.Write(der.Length); w.Write(der);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName + @"\Certificates\ABCDEF"))
                key.SetValue("Blob", blob.ToArray(), RegistryValueKind.Binary);
            try
            {
                RegistryUtils reg = new RegistryUtils();
                // Exactly one certificate is expected from the blob, and it must equal the
                // intermediate.
                X509Certificate cert = Assert.Single(reg.getCertificatesFromStore(store, RegistryUtils.CURRENT_USER));
                Assert.True(CertUtils.AreEqual(s_int, cert));
                // Location 7 and a store key that does not exist are both expected to give null
                // rather than an empty list.
                Assert.Null(reg.getCertificatesFromStore(store, 7));
                Assert.Null(reg.getCertificatesFromStore(store + "Missing", RegistryUtils.CURRENT_USER));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(keyName);
            }
        }

        [Fact]
        public void WindowListsThePathFromAnUndiscoveredRootDown()
        {
            CertPath path = builder(false).GetPath(s_end);
            DisplayForm form = new DisplayForm();
            // addDummyRoot is private, so reflection reads the path's list with a placeholder root
            // above the end certificate, as happens when no issuer was found.
            form.AddCertificates((System.Collections.ArrayList)typeof(CertPath).GetMethod("addDummyRoot",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(path, null));
            Assert.Equal(2, form.m_list.Items.Count);
            Assert.Equal("Undiscovered", form.m_list.Items[0].Text);
            Assert.Equal("Test End", form.m_list.Items[1].Text);
            // Sub-item 3 holds the signature state, which cannot be verified without the issuer.
            Assert.Equal(CertUtils.SIGNATURE_UNABLE_TO_VERIFY, form.m_list.Items[1].SubItems[3].Text);
            // No assertion follows; the test only needs ShowCert to return without throwing.
            DisplayCert.ShowCert(s_end);
        }

        [Fact]
        public void FileUtilsReplaceALongerFileAndKeepPlainText()
        {
            FileUtils utils = new FileUtils();
            string file = Path.GetTempFileName();
            File.WriteAllText(file, new string('x', 100));
            // The file held 100 bytes before and is expected to hold exactly 2 afterwards, so the
            // old tail must not survive.
            Assert.True(utils.saveDataAsBinary(new byte[] { 1, 2 }, file));
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(file));
            File.WriteAllText(file, new string('x', 100));
            Assert.True(utils.saveDataAsBase64(new byte[] { 1, 2 }, file));
            // The bytes 1 and 2 encode to "AQI=".
            Assert.Equal("AQI=", File.ReadAllText(file));

            byte[] text = System.Text.Encoding.ASCII.GetBytes("Hello world");
            Assert.Equal(text, utils.cleanData(text));
        }

        [Fact]
        public void CertUtilsTellRootsAndCAs()
        {
            Assert.True(CertUtils.IsRootCert(s_root));
            Assert.False(CertUtils.IsRootCert(s_int));
            Assert.True(CertUtils.IsCACert(s_int));
            Assert.False(CertUtils.IsCACert(null));
            Assert.Equal("", CertUtils.GetCommonName(null));
            Assert.True(CertUtils.IsTimeValid(s_end));
            // Two separate conversions of one certificate are expected to compare equal, which
            // means AreEqual compares content.
            Assert.True(CertUtils.AreEqual(CertUtils.ConvertToMicrosoftCert(s_end), CertUtils.ConvertToMicrosoftCert(s_end)));
            Assert.False(CertUtils.AreEqual(s_end, s_int));
        }
    }
}
