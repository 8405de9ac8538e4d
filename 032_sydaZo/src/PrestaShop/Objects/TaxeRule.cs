/*
 * Maps a tax rule group resource, found under the "tax_rule_groups" collection and written as a
 * "tax_rule_group" element, with a plain name and an active flag. Loading, storing and listing all
 * come from PrestaShopXmlRestObject.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	public class TaxeRule : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("name")]
		public PrestaShopString Name { get { return _Name; } }
		private PrestaShopString _Name = new PrestaShopString();

		[PrestaShopAttribute("active")]
		public PrestaShopBool Active { get { return _Active; } }
		private PrestaShopBool _Active = new PrestaShopBool();
		#endregion

		public override string OutsideType { get { return "tax_rule_groups"; } }

		public TaxeRule(PrestaShopWebService webService) : base(webService) { }

		public override string ToString() { return string.Format("Groupe de taxes {0}", Name.Value); }

		public override string PrestaShopNodeName { get { return "tax_rule_group"; } }
	}
}
