/*
 * Maps one stock_availables row, of which only the quantity is exposed as a typed value; ToString
 * names the row by its ID because no product reference is held here.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Stock row of the "stock_availables" resource (PrestaShop 1.5 and later).
	/// </summary>
	public class StockAvailable : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("quantity")]
		public PrestaShopInt Quantity { get { return _Quantity; } }
		private PrestaShopInt _Quantity = new PrestaShopInt();
		#endregion

		public override string OutsideType { get { return "stock_availables"; } }

		public StockAvailable(PrestaShopWebService webService) : base(webService) { }

		public override string ToString() { return string.Format("Stock {0}", ID); }

		public override string PrestaShopNodeName { get { return "stock_available"; } }
	}
}
