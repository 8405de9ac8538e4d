/*
 * Extends the associations loader so that the order_rows list becomes Row objects instead of being
 * kept as untouched XML. As a result it is not among the elements written back, while other
 * undeclared lists still are.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace sydaZo.PrestaShop.Types
{
	/// <summary>
	/// Associations d'une commande : les lignes « order_rows » (produit, déclinaison, quantité).
	/// Lues seulement, jamais renvoyées.
	/// </summary>
	public class PrestaShopOrderRows : PrestaShopAssociations
	{
		public class Row
		{
			public string ProductId;
			public string CombinaisonId;
			public int Qty;
		}

		public readonly List<Row> OrderRows = new List<Row>();

		public override void LoadFrom(PrestaShopWebService webService, PrestaShopAttribute attribute, XmlNode node)
		{
			// Rows are cleared before the base load because the base calls OnLoadingOther, which
			// appends to OrderRows.
			OrderRows.Clear();
			base.LoadFrom(webService, attribute, node);
		}

		protected override void OnLoadingOther(XmlNode child)
		{
			if (child.LocalName != "order_rows") { base.OnLoadingOther(child); return; }
			foreach (XmlNode r in child.ChildNodes)
			{
				if (r.NodeType != XmlNodeType.Element) continue;
				int qty;
				// A missing or unreadable quantity leaves qty at 0, because TryParse sets it to 0
				// on failure; a missing product or combination element gives null.
				int.TryParse(r["product_quantity"] != null ? r["product_quantity"].InnerText : "0", NumberStyles.Integer, CultureInfo.InvariantCulture, out qty);
				OrderRows.Add(new Row
				{
					ProductId = r["product_id"] != null ? r["product_id"].InnerText : null,
					CombinaisonId = r["product_attribute_id"] != null ? r["product_attribute_id"].InnerText : null,
					Qty = qty
				});
			}
		}
	}
}
