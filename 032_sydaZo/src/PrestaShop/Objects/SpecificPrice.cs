/*
 * Maps one row of the specific_prices resource: the scope it applies to (shop, cart, product,
 * combination, currency, country, group, customer and price rule IDs, all held as text), the
 * price, the starting quantity, the reduction with its tax flag and type, and the From and To
 * dates. ScratchFromZero resets all of these at once, so an instance, new or reloaded, can be
 * refilled from a known starting point before it is sent back.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Specific price of the "specific_prices" resource: a reduction on a product or combination between two dates.
	/// </summary>
	public class SpecificPrice : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("id_shop")]
		public PrestaShopString ShopID { get { return _ShopID; } }
		private PrestaShopString _ShopID = new PrestaShopString();

		[PrestaShopAttribute("id_cart")]
		public PrestaShopString CartID { get { return _CartID; } }
		private PrestaShopString _CartID = new PrestaShopString();

		[PrestaShopAttribute("id_product")]
		public PrestaShopString ProductID { get { return _ProductID; } }
		private PrestaShopString _ProductID = new PrestaShopString();

		[PrestaShopAttribute("id_product_attribute")]
		public PrestaShopString CombinationID { get { return _CombinationID; } }
		private PrestaShopString _CombinationID = new PrestaShopString();

		[PrestaShopAttribute("id_currency")]
		public PrestaShopString CurrencyID { get { return _CurrencyID; } }
		private PrestaShopString _CurrencyID = new PrestaShopString();

		[PrestaShopAttribute("id_country")]
		public PrestaShopString CountryID { get { return _CountryID; } }
		private PrestaShopString _CountryID = new PrestaShopString();

		[PrestaShopAttribute("id_group")]
		public PrestaShopString GroupID { get { return _GroupID; } }
		private PrestaShopString _GroupID = new PrestaShopString();

		[PrestaShopAttribute("id_customer")]
		public PrestaShopString CustomerID { get { return _CustomerID; } }
		private PrestaShopString _CustomerID = new PrestaShopString();

		[PrestaShopAttribute("id_specific_price_rule")]
		public PrestaShopString SpecificPriceRuleID { get { return _SpecificPriceRuleID; } }
		private PrestaShopString _SpecificPriceRuleID = new PrestaShopString();

		[PrestaShopAttribute("price")]
		public PrestaShopFloat Price { get { return _Price; } }
		private PrestaShopFloat _Price = new PrestaShopFloat();

		[PrestaShopAttribute("from_quantity")]
		public PrestaShopInt FromQuantity { get { return _FromQuantity; } }
		private PrestaShopInt _FromQuantity = new PrestaShopInt();

		[PrestaShopAttribute("reduction")]
		public PrestaShopFloat Reduction { get { return _Reduction; } }
		private PrestaShopFloat _Reduction = new PrestaShopFloat();

		[PrestaShopAttribute("reduction_tax")]
		public PrestaShopBool ReductionTax { get { return _ReductionTax; } }
		private PrestaShopBool _ReductionTax = new PrestaShopBool();

		[PrestaShopAttribute("reduction_type")]
		public PrestaShopString ReductionType { get { return _ReductionType; } }
		private PrestaShopString _ReductionType = new PrestaShopString();

		[PrestaShopAttribute("from")]
		public PrestaShopDateTime From { get { return _From; } }
		private PrestaShopDateTime _From = new PrestaShopDateTime();

		[PrestaShopAttribute("to")]
		public PrestaShopDateTime To { get { return _To; } }
		private PrestaShopDateTime _To = new PrestaShopDateTime();
		#endregion

		public override string OutsideType { get { return "specific_prices"; } }

		public SpecificPrice(PrestaShopWebService webService) : base(webService) { }

		/// <summary>
		/// Remet toutes les valeurs à celles d'un prix du magasin pour tous (panier, devise, pays, groupe,
		/// client et règle à 0, dès 1 pièce, prix de base gardé), y compris sur un prix rechargé pour être réutilisé.
		/// </summary>
		public void ScratchFromZero()
		{
			// Convert.ToString of the configured ShopID string returns that same text, so the shop
			// is "1" unless the site settings name another.
			ShopID.Value = System.Convert.ToString(WebService.Configuration._SpecificConfig.ShopID, System.Globalization.CultureInfo.InvariantCulture);
			// ProductID and CombinationID are reset to "0" along with the other scope IDs, so a
			// caller must assign them after this call; values set before it are overwritten.
			CartID.Value = "0";
			ProductID.Value = "0";
			CombinationID.Value = "0";
			CurrencyID.Value = "0";
			CountryID.Value = "0";
			GroupID.Value = "0";
			CustomerID.Value = "0";
			SpecificPriceRuleID.Value = "0";
			// Each assignment goes through the Value setter, which marks a field modified only
			// when its value differs, so on a reloaded price the fields already holding these
			// values stay unmodified.
			Price.Value = -1;
			FromQuantity.Value = 1;
			// With Reduction 0 and type "amount", the reset price carries no discount until a
			// caller sets one.
			Reduction.Value = 0;
			ReductionTax.Value = true;
			ReductionType.Value = "amount";
			From.Value = System.DateTime.MinValue;
			To.Value = System.DateTime.MinValue;
		}

		/// <summary>
		/// Labels by ID, since a specific price has no name of its own.
		/// </summary>
		public override string ToString() { return string.Format("Prix spécifique {0}", ID); }

		public override string PrestaShopNodeName { get { return "specific_price"; } }
	}
}
