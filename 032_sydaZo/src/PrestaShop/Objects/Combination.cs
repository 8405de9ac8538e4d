/*
 * Maps a shop combination, one variant of a product, linked to that product by id_product and
 * carrying its own reference, EAN13, prices and stock. Its associations list the option value IDs
 * and image IDs through CombinationAssociations. As in the other records, each property is a
 * read-only wrapper fixed at construction, so callers set values through it.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Combination record of the "combinations" resource: one size/colour of a product, with its option values and images.
	/// </summary>
	public class Combination : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("id_product")]
		public PrestaShopString ProductID { get { return _ProductID; } }
		private PrestaShopString _ProductID = new PrestaShopString();

		[PrestaShopAttribute("reference")]
		public PrestaShopString Reference { get { return _Reference; } }
		private PrestaShopString _Reference = new PrestaShopString();

		[PrestaShopAttribute("supplier_reference")]
		public PrestaShopString SupplierReference { get { return _SupplierReference; } }
		private PrestaShopString _SupplierReference = new PrestaShopString();

		[PrestaShopAttribute("ean13")]
		public PrestaShopString EAN13 { get { return _EAN13; } }
		private PrestaShopString _EAN13 = new PrestaShopString();

		/// <summary>
		/// wholesale_price binds to PAHT and price to PVHT, both PrestaShopFloat wrappers.
		/// </summary>
		[PrestaShopAttribute("wholesale_price")]
		public PrestaShopFloat PAHT { get { return _PAHT; } }
		private PrestaShopFloat _PAHT = new PrestaShopFloat();

		[PrestaShopAttribute("price")]
		public PrestaShopFloat PVHT { get { return _PVHT; } }
		private PrestaShopFloat _PVHT = new PrestaShopFloat();

		[PrestaShopAttribute("quantity")]
		public PrestaShopInt Quantity { get { return _Quantity; } }
		private PrestaShopInt _Quantity = new PrestaShopInt();

		[PrestaShopAttribute("minimal_quantity")]
		public PrestaShopInt MinimalQuantity { get { return _MinimalQuantity; } }
		private PrestaShopInt _MinimalQuantity = new PrestaShopInt();

		[PrestaShopAttribute("default_on")]
		public PrestaShopBool IsDefault { get { return _IsDefault; } }
		private PrestaShopBool _IsDefault = new PrestaShopBool();

		/// <summary>
		/// The associations element binds to a CombinationAssociations, whose ID lists are declared
		/// in its constructor: option values first, then images.
		/// </summary>
		[PrestaShopAttribute("associations")]
		public CombinationAssociations Associations { get { return _Associations; } }
		private CombinationAssociations _Associations = new CombinationAssociations();
		#endregion

		public override string OutsideType { get { return "combinations"; } }

		/// <summary>
		/// minimal_quantity starts at 1 instead of the wrapper's own initial value; field
		/// initializers run before this body, so they don't overwrite the assignment.
		/// </summary>
		public Combination(PrestaShopWebService webService) : base(webService) { _MinimalQuantity.Value = 1; }

		public override string ToString() { return string.Format("Déclinaison {0}", Reference.Value); }

		public override string PrestaShopNodeName { get { return "combination"; } }
	}
}
