/*
 * Maps one product_suppliers row, which ties a supplier to a product and, through
 * id_product_attribute, to one of its combinations, with a currency, the supplier's reference and
 * a pre-tax price. Every ID is held as a string; only the price is numeric.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Supplier link of a product or combination ("product_suppliers", PrestaShop 1.5 and later): the
	/// supplier's reference and purchase price.
	/// </summary>
	public class ProductSupplier : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("id_product")]
		public PrestaShopString ProductID { get { return _ProductID; } }
		private PrestaShopString _ProductID = new PrestaShopString();

		[PrestaShopAttribute("id_product_attribute")]
		public PrestaShopString CombinationID { get { return _CombinationID; } }
		private PrestaShopString _CombinationID = new PrestaShopString();

		[PrestaShopAttribute("id_supplier")]
		public PrestaShopString SupplierID { get { return _SupplierID; } }
		private PrestaShopString _SupplierID = new PrestaShopString();

		[PrestaShopAttribute("id_currency")]
		public PrestaShopString CurrencyID { get { return _CurrencyID; } }
		private PrestaShopString _CurrencyID = new PrestaShopString();

		[PrestaShopAttribute("product_supplier_reference")]
		public PrestaShopString Reference { get { return _Reference; } }
		private PrestaShopString _Reference = new PrestaShopString();

		/// <summary>
		/// The product_supplier_price_te element, the price without tax, expressed in the currency
		/// named by CurrencyID.
		/// </summary>
		[PrestaShopAttribute("product_supplier_price_te")]
		public PrestaShopFloat PriceTE { get { return _PriceTE; } }
		private PrestaShopFloat _PriceTE = new PrestaShopFloat();
		#endregion

		public override string OutsideType { get { return "product_suppliers"; } }

		public ProductSupplier(PrestaShopWebService webService) : base(webService) { }

		/// <summary>
		/// Labels the link by the supplier reference, so two links sharing a reference print alike;
		/// the inherited ID tells them apart.
		/// </summary>
		public override string ToString() { return string.Format("Lien fournisseur {0}", Reference.Value); }

		public override string PrestaShopNodeName { get { return "product_supplier"; } }
	}
}
