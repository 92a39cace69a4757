/*
 * Opens a CMS signed-data file named on the command line and shows it as a tree beside a
 * three-column list. Main runs the window only when OpenFile returns null; otherwise it logs the
 * message and shows it in a dialog. OpenFile parses the file and hands the root node to
 * DisplayCRLs, which fills the tree and the two maps the form shares with it. Each node's Name is
 * the key into both maps: selecting a node lists its entries from the data-view map, and
 * double-clicking a node looks up its action id.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using Org.BouncyCastle.Cms;
using CMSViewer.DataMap;
using CMSViewer.Display;
using CMSViewer.Log;

namespace CMSViewer
{
	/// <summary>
	/// Starts the viewer on the signed data file named on the command line.
	/// </summary>
	public class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			// With no argument this usage text stays the error, so the program shows a dialog and
			// exits instead of opening an empty window.
			string error = "Usage: CMSViewer <signed data file>";
			MainForm form = new MainForm();
			if (args.Length > 0)
				error = form.OpenFile(args[0]);
			if (error != null)
			{
				FileEventLog.Write(error);
				ResultDialog.ShowDialog(ResultDialog.ERROR, "The file could not be opened", error);
				return;
			}
			Application.Run(form);
		}
	}

	/// <summary>
	/// The main window: the signed data as a tree, and the data of the chosen node beside it.
	/// </summary>
	public class MainForm : Form
	{
		internal TreeView m_tree = new TreeView();
		internal ListView m_items = new ListView();
		/// <summary>
		/// Maps a node Name to a boxed int action id; the double-click handler unboxes it.
		/// </summary>
		private Hashtable m_actionMap = new Hashtable();
		private Hashtable m_certMap = new Hashtable();
		private NTDVMap m_dataViewMap = new NTDVMap();
		private DisplayCRLs m_displayCRLs;

		public MainForm()
		{
			SplitContainer split = new SplitContainer();
			split.Dock = DockStyle.Fill;
			m_tree.Dock = DockStyle.Fill;
			m_tree.AfterSelect += new TreeViewEventHandler(m_tree_AfterSelect);
			m_tree.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(m_tree_NodeMouseDoubleClick);
			m_items.Dock = DockStyle.Fill;
			m_items.View = View.Details;
			m_items.Columns.Add("Title", 150);
			m_items.Columns.Add("Name", 150);
			m_items.Columns.Add("Data", 400);
			split.Panel1.Controls.Add(m_tree);
			split.Panel2.Controls.Add(m_items);
			Controls.Add(split);
			Size = new System.Drawing.Size(900, 500);
			Text = "CMS Viewer";
		}

		/// <summary>
		/// Reads, cleans and parses the file and shows its tree. Returns null on success, or
		/// the reason it failed.
		/// </summary>
		public string OpenFile(string filename)
		{
			FileEventLog.Write("Opening " + filename);
			try
			{
				byte[] data = Utils.FileUtils.CleanData(Utils.FileUtils.ReadFileToByteArray(filename));
				CmsSignedData signedData = new CmsSignedData(data);
				TreeNode root = new TreeNode(filename);
				root.Name = filename;
				// A new instance is made for each opened file, and the double-click handler calls
				// it, so it stays null until a file has opened.
				m_displayCRLs = new DisplayCRLs(signedData, m_actionMap, m_dataViewMap);
				m_displayCRLs.display(root);
				m_tree.Nodes.Add(root);
				root.ExpandAll();
				Text = "CMS Viewer - " + filename;
				return null;
			}
			catch (Exception e)
			{
				// Any failure in reading, cleaning or parsing ends here, so the caller gets a
				// message rather than an exception.
				return "Could not open " + filename + ": " + e.Message;
			}
		}

		private void m_tree_AfterSelect(object sender, TreeViewEventArgs e)
		{
			m_items.Items.Clear();
			foreach (DataItem item in m_dataViewMap.getItems(e.Node.Name))
				m_items.Items.Add(new ListViewItem(new string[] { item.Title, item.Name, item.Data }));
		}

		private void m_tree_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			object action = m_actionMap[e.Node.Name];
			// A node with no entry gives null and is skipped; the cast needs the stored value to
			// be a boxed int.
			if (action != null && (int)action == ActionID.VERIFY_CRL_SIGNATURE)
				m_displayCRLs.verifySignature(e.Node.Name, m_certMap);
		}
	}
}
