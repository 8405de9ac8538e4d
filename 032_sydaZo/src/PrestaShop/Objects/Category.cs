/*
 * Maps the shop's category record. Name, URL part and description are held per language, and the
 * parent is kept as an ID string. EInfosEtendues fills such records and sets the parent, inactive
 * state and URL part only when creating one.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Category record of the "categories" resource: name, parent, depth and URL part.
	/// </summary>
	public class Category : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("name")]
		public PrestaShopLocalizedString Name { get { return _Name; } }
		private PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();

		[PrestaShopAttribute("active")]
		public PrestaShopBool Active { get { return _Active; } }
		private PrestaShopBool _Active = new PrestaShopBool();

		/// <summary>
		/// EInfosEtendues compares this string with the root category ID to decide whether to
		/// accept a category it found by name.
		/// </summary>
		[PrestaShopAttribute("id_parent")]
		public PrestaShopString ParentCategoryID { get { return _ParentCategoryID; } }
		private PrestaShopString _ParentCategoryID = new PrestaShopString();

		/// <summary>
		/// level_depth carries a third attribute argument, true, like date_upd in Address and
		/// Customer.
		/// </summary>
		[PrestaShopAttribute("level_depth", null, true)]
		public PrestaShopInt LevelDepth { get { return _LevelDepth; } }
		private PrestaShopInt _LevelDepth = new PrestaShopInt();

		[PrestaShopAttribute("link_rewrite")]
		public PrestaShopLocalizedString LinkRewrite { get { return _LinkRewrite; } }
		private PrestaShopLocalizedString _LinkRewrite = new PrestaShopLocalizedString();

		[PrestaShopAttribute("description")]
		public PrestaShopLocalizedString Description { get { return _Description; } }
		private PrestaShopLocalizedString _Description = new PrestaShopLocalizedString();
		#endregion

		public override string OutsideType { get { return "categories"; } }

		public Category(PrestaShopWebService webService) : base(webService) { }

		/// <summary>
		/// The label uses the name in the language given by _SpecificConfig.LangID; for example,
		/// the name "Saisons" in that language gives "Catégorie Saisons".
		/// </summary>
		public override string ToString() { return string.Format("Catégorie {0}", Name.GetValue(WebService.Configuration._SpecificConfig.LangID)); }

		public override string PrestaShopNodeName { get { return "category"; } }
	}
}
