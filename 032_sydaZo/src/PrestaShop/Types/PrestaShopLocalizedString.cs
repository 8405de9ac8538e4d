/*
 * Holds one text per language ID in a sorted map, so output follows ascending IDs. SetValue raises
 * the modified flag and LoadFrom clears it.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace sydaZo.PrestaShop.Types
{
	/// <summary>
	/// Texte traduit : &lt;language id="n"&gt;texte&lt;/language&gt; par langue du site.
	/// </summary>
	public class PrestaShopLocalizedString : PrestaShopBaseType
	{
		readonly SortedDictionary<int, string> _Values = new SortedDictionary<int, string>();

		/// <summary>
		/// Null quand la langue n'a pas de texte.
		/// </summary>
		public string GetValue(int langID)
		{
			string s;
			return _Values.TryGetValue(langID, out s) ? s : null;
		}

		public void SetValue(int langID, string value)
		{
			// The ContainsKey check is needed because GetValue also returns null for a missing
			// language. Setting null on an absent language therefore still stores it and marks the
			// object modified.
			if (GetValue(langID) == value && _Values.ContainsKey(langID)) return;
			_Values[langID] = value;
			_HasBeenModified = true;
		}

		public override void WriteTo(PrestaShopWebService webService, PrestaShopAttribute attribute, XmlWriter xmlWriter)
		{
			foreach (var kv in _Values)
			{
				xmlWriter.WriteStartElement("language");
				xmlWriter.WriteAttributeString("id", kv.Key.ToString(CultureInfo.InvariantCulture));
				// A null text is written as an empty language element.
				xmlWriter.WriteString(kv.Value ?? "");
				xmlWriter.WriteEndElement();
			}
		}

		public override void LoadFrom(PrestaShopWebService webService, PrestaShopAttribute attribute, XmlNode node)
		{
			_Values.Clear();
			foreach (XmlNode child in node.ChildNodes)
			{
				int id;
				if (child.NodeType != XmlNodeType.Element || child.Attributes["id"] == null) continue;
				// Elements without an id attribute, or with a non-integer one, are skipped, and a
				// repeated id keeps the last text.
				if (int.TryParse(child.Attributes["id"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) _Values[id] = child.InnerText;
			}
			_HasBeenModified = false;
		}
	}
}
