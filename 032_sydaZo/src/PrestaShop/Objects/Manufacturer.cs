/*
 * Maps a manufacturer resource of the PrestaShop web service onto typed properties, each tagged
 * with the XML element name it is read from and written to. The inherited PrestaShopXmlRestObject
 * code loads, exports and stores these properties through the property table that
 * PrestaShopMegaCache returns for this type, so the class itself only declares fields and names.
 */
using LoadResources;
using TemplateObjet;
using NetworkLayer.Utilitaires;
using sydaZo.PrestaShop.Types;
using sydaZo.PrestaShop;

namespace sydaZo.PrestaShop.Objects
{
	public class Manufacturer : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("name")]
		public PrestaShopString Name { get { return _Name; } }
		/// <summary>
		/// Each backing field is created up front because ExportToXml calls WriteTo on every
		/// writable property value without a null check.
		/// </summary>
		private PrestaShopString _Name = new PrestaShopString();

		[PrestaShopAttribute("active")]
		public PrestaShopBool Active { get { return _Active; } }
		private PrestaShopBool _Active = new PrestaShopBool();

		[PrestaShopAttribute("link_rewrite", null, true)]
		public PrestaShopString LinkRewrite { get { return _LinkRewrite; } }
		private PrestaShopString _LinkRewrite = new PrestaShopString();

		[PrestaShopAttribute("meta_title")]
		public PrestaShopLocalizedString MetaTitle { get { return _MetaTitle; } }
		private PrestaShopLocalizedString _MetaTitle = new PrestaShopLocalizedString();

		[PrestaShopAttribute("meta_description")]
		public PrestaShopLocalizedString MetaDescription { get { return _MetaDescription; } }
		private PrestaShopLocalizedString _MetaDescription = new PrestaShopLocalizedString();

		[PrestaShopAttribute("description")]
		public PrestaShopLocalizedString Description { get { return _Description; } }
		private PrestaShopLocalizedString _Description = new PrestaShopLocalizedString();
		#endregion

		/// <summary>
		/// Used as the URL segment: with ID "7" the resource URL is the configured base URL
		/// followed by "manufacturers/7/".
		/// </summary>
		public override string OutsideType { get { return "manufacturers"; } }

		public Manufacturer(PrestaShopWebService webService) :base(webService) { }

		public override string ToString() { return string.Format("Marque {0}", Name.Value); }

		/// <summary>
		/// Element name that ExportToXml writes directly inside the &lt;prestashop&gt; root.
		/// </summary>
		public override string PrestaShopNodeName { get { return "manufacturer"; } }
	}
}
