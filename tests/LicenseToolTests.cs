/*
 * Exercises the licence tool end to end: LicenseGenerator.Main or KLicense.generate writes a
 * licence file, and KLicense.verify reads it back with a key, returning null when it accepts the
 * licence and an error message when it does not. Further checks cover wrong keys, edited or absent
 * files, evaluation expiry counted from the creation date given to generate, and how
 * FileUtils.CleanData treats base64 and plain text.
 */
using System;
using System.IO;
using LicenseTool;
using Xunit;

namespace Tests
{
    public class LicenseToolTests
    {
        /// <summary>
        /// Each call builds a new GUID-based name in the temp folder, so the file does not exist
        /// until something writes it; the missing-file check relies on this.
        /// </summary>
        private static string tempFile()
        {
            return Path.Combine(Path.GetTempPath(), "licence-" + Guid.NewGuid() + ".xml");
        }

        [Fact]
        public void MainWritesALicenceThatVerifiesWithItsKey()
        {
            string file = tempFile();
            // The arguments are output file, key and licence type, and exit code 0 means the file
            // was written.
            Assert.Equal(0, LicenseGenerator.Main(new string[] { file, "1234-abcd", LicenseObject.LICENSE_TYPE_INDIVIDUAL }));

            KLicense licence = new KLicense();
            // The file was made with the key in lower case, so this passes only if the key
            // comparison ignores case.
            Assert.Null(licence.verify(file, "1234-ABCD"));
            Assert.Equal(LicenseObject.LICENSE_TYPE_INDIVIDUAL, licence.getLicenseTypeStr());
            Assert.Equal("License key is invalid.", new KLicense().verify(file, "9999-0000"));
        }

        [Fact]
        public void MainWithoutArgumentsExitsWithOne()
        {
            // With no arguments, Main reports failure with exit code 1 and is expected to write
            // nothing.
            Assert.Equal(1, LicenseGenerator.Main(new string[0]));
        }

        [Fact]
        public void ChangedOrMissingFilesAreRejected()
        {
            string file = tempFile();
            Assert.True(new KLicense().generate(file, null, null, null, "k", LicenseObject.LICENSE_TYPE_SITE_10, DateTime.Now));
            // Only the stored type text is edited, so verify must detect the change and report the
            // file as corrupt rather than read the new type.
            File.WriteAllText(file, File.ReadAllText(file).Replace("Site - 10 Users", "Site - Unlimited"));
            Assert.Equal("License file is corrupt.", new KLicense().verify(file, "k"));
            Assert.Equal("No license file found.", new KLicense().verify(tempFile(), "k"));
        }

        [Fact]
        public void CleanDataDecodesBase64AndKeepsPlainText()
        {
            byte[] text = System.Text.Encoding.ASCII.GetBytes("Hello world");
            Assert.Equal(text, FileUtils.CleanData(text));
            Assert.Equal(new byte[] { 1, 2 }, FileUtils.CleanData(System.Text.Encoding.ASCII.GetBytes("AQI=")));
        }

        [Fact]
        public void EvaluationLicenceExpiresAfterThirtyDays()
        {
            string file = tempFile();
            // Created 40 days ago, the 30-day evaluation ran out 10 days ago.
            new KLicense().generate(file, null, null, null, "k", LicenseObject.LICENSE_TYPE_30_DAY_EVAL, DateTime.Now.AddDays(-40));
            Assert.Equal("Evaluation license has expired.", new KLicense().verify(file, "k"));

            new KLicense().generate(file, null, null, null, "k", LicenseObject.LICENSE_TYPE_30_DAY_EVAL, DateTime.Now.AddDays(-10));
            KLicense licence = new KLicense();
            Assert.Null(licence.verify(file, "k"));
            // Created 10 days ago, 30 - 10 leaves 20 days.
            Assert.Equal(20, licence.getEvalTimeLeft());
        }
    }
}
