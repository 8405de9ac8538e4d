/*
 * Maps one order line: quantity, product price, percentage and amount reductions, EAN and supplier
 * reference, tax rate, and taxes through OrderDetailAssociations. Each property is a read-only
 * wrapper created with the object and bound by reflection through its PrestaShopAttribute name.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Order line of the "order_details" resource.
	/// </summary>
	public class OrderDetail : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("product_quantity")]
		public PrestaShopInt ProductQty { get { return _ProductQty; } }
		private PrestaShopInt _ProductQty = new PrestaShopInt();

		[PrestaShopAttribute("product_price")]
		public PrestaShopFloat ProductPrice { get { return _ProductPrice; } }
		private PrestaShopFloat _ProductPrice = new PrestaShopFloat();

		[PrestaShopAttribute("reduction_percent")]
		public PrestaShopFloat ReductionPercent { get { return _ReductionPercent; } }
		private PrestaShopFloat _ReductionPercent = new PrestaShopFloat();

		[PrestaShopAttribute("reduction_amount")]
		public PrestaShopFloat ReductionAmount { get { return _ReductionAmount; } }
		private PrestaShopFloat _ReductionAmount = new PrestaShopFloat();

		[PrestaShopAttribute("product_ean13")]
		public PrestaShopString CodeEAN { get { return _CodeEAN; } }
		private PrestaShopString _CodeEAN = new PrestaShopString();

		[PrestaShopAttribute("product_supplier_reference")]
		public PrestaShopString ProductSupplierReference { get { return _ProductSupplierReference; } }
		private PrestaShopString _ProductSupplierReference = new PrestaShopString();

		[PrestaShopAttribute("tax_rate")]
		public PrestaShopFloat TauxTaxes { get { return _TauxTaxes; } }
		private PrestaShopFloat _TauxTaxes = new PrestaShopFloat();

		/// <summary>
		/// This is the only attribute here with a second argument, "1.5". PrestaShopMegaCache binds
		/// a property only when its attribute IsAvailableFor the web service version; otherwise it
		/// lists the element among those not to send back.
		/// </summary>
		[PrestaShopAttribute("total_price_tax_incl", "1.5")]
		public PrestaShopFloat PVTTTC { get { return _PVTTTC; } }
		private PrestaShopFloat _PVTTTC = new PrestaShopFloat();

		/// <summary>
		/// Taxes are read as IDs through OrderDetailAssociations, which declares them as taxes/tax.
		/// </summary>
		[PrestaShopAttribute("associations")]
		public OrderDetailAssociations Associations { get { return _Associations; } }
		private OrderDetailAssociations _Associations = new OrderDetailAssociations();
		#endregion

		public override string OutsideType { get { return "order_details"; } }

		public OrderDetail(PrestaShopWebService webService) : base(webService) { }

		/// <summary>
		/// The label uses the record ID; for example, ID 5 gives "Ligne de commande 5".
		/// </summary>
		public override string ToString() { return string.Format("Ligne de commande {0}", ID); }

		public override string PrestaShopNodeName { get { return "order_detail"; } }
	}
}
