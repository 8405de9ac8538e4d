/*
 * Maps one keyword of the tags resource. Unlike the localized names of the other objects, each tag
 * holds a single plain name together with the ID of its language, kept as text.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Mot-clé de la ressource « tags » : un nom dans une langue de la boutique.
	/// </summary>
	public class Tag : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("id_lang")]
		public PrestaShopString LangID { get { return _LangID; } }
		private PrestaShopString _LangID = new PrestaShopString();

		[PrestaShopAttribute("name")]
		public PrestaShopString Name { get { return _Name; } }
		private PrestaShopString _Name = new PrestaShopString();
		#endregion

		public override string OutsideType { get { return "tags"; } }

		public Tag(PrestaShopWebService webService) : base(webService) { }

		/// <summary>
		/// Labels by name only, so the same word in two languages prints alike.
		/// </summary>
		public override string ToString() { return string.Format("Mot-clé {0}", Name.Value); }

		public override string PrestaShopNodeName { get { return "tag"; } }
	}
}
