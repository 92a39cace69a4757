/*
 * Checks that OCSP responses pasted as text are parsed and shown. pastedResponses builds the input
 * as an OCSP client prints it, with one line per base64 response, from two responses signed by a
 * fresh self-signed CA. ResponseFormatter.setResponseData parses that text and returns the
 * response count, and its getters read each response by index. MainForm is driven through its
 * input box and Show button, and its output text is checked for the per-serial status lines.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using OCSPResponseViewer;
using OCSPResponseViewer.Formatter;
using Xunit;

namespace Tests
{
    public class OCSPResponseViewerTests
    {
        /// <summary>
        /// A fixed UTC time, so the revocation time can be compared exactly and the formatted
        /// output matched literally.
        /// </summary>
        private static readonly DateTime REVOKED_AT = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);

        /// <summary>Two responses, one good for serial 11 and one revoked for serial 22, as an OCSP client prints them.</summary>
        private static string pastedResponses()
        {
            AsymmetricCipherKeyPair key = TestCerts.NewKey();
            X509Certificate ca = TestCerts.Cert("OCSP CA", key);
            string text = "Received OCSP Responses\r\n";
            // Index i picks the status for response i, so the first response is good and the
            // second is revoked.
            object[] statuses = { CertificateStatus.Good, new RevokedStatus(REVOKED_AT, 1) };
            for (int i = 0; i < 2; i++)
            {
                BasicOcspRespGenerator gen = new BasicOcspRespGenerator(key.Public);
                // The serial is 11 * (i + 1), which is 11 for the first response and 22 for the
                // second; the assertions look for both numbers.
                gen.AddResponse(new CertificateID(CertificateID.HashSha1, ca, BigInteger.ValueOf(11 * (i + 1))), (CertificateStatus)statuses[i]);
                // No certificate chain is attached, and the produced-at time is the current UTC
                // time, which getProducedAt is checked against.
                BasicOcspResp basic = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", key.Private), null, DateTime.UtcNow);
                OcspResp resp = new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, basic);
                // Each response is DER-encoded, then base64-encoded on its own line after a
                // "Response N: " label.
                text += "Response " + (i + 1) + ": " + Convert.ToBase64String(resp.GetEncoded()) + "\r\n";
            }
            return text;
        }

        [Fact]
        public void PastedResponsesAreDecoded()
        {
            ResponseFormatter formatter = new ResponseFormatter();
            Assert.Equal(2, formatter.setResponseData(pastedResponses()));
            Assert.Equal(1, formatter.getVersion(1));
            // getProducedAt is expected to give the long date string of the UTC production time,
            // so the time of day is not compared.
            Assert.Equal(DateTime.UtcNow.ToLongDateString(), formatter.getProducedAt(0));
            Assert.Equal(BigInteger.ValueOf(11), formatter.getSingleResp(0, 0).GetCertID().SerialNumber);
            Assert.Equal(CertificateStatus.Good, formatter.getSingleResp(0, 0).GetCertStatus());
            // Each response carries one single response, so asking for index 1 inside response 0
            // is expected to give null rather than throw.
            Assert.Null(formatter.getSingleResp(0, 1));
            RevokedStatus revoked = (RevokedStatus)formatter.getSingleResp(1, 0).GetCertStatus();
            // RevocationTime is converted to UTC before comparing, so it matches the constant
            // whatever kind the parser returns.
            Assert.Equal(REVOKED_AT, revoked.RevocationTime.ToUniversalTime());

            // Text after the label that is not base64 is expected to throw FormatException instead
            // of being skipped.
            Assert.Throws<FormatException>(() => new ResponseFormatter().setResponseData("Response 1: *not base64*"));
        }

        [Fact]
        public void WindowShowsEachResponseWhenItsButtonIsClicked()
        {
            MainForm form = new MainForm();
            form.m_input.Text = pastedResponses();
            // OnClick is protected on Control, so reflection calls it to raise the button's Click
            // handler without showing the window.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form.m_showButton, new object[] { EventArgs.Empty });
            string output = form.m_output.Text;
            Assert.Contains("Response 2", output);
            Assert.Contains("Serial number 11: good", output);
            Assert.Contains("Serial number 22: revoked at 2024-05-06 07:08:09Z", output);
        }
    }
}
