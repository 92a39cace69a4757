/*
 * Holds the data rows shown for each tree node. NTDVMap keys an array of DataItem by a node-name
 * string, and each item carries a title, a name, a data string and an int type code. Callers
 * register one array per node with addMapping and later fetch it with getItems. An unknown name
 * yields a single placeholder item rather than null. ActionID supplies int codes that tag nodes
 * with an action.
 */
using System.Collections;
using System.Windows.Forms;

namespace CMSViewer.DataMap
{
	public class ActionID 
	{
		public const int NO_ACTION				= 0;
		public const int CERTIFICATE_ACTION		= 1;
		public const int SIGNER_ID				= 2;
		public const int ALL_CERTIFICATES_ACTION = 3;
		public const int VERIFY_SIGNATURE		= 4;
		public const int CRL_ACTION				= 5;
		public const int VERIFY_CRL_SIGNATURE	= 6;
	}

	/// <summary>
	/// Stores the name-to-value mappings that can be queried to get data.
	/// </summary>
	public class DataItem
	{
		private string m_itemName;
		private string m_itemData;
		private int m_itemDataType;
		private string m_treeNodeName;
		private string m_title;

		public DataItem (string title, string name, string data, int type)
		{
			m_itemName = name;
			m_itemData = data;
			m_title = title;
			m_itemDataType = type;
		}

		public int DataType 
		{
			set 
			{
				m_itemDataType = value;
			}
			get 
			{
				return m_itemDataType;
			}
		}

		public string Title 
		{
			set 
			{
				m_title = value;
			}
			get 
			{  
				return m_title;
			}
		}

		public string Name 
		{
			set 
			{
				m_itemName = value;
			}
			get 
			{  
				return m_itemName;
			}
		}

		public string Data 
		{
			set 
			{
				m_itemData = value;
			}
			get 
			{
				return m_itemData;
			}
		}
	}

	/// <summary>
	/// NTDV Map is a name-to-data-value mapping object. 
	/// </summary>
	public class NTDVMap 
	{
		private Hashtable map = new Hashtable();

		public void addMapping (string nodeName, DataItem[] items)
		{
			// Hashtable.Add throws ArgumentException on a key already present, so each node name
			// can be registered only once.
			map.Add (nodeName, items);
		}

		public DataItem[] getItems (string nodeName)
		{
			if (map.ContainsKey (nodeName))
				return (DataItem[]) map[nodeName];

			// A new placeholder with type 0 is built on every miss, so callers always get at least
			// one item.
			return new DataItem[] {new DataItem ("No data available", "","", 0)};
		}
	}
}
