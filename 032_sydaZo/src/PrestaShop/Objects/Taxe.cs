/*
 * Maps a tax resource, found under the "taxes" collection and written as a "taxe" element, with a
 * localized name and a float rate. ToString shows the name in the configured LangID language.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	public class Taxe : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("name")]
		public PrestaShopLocalizedString Name { get { return _Name; } }
		private PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();

		[PrestaShopAttribute("rate")]
		public PrestaShopFloat Rate { get { return _Rate; } }
		private PrestaShopFloat _Rate = new PrestaShopFloat();
		#endregion

		public override string OutsideType { get { return "taxes"; } }

		public Taxe(PrestaShopWebService webService) : base(webService) { }

		public override string ToString() { return string.Format("Taxe {0}", Name.GetValue(WebService.Configuration._SpecificConfig.LangID)); }

		public override string PrestaShopNodeName { get { return "taxe"; } }
	}
}
