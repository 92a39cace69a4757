/*
 * Shows a modal message box whose window title and left-hand icon panel follow a numeric kind,
 * with a bold heading and a centred message below. The static ShowDialog builds a new form, fills
 * it through the write-only Title, Heading and ErrorMessage properties, blocks until the user
 * closes it, then disposes it.
 */
using System;
using System.Windows.Forms;

using System.ComponentModel;

namespace CMSViewer
{
	public partial class ResultDialog : Form
	{
        /// <summary>
        /// Kinds accepted by the static ShowDialog; each one selects one of the three icon panels.
        /// </summary>
        public const int ERROR = 1;
        public const int INFORMATION = 2;
        public const int SUCCESS = 3;

		public ResultDialog()
		{
			// Required for Windows Form Designer support
			InitializeComponent();
		}
        public string Title
        {
           set { this.Text = value;}
        }

        public string Heading
        {
            set { this.topPanelLabel.Text = value; }
        }

        public string ErrorMessage
        {
            set { this.errorMsg.Text = value; }
        }

        /// <summary>
        /// Any other type value skips all three branches, so the window keeps the designer title
        /// "ResultDialog" and the error icon, which is the only icon visible by default.
        /// </summary>
        public static void ShowDialog(int type, string heading, string msg)
        {
            ResultDialog bd = new ResultDialog();
            //set the title based on the type.
            if(type == ERROR)
            {
                bd.Title = "Error";
                bd.successPanel.Visible = false;
                bd.errorPanel.Visible = true;
                bd.informationPanel.Visible = false;
            }
            else if(type == INFORMATION)
            {
                bd.Title = "Information";
                bd.successPanel.Visible = false;
                bd.errorPanel.Visible = false;
                bd.informationPanel.Visible = true;
            } 
            else if(type == SUCCESS)
            {
                bd.Title = "Success";
                bd.errorPanel.Visible = false;
                bd.informationPanel.Visible = false;
                bd.successPanel.Visible = true;
            }
            //set heading.
            bd.Heading = heading;
            bd.ErrorMessage = msg;
            bd.ShowDialog();
            bd.Dispose();
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }
	}
}
