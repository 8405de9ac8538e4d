/*
 * Reads and writes a PrestaShop associations element. Each list declared through Declare maps to
 * elements of the form listName, nodeName, id. Any other child element is kept and written back
 * unchanged after the declared lists. LoadFrom snapshots each list so that HasBeenModified can
 * compare the current IDs against it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace sydaZo.PrestaShop.Types
{
	/// <summary>
	/// Élément « associations » : les listes d'ID déclarées par l'objet (nom de liste, nom d'élément) ; les
	/// autres listes reçues sont renvoyées telles quelles.
	/// </summary>
	public class PrestaShopAssociations : PrestaShopBaseType
	{
		/// <summary>
		/// Loaded is the ID snapshot taken at load time. It starts empty, so a newly declared list
		/// counts as modified as soon as IDs are added.
		/// </summary>
		class Liste { public string NodeName; public PrestaShopIDList IDs; public string[] Loaded = new string[0]; }
		readonly Dictionary<string, Liste> _Listes = new Dictionary<string, Liste>();
		readonly List<XmlNode> _Untouched = new List<XmlNode>();

		protected PrestaShopIDList Declare(string listName, string nodeName)
		{
			var l = new Liste { NodeName = nodeName, IDs = new PrestaShopIDList() };
			// Dictionary.Add throws if the same list name is declared twice.
			_Listes.Add(listName, l);
			return l.IDs;
		}

		public override bool HasBeenModified
		{
			// SequenceEqual is order-sensitive, so the same IDs in a different order count as a
			// change.
			get { return _Listes.Values.Any(l => !l.IDs.SequenceEqual(l.Loaded)); }
		}

		public override void WriteTo(PrestaShopWebService webService, PrestaShopAttribute attribute, XmlWriter xmlWriter)
		{
			foreach (var kv in _Listes)
			{
				xmlWriter.WriteStartElement(kv.Key);
				foreach (var id in kv.Value.IDs)
				{
					xmlWriter.WriteStartElement(kv.Value.NodeName);
					xmlWriter.WriteElementString("id", id);
					xmlWriter.WriteEndElement();
				}
				xmlWriter.WriteEndElement();
			}
			foreach (var n in _Untouched) n.WriteTo(xmlWriter);
		}

		public override void LoadFrom(PrestaShopWebService webService, PrestaShopAttribute attribute, XmlNode node)
		{
			_Untouched.Clear();
			// Resetting both IDs and snapshots means a list absent from the new XML reads as empty
			// and unmodified.
			foreach (var l in _Listes.Values) { l.IDs.Clear(); l.Loaded = new string[0]; }
			foreach (XmlNode child in node.ChildNodes)
			{
				if (child.NodeType != XmlNodeType.Element) continue;
				Liste l;
				if (!_Listes.TryGetValue(child.LocalName, out l)) { OnLoadingOther(child); continue; }
				foreach (XmlNode item in child.ChildNodes)
				{
					var id = item["id"];
					// IDs pass through AssureValue, so duplicates, blanks and "0" are dropped.
					if (id != null) l.IDs.AssureValue(id.InnerText.Trim());
				}
				l.Loaded = l.IDs.ToArray();
			}
		}

		/// <summary>
		/// Liste non déclarée : gardée pour être renvoyée.
		/// </summary>
		protected virtual void OnLoadingOther(XmlNode child) { _Untouched.Add(child); }
	}
}
