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

		[PrestaShopAttribute("price")]
		public PrestaShopFloat BasePrice { get { return _BasePrice; } }
		private PrestaShopFloat _BasePrice = new PrestaShopFloat();

		[PrestaShopAttribute("associations")]
		public ProductAssociations Associations { get { return _Associations; } }
		private ProductAssociations _Associations = new ProductAssociations();
		#endregion

		public override string OutsideType { get { return "products"; } }

		public Product(PrestaShopWebService webService) : base(webService) { }

		public override string ToString() { return string.Format("Produit {0}", ID); }

		public override string PrestaShopNodeName { get { return "product"; } }
	}
}
