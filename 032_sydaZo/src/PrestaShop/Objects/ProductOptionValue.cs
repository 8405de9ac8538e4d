/*
 * Maps one attribute value of the product_option_values resource: the ID of the group it belongs
 * to, held as text, and its localized name.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Attribute value of the "product_option_values" resource, in its group (id_attribute_group).
	/// </summary>
	public class ProductOptionValue : PrestaShopXmlRestObject
	{
		#region properties
		/// <summary>
		/// Links the value to its ProductOption group through that group's ID, kept as a string
		/// like every other ID here.
		/// </summary>
		[PrestaShopAttribute("id_attribute_group")]
		public PrestaShopString GroupID { get { return _GroupID; } }
		private PrestaShopString _GroupID = new PrestaShopString();

		[PrestaShopAttribute("name")]
		public PrestaShopLocalizedString Name { get { return _Name; } }
		private PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();
		#endregion

		public override string OutsideType { get { return "product_option_values"; } }

		public ProductOptionValue(PrestaShopWebService webService) : base(webService) { }

		public override string ToString() { return string.Format("Valeur d'attribut {0}", Name.GetValue(WebService.Configuration._SpecificConfig.LangID)); }

		public override string PrestaShopNodeName { get { return "product_option_value"; } }
	}
}
