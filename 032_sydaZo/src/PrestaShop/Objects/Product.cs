/*
 * Maps a shop product: active flag, wholesale and base prices, localized name and URL part,
 * reference, and the manufacturer and default category IDs. Its associations hold the ID lists of
 * categories, combinations and images, declared in ProductAssociations. Each property returns a
 * wrapper made with the object, so values are set through that wrapper.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Product record of the "products" resource; its combinations and images are read from its associations.
	/// </summary>
	public class Product : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("active")]
		public PrestaShopBool Active { get { return _Active; } }
		private PrestaShopBool _Active = new PrestaShopBool();

		[PrestaShopAttribute("wholesale_price")]
		public PrestaShopFloat PAHT { get { return _PAHT; } }
		private PrestaShopFloat _PAHT = new PrestaShopFloat();

		/// <summary>
		/// The element price maps to BasePrice here but to PVHT in Combination.
		/// </summary>
		[PrestaShopAttribute("price")]
		public PrestaShopFloat BasePrice { get { return _BasePrice; } }
		private PrestaShopFloat _BasePrice = new PrestaShopFloat();

		[PrestaShopAttribute("name")]
		public PrestaShopLocalizedString Name { get { return _Name; } }
		private PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();

		[PrestaShopAttribute("link_rewrite")]
		public PrestaShopLocalizedString LinkRewrite { get { return _LinkRewrite; } }
		private PrestaShopLocalizedString _LinkRewrite = new PrestaShopLocalizedString();

		[PrestaShopAttribute("reference")]
		public PrestaShopString Reference { get { return _Reference; } }
		private PrestaShopString _Reference = new PrestaShopString();

		[PrestaShopAttribute("id_manufacturer")]
		public PrestaShopString ManufacturerID { get { return _ManufacturerID; } }
		private PrestaShopString _ManufacturerID = new PrestaShopString();

		[PrestaShopAttribute("id_category_default")]
		public PrestaShopString DefaultCategoryID { get { return _DefaultCategoryID; } }
		private PrestaShopString _DefaultCategoryID = new PrestaShopString();

		/// <summary>
		/// Combination IDs come from CombinationsID in these associations, and each Combination
		/// links back through its own id_product.
		/// </summary>
		[PrestaShopAttribute("associations")]
		public ProductAssociations Associations { get { return _Associations; } }
		private ProductAssociations _Associations = new ProductAssociations();
		#endregion

		public override string OutsideType { get { return "products"; } }

		public Product(PrestaShopWebService webService) : base(webService) { }

		/// <summary>
		/// The label uses the record ID rather than the localized name; for example, ID 42 gives
		/// "Produit 42".
		/// </summary>
		public override string ToString() { return string.Format("Produit {0}", ID); }

		public override string PrestaShopNodeName { get { return "product"; } }
	}
}
