using System.Collections;
using System.Windows.Forms;

namespace CMSViewer
{
	/// <summary>
	/// Builds the tree of the signed data's parts.
	/// </summary>
	public class CMSTree
	{
		/// <summary>
		/// Adds a node with the text, named by nodeId, under parent, and records its action in
		/// actionMap.
		/// </summary>
		public static TreeNode AddNode(string text, string nodeId, TreeNode parent, int actionId, Hashtable actionMap)
		{
			TreeNode node = parent.Nodes.Add(nodeId, text);
			actionMap[nodeId] = actionId;
			return node;
		}
	}
}
