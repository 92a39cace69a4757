using System;
using System.Windows.Forms;

namespace CMSViewer.Wizard
{
	/// <summary>
	/// Delegate for the PageEvent handler.
	/// </summary>
	public delegate void PageEventHandler(object sender, PageEventArgs e);
}
