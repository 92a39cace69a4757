/*
 * A Windows Forms viewer for OCSP responses. Main opens MainForm. Clicking its button hands the
 * pasted text to ResponseFormatter.setResponseData, whose return value is the number of responses.
 * For each response the form reads the version and production time by index, then reads single
 * responses by index until getSingleResp gives null. Each single response is printed with its
 * serial number and status. Any exception is shown in a message box and leaves the earlier output
 * in place.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Org.BouncyCastle.Ocsp;
using OCSPResponseViewer.Formatter;

namespace OCSPResponseViewer
{
    /// <summary>
    /// Starts the viewer of pasted OCSP responses.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// The main window: the responses are pasted above, shown below.
    /// </summary>
    public class MainForm : Form
    {
        internal TextBox m_input = new TextBox();
        internal TextBox m_output = new TextBox();
        internal Button m_showButton = new Button();

        public MainForm()
        {
            m_input.Multiline = true;
            m_input.ScrollBars = ScrollBars.Vertical;
            m_input.Dock = DockStyle.Top;
            m_input.Height = 200;
            m_showButton.Text = "Show responses";
            m_showButton.Dock = DockStyle.Top;
            m_showButton.Click += new EventHandler(m_showButton_Click);
            m_output.Multiline = true;
            m_output.ReadOnly = true;
            m_output.ScrollBars = ScrollBars.Vertical;
            m_output.Dock = DockStyle.Fill;
            // Docking is laid out from the last added control to the first. m_input is therefore
            // placed at the top, the button goes below it, and m_output fills what is left.
            Controls.Add(m_output);
            Controls.Add(m_showButton);
            Controls.Add(m_input);
            Size = new System.Drawing.Size(700, 600);
            Text = "OCSP Response Viewer";
        }

        private void m_showButton_Click(object sender, EventArgs e)
        {
            try
            {
                ResponseFormatter formatter = new ResponseFormatter();
                int count = formatter.setResponseData(m_input.Text);
                StringBuilder text = new StringBuilder();
                for (int i = 0; i < count; i++)
                {
                    text.Append("Response " + (i + 1) + "\r\n");
                    text.Append("  Version: " + formatter.getVersion(i) + "\r\n");
                    text.Append("  Produced at: " + formatter.getProducedAt(i) + "\r\n");
                    SingleResp single;
                    // The loop stops at the first null, so j runs over all single responses of
                    // response i and over no others.
                    for (int j = 0; (single = formatter.getSingleResp(i, j)) != null; j++)
                        text.Append("  Serial number " + single.GetCertID().SerialNumber + ": " + getStatus(single) + "\r\n");
                }
                m_output.Text = text.ToString();
            }
            catch (Exception ex)
            {
                // A failure in any response discards the whole text built so far, and m_output
                // keeps its previous content.
                MessageBox.Show(ex.Message);
            }
        }

        private static string getStatus(SingleResp single)
        {
            object status = single.GetCertStatus();
            // In BouncyCastle, CertificateStatus.Good is a null reference, so this test matches a
            // single response that carries no status object.
            if (status == CertificateStatus.Good)
                return "good";
            RevokedStatus revoked = status as RevokedStatus;
            if (revoked != null)
                return "revoked at " + revoked.RevocationTime.ToUniversalTime().ToString("u");
            // Any other status object, such as UnknownStatus, is shown as "unknown".
            return "unknown";
        }
    }
}
