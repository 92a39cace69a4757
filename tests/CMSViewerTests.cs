/*
 * Checks the CMS viewer against one signed-data object built in memory. Three CRLs from one issuer
 * and that issuer's certificate are packaged with BouncyCastle and then passed to the CRL tree
 * display, the main window's file loader, the file event log and the encoding helpers. The key,
 * issuer and CRLs are static, so every test sees the same serial numbers and update dates. Tree
 * contents are read back through node names and through a small lookup over the data map.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Windows.Forms;
using CMSViewer;
using CMSViewer.DataMap;
using CMSViewer.Display;
using CMSViewer.Log;
using CMSViewer.Utils;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Xunit;

namespace Tests
{
    public class CMSViewerTests
    {
        /// <summary>
        /// Static initializers run in textual order, so the key must come before the issuer and
        /// both before the CRLs they sign.
        /// </summary>
        private static AsymmetricCipherKeyPair s_key = TestCerts.NewKey();
        private static X509Certificate s_issuer = TestCerts.Cert("CRL Issuer", s_key);
        /// <summary>
        /// The first and third CRLs each revoke serial 4242 and the second revokes nothing, so a
        /// revoked-entry node can only come from CRL 1 or CRL 3.
        /// </summary>
        private static X509Crl s_crl1 = TestCerts.Crl(s_issuer, s_key, DateTime.UtcNow.AddDays(-2).Date, BigInteger.ValueOf(4242));
        private static X509Crl s_crl2 = TestCerts.Crl(s_issuer, s_key, DateTime.UtcNow.AddDays(-1).Date);
        private static X509Crl s_crl3 = TestCerts.Crl(s_issuer, s_key, DateTime.UtcNow.Date, BigInteger.ValueOf(4242));

        /// <summary>Signed data holding the three CRLs and their issuer's certificate.</summary>
        private static CmsSignedData signedData()
        {
            CmsSignedDataGenerator gen = new CmsSignedDataGenerator();
            gen.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { s_issuer })));
            gen.AddCrls(X509StoreFactory.Create("CRL/Collection", new X509CollectionStoreParameters(new[] { s_crl1, s_crl2, s_crl3 })));
            // The one-byte content is encapsulated but plays no part in the tests; only the
            // certificate and CRL sets matter.
            return gen.Generate(new CmsProcessableByteArray(new byte[] { 1 }), true);
        }

        /// <summary>
        /// Returns the Data of the first item with a matching name under the node, or null if there
        /// is none.
        /// </summary>
        private static string item(NTDVMap map, string node, string name)
        {
            foreach (DataItem i in map.getItems(node))
                if (i.Name == name)
                    return i.Data;
            return null;
        }

        [Fact]
        public void CrlsAreShownAsATreeWithTheirData()
        {
            Hashtable actions = new Hashtable();
            NTDVMap map = new NTDVMap();
            TreeNode root = new TreeNode("file");
            // The display adds nodes under root and records an action in the hashtable and data
            // items in the map, both keyed by node name.
            DisplayCRLs display = new DisplayCRLs(signedData(), actions, map);
            display.display(root);

            TreeNode crls = root.Nodes["CRLs"];
            Assert.Equal("Certificate Revocation Lists", crls.Text);
            // One child node per CRL, matching the "Count" item of "3".
            Assert.Equal(3, crls.Nodes.Count);
            Assert.Equal("3", item(map, "CRLs", "Count"));
            string crlId = crls.Nodes[0].Name;
            Assert.Equal(ActionID.CRL_ACTION, actions[crlId]);
            Assert.Equal("CN=CRL Issuer", item(map, crlId, "Issuer"));
            Assert.Equal(s_crl1.ThisUpdate.ToLongDateString() + " " + s_crl1.ThisUpdate.ToLongTimeString(), item(map, crlId, "This Update"));
            Assert.Equal(s_crl1.NextUpdate.Value.ToLongDateString() + " " + s_crl1.NextUpdate.Value.ToLongTimeString(), item(map, crlId, "Next Update"));

            TreeNode signature = crls.Nodes[0].Nodes["crlsignature#1"];
            Assert.Equal(ActionID.VERIFY_CRL_SIGNATURE, actions[signature.Name]);
            // The second child of a CRL node holds its revoked entries, each labelled with the
            // serial number.
            Assert.Equal("SerialNumber=4242", crls.Nodes[0].Nodes[1].Nodes[0].Text);
            Assert.Equal("4242", item(map, "crlCertificate1#4242", "Serial Number"));
            // Revoked entries are keyed "crlCertificate<crl index>#<serial>", so CRL 3's entry for
            // 4242 is "crlCertificate3#4242"; its revocation date is expected to equal that CRL's
            // ThisUpdate.
            Assert.Equal(s_crl3.ThisUpdate.ToLongDateString() + " " + s_crl3.ThisUpdate.ToLongTimeString(), item(map, "crlCertificate3#4242", "Revocation Date"));
            // An unknown node does not give an empty list but a single placeholder item.
            Assert.Equal("No data available", map.getItems("unknown")[0].Title);

            Assert.Equal(s_crl2, display.getCrlFromId("crlsignature#2"));
            // Only ids with the signature prefix resolve to a CRL; "crl#2" gives null.
            Assert.Null(display.getCrlFromId("crl#2"));
            // Verifies against the embedded issuer: a failure would open the modal result dialog.
            display.verifySignature("crlsignature#2", new Hashtable());
        }

        [Fact]
        public void MainWindowOpensABase64FileAndListsTheChosenNode()
        {
            // The file holds Base64 text rather than DER, so OpenFile has to detect and decode it.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, Convert.ToBase64String(signedData().GetEncoded()));
            MainForm form = new MainForm();
            // OpenFile returns null on success and an error message otherwise, as the last two
            // checks show.
            Assert.Null(form.OpenFile(file));
            TreeNode crls = form.m_tree.Nodes[0].Nodes["CRLs"];
            Assert.Equal(3, crls.Nodes.Count);
            // Selecting a node fills the list view; the first row's second column holds the item
            // name.
            form.m_tree.SelectedNode = crls;
            Assert.Equal("Count", form.m_items.Items[0].SubItems[1].Text);

            // A missing file and content that is not signed data both come back as a message, not
            // an exception.
            Assert.StartsWith("Could not open", new MainForm().OpenFile(file + ".missing"));
            File.WriteAllText(file, "not signed data");
            Assert.StartsWith("Could not open", new MainForm().OpenFile(file));
        }

        [Fact]
        public void EventLogWritesALine()
        {
            // The log lives under the user's application data folder, which is where the test
            // reads it back.
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Teltalin/SignatureToolkit/SigToolkitLog.txt");
            string message = "test entry " + Guid.NewGuid();
            FileEventLog.Write(message);
            // FileShare.ReadWrite lets the read succeed even if the log is still open for writing;
            // each entry ends in CRLF.
            using (FileStream fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                Assert.Contains(message + "\r\n", new StreamReader(fs).ReadToEnd());
        }

        [Fact]
        public void FileUtilsTellEncodingsApartAndCleanBase64()
        {
            // Binary bytes that are neither text nor Base64; every CleanData case below must come
            // back to exactly these bytes.
            byte[] data = { 0x30, 0x03, 0x02, 0x01, 0x05 };
            byte[] base64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(data));
            Assert.True(FileUtils.DataIsBase64(base64));
            Assert.False(FileUtils.DataIsBase64(Encoding.ASCII.GetBytes("not base64!")));
            // Hex detection tolerates spaces, CRLF and mixed-case digits.
            Assert.True(FileUtils.DataIsASCIIHex(Encoding.ASCII.GetBytes("30 03\r\n0aFF")));
            Assert.False(FileUtils.DataIsASCIIHex(Encoding.ASCII.GetBytes("hello")));
            Assert.True(FileUtils.DataIsText(Encoding.ASCII.GetBytes("hello\tworld\r\n")));
            Assert.False(FileUtils.DataIsText(data));
            Assert.Equal(data, FileUtils.CleanData(base64));
            // Data that is already binary passes through CleanData unchanged.
            Assert.Equal(data, FileUtils.CleanData(data));
            // PEM-style BEGIN/END lines are stripped before the Base64 body is decoded.
            Assert.Equal(data, FileUtils.CleanData(Encoding.ASCII.GetBytes("-----BEGIN CERTIFICATE REQUEST-----\r\n" + Convert.ToBase64String(data) + "\r\n-----END CERTIFICATE REQUEST-----\r\n")));
            Assert.Equal(new byte[] { 0x0a, 0xff }, FileUtils.ConvertHexStringToByteArray("0aFF"));
        }
    }
}
