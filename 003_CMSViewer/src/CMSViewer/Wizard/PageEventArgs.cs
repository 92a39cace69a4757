using System;

namespace CMSViewer.Wizard
{
	/// <summary>
	/// Arguments of the PageEvent.
	/// </summary>
	public class PageEventArgs : EventArgs
	{
	}
}
