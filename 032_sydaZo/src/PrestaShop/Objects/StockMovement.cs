/*
 * Maps one stock_movements row: the product and combination that moved, the ID of the movement
 * reason and the quantity, with IDs held as text and the quantity as an integer.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Stock movement of the "stock_movements" resource (PrestaShop 1.4).
	/// </summary>
	public class StockMovement : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("id_product")]
		public PrestaShopString ProductID { get { return _ProductID; } }
		private PrestaShopString _ProductID = new PrestaShopString();

		[PrestaShopAttribute("id_product_attribute")]
		public PrestaShopString CombinationID { get { return _CombinationID; } }
		private PrestaShopString _CombinationID = new PrestaShopString();

		/// <summary>
		/// The site settings keep a StockMvtReason for the movements sent, which is the kind of
		/// value this field holds.
		/// </summary>
		[PrestaShopAttribute("id_stock_mvt_reason")]
		public PrestaShopString MvtReasonID { get { return _MvtReasonID; } }
		private PrestaShopString _MvtReasonID = new PrestaShopString();

		[PrestaShopAttribute("quantity")]
		public PrestaShopInt Quantity { get { return _Quantity; } }
		private PrestaShopInt _Quantity = new PrestaShopInt();
		#endregion

		public override string OutsideType { get { return "stock_movements"; } }

		public StockMovement(PrestaShopWebService webService) : base(webService) { }

		/// <summary>
		/// Labels by product ID, so movements of the same product print alike.
		/// </summary>
		public override string ToString() { return string.Format("Mouvement de stock {0}", ProductID.Value); }

		public override string PrestaShopNodeName { get { return "stock_movement"; } }
	}
}
