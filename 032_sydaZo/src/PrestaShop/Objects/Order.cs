/*
 * Maps a shop order: customer ID, current state, payment label, dates, totals, carrier tax rate,
 * and its lines through associations. Dates are PrestaShopDateTime wrappers and amounts are
 * PrestaShopFloat wrappers; each property is read-only and returns the wrapper made with the
 * object. OutsideType "orders" names the resource, and node "order" names the element of one
 * record.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Order record of the "orders" resource; only its state is ever written back.
	/// </summary>
	public class Order : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("id_customer")]
		public PrestaShopString CustomerID { get { return _CustomerID; } }
		private PrestaShopString _CustomerID = new PrestaShopString();

		[PrestaShopAttribute("current_state")]
		public PrestaShopInt CurrentState { get { return _CurrentState; } }
		private PrestaShopInt _CurrentState = new PrestaShopInt();

		[PrestaShopAttribute("payment")]
		public PrestaShopString Payment { get { return _Payment; } }
		private PrestaShopString _Payment = new PrestaShopString();

		[PrestaShopAttribute("invoice_date")]
		public PrestaShopDateTime InvoiceDate { get { return _InvoiceDate; } }
		private PrestaShopDateTime _InvoiceDate = new PrestaShopDateTime();

		[PrestaShopAttribute("date_add")]
		public PrestaShopDateTime DateAdd { get { return _DateAdd; } }
		private PrestaShopDateTime _DateAdd = new PrestaShopDateTime();

		/// <summary>
		/// date_upd is a PrestaShopDateTime here, while Address and Customer keep their date_upd as
		/// a PrestaShopString named SyncMark.
		/// </summary>
		[PrestaShopAttribute("date_upd")]
		public PrestaShopDateTime DateUpdate { get { return _DateUpdate; } }
		private PrestaShopDateTime _DateUpdate = new PrestaShopDateTime();

		[PrestaShopAttribute("total_discounts")]
		public PrestaShopFloat TotalDiscounts { get { return _TotalDiscounts; } }
		private PrestaShopFloat _TotalDiscounts = new PrestaShopFloat();

		[PrestaShopAttribute("total_paid")]
		public PrestaShopFloat TotalPaid { get { return _TotalPaid; } }
		private PrestaShopFloat _TotalPaid = new PrestaShopFloat();

		[PrestaShopAttribute("total_shipping")]
		public PrestaShopFloat TotalShipping { get { return _TotalShipping; } }
		private PrestaShopFloat _TotalShipping = new PrestaShopFloat();

		[PrestaShopAttribute("carrier_tax_rate")]
		public PrestaShopFloat ShipTauxTaxe { get { return _ShipTauxTaxe; } }
		private PrestaShopFloat _ShipTauxTaxe = new PrestaShopFloat();

		[PrestaShopAttribute("total_wrapping")]
		public PrestaShopFloat TotalWrapping { get { return _TotalWrapping; } }
		private PrestaShopFloat _TotalWrapping = new PrestaShopFloat();

		/// <summary>
		/// The order lines come from the associations element into a PrestaShopOrderRows, which
		/// carries the third attribute argument true, as date_upd does in Address and Customer.
		/// </summary>
		[PrestaShopAttribute("associations", null, true)]
		public PrestaShopOrderRows OrderDetails { get { return _OrderDetails; } }
		private PrestaShopOrderRows _OrderDetails = new PrestaShopOrderRows();
		#endregion

		public override string OutsideType { get { return "orders"; } }

		public Order(PrestaShopWebService webService) : base(webService) { }

		/// <summary>
		/// The label uses the record ID; for example, ID 12 gives "Commande 12".
		/// </summary>
		public override string ToString() { return string.Format("Commande {0}", ID); }

		public override string PrestaShopNodeName { get { return "order"; } }
	}
}
