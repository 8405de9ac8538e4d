/*
 * Maps one attribute group of the product_options resource to typed values: its group type and its
 * localized internal and public names. Each value object is created with the instance, so these
 * getters never return null, even before anything is loaded.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Attribute group of the "product_options" resource (size, each level...).
	/// </summary>
	public class ProductOption : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("group_type")]
		public PrestaShopString GroupType { get { return _GroupType; } }
		private PrestaShopString _GroupType = new PrestaShopString();

		[PrestaShopAttribute("name")]
		public PrestaShopLocalizedString Name { get { return _Name; } }
		private PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();

		[PrestaShopAttribute("public_name")]
		public PrestaShopLocalizedString PublicName { get { return _PublicName; } }
		private PrestaShopLocalizedString _PublicName = new PrestaShopLocalizedString();
		#endregion

		public override string OutsideType { get { return "product_options"; } }

		public ProductOption(PrestaShopWebService webService) : base(webService) { }

		/// <summary>
		/// Reads the name in the configured LangID, which is 1 unless the site settings name
		/// another language, so the label depends on the site reached through WebService.
		/// </summary>
		public override string ToString() { return string.Format("Attribut {0}", Name.GetValue(WebService.Configuration._SpecificConfig.LangID)); }

		public override string PrestaShopNodeName { get { return "product_option"; } }
	}
}
