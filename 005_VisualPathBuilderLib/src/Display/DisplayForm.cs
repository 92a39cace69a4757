using System;
using System.Collections;
using System.Windows.Forms;
using VisualPathBuilderLib.Utils;

namespace VisualPathBuilderLib.Display
{
    /// <summary>
    /// Shows a certification path, one row a certificate from the root down to the end
    /// certificate. Double-clicking a real certificate opens it.
    /// </summary>
    public class DisplayForm : Form
    {
        internal ListView m_list = new ListView();

        public DisplayForm()
        {
            m_list.Dock = DockStyle.Fill;
            m_list.View = View.Details;
            m_list.FullRowSelect = true;
            foreach (String column in new String[] { "Certificate", "Found in", "Time", "Signature", "Revocation" })
                m_list.Columns.Add(column, 140);
            m_list.DoubleClick += new EventHandler(m_list_DoubleClick);
            Controls.Add(m_list);
            Size = new System.Drawing.Size(760, 300);
            Text = "Certification Path";
        }

        /// <summary>
        /// certs runs from the end certificate to the root, as CertPath holds them.
        /// </summary>
        public void AddCertificates(ArrayList certs)
        {
            for (int i = certs.Count - 1; i >= 0; i--)
            {
                VPCertificate vc = (VPCertificate)certs[i];
                String name = vc.IsDummy ? "Undiscovered" : CertUtils.GetCommonName(vc.BCCertificate);
                String time = vc.IsDummy ? "" : (vc.IsTimeValid ? "Valid" : "Expired or not yet valid");
                ListViewItem item = new ListViewItem(new String[] { name, vc.DiscoveredFrom, time, vc.IsSignatureValid, vc.IsRevoked });
                item.Tag = vc;
                m_list.Items.Add(item);
            }
        }

        private void m_list_DoubleClick(object sender, EventArgs e)
        {
            if (m_list.SelectedItems.Count == 0)
                return;
            VPCertificate vc = (VPCertificate)m_list.SelectedItems[0].Tag;
            if (!vc.IsDummy)
                DisplayCert.ShowCert(vc.BCCertificate);
        }
    }
}
