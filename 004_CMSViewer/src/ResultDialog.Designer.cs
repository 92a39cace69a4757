namespace CMSViewer
{
	partial class ResultDialog
	{
		private System.ComponentModel.IContainer components;

		private System.Windows.Forms.Panel panel1;

		private System.Windows.Forms.Label topPanelLabel;

		private System.Windows.Forms.Panel panel2;

		private System.Windows.Forms.Button closeButton;

		private System.Windows.Forms.Label errorMsg;

		private System.Windows.Forms.Panel errorPanel;

		private System.Windows.Forms.Panel informationPanel;

		private System.Windows.Forms.Panel successPanel;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager componentResourceManager = new System.ComponentModel.ComponentResourceManager(typeof(CMSViewer.ResultDialog));
			this.panel1 = new System.Windows.Forms.Panel();
			this.informationPanel = new System.Windows.Forms.Panel();
			this.errorPanel = new System.Windows.Forms.Panel();
			this.topPanelLabel = new System.Windows.Forms.Label();
			this.panel2 = new System.Windows.Forms.Panel();
			this.closeButton = new System.Windows.Forms.Button();
			this.errorMsg = new System.Windows.Forms.Label();
			this.successPanel = new System.Windows.Forms.Panel();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			base.SuspendLayout();
			this.panel1.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
			this.panel1.Controls.Add(this.successPanel);
			this.panel1.Controls.Add(this.informationPanel);
			this.panel1.Controls.Add(this.errorPanel);
			this.panel1.Controls.Add(this.topPanelLabel);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(445, 58);
			this.panel1.TabIndex = 1;
			this.informationPanel.BackgroundImage = (System.Drawing.Image)componentResourceManager.GetObject("informationPanel.BackgroundImage");
			this.informationPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			this.informationPanel.Dock = System.Windows.Forms.DockStyle.Left;
			this.informationPanel.Location = new System.Drawing.Point(64, 0);
			this.informationPanel.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			this.informationPanel.Name = "informationPanel";
			this.informationPanel.Size = new System.Drawing.Size(64, 58);
			this.informationPanel.TabIndex = 3;
			this.informationPanel.Visible = false;
			this.errorPanel.BackgroundImage = (System.Drawing.Image)componentResourceManager.GetObject("errorPanel.BackgroundImage");
			this.errorPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			this.errorPanel.Dock = System.Windows.Forms.DockStyle.Left;
			this.errorPanel.Location = new System.Drawing.Point(0, 0);
			this.errorPanel.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			this.errorPanel.Name = "errorPanel";
			this.errorPanel.Size = new System.Drawing.Size(64, 58);
			this.errorPanel.TabIndex = 2;
			this.topPanelLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 7.8f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			this.topPanelLabel.Location = new System.Drawing.Point(83, 9);
			this.topPanelLabel.Name = "topPanelLabel";
			this.topPanelLabel.Size = new System.Drawing.Size(333, 38);
			this.topPanelLabel.TabIndex = 1;
			this.topPanelLabel.Text = "Display the data in the chosen format.  Saving will save in format chosen.";
			this.topPanelLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
			this.panel2.Controls.Add(this.closeButton);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel2.Location = new System.Drawing.Point(0, 187);
			this.panel2.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			this.panel2.Name = "panel2";
			this.panel2.Padding = new System.Windows.Forms.Padding(5, 6, 5, 6);
			this.panel2.Size = new System.Drawing.Size(445, 46);
			this.panel2.TabIndex = 2;
			this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.closeButton.Dock = System.Windows.Forms.DockStyle.Right;
			this.closeButton.Location = new System.Drawing.Point(322, 6);
			this.closeButton.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(116, 32);
			this.closeButton.TabIndex = 0;
			this.closeButton.Text = "Close";
			this.closeButton.UseVisualStyleBackColor = true;
			this.closeButton.Click += new System.EventHandler(closeButton_Click);
			this.errorMsg.Location = new System.Drawing.Point(37, 80);
			this.errorMsg.Name = "errorMsg";
			this.errorMsg.Size = new System.Drawing.Size(359, 94);
			this.errorMsg.TabIndex = 3;
			this.errorMsg.Text = "label1";
			this.errorMsg.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.successPanel.BackgroundImage = (System.Drawing.Image)componentResourceManager.GetObject("successPanel.BackgroundImage");
			this.successPanel.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
			this.successPanel.Dock = System.Windows.Forms.DockStyle.Left;
			this.successPanel.Location = new System.Drawing.Point(128, 0);
			this.successPanel.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			this.successPanel.Name = "successPanel";
			this.successPanel.Size = new System.Drawing.Size(64, 58);
			this.successPanel.TabIndex = 4;
			this.successPanel.Visible = false;
			this.AutoScaleDimensions = new System.Drawing.SizeF(8f, 16f);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.ClientSize = new System.Drawing.Size(445, 233);
			base.Controls.Add(this.errorMsg);
			base.Controls.Add(this.panel2);
			base.Controls.Add(this.panel1);
			base.Icon = (System.Drawing.Icon)componentResourceManager.GetObject("$this.Icon");
			base.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
			base.Name = "ResultDialog";
			base.ShowIcon = false;
			base.ShowInTaskbar = false;
			base.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "ResultDialog";
			this.panel1.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			base.ResumeLayout(false);
		}
	}
}
