/*
 * Maps one supplier of the suppliers resource to its plain, non-localized name and its active
 * flag. ToString shows that name.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Supplier record of the "suppliers" resource.
	/// </summary>
	public class Supplier : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("name")]
		public PrestaShopString Name { get { return _Name; } }
		private PrestaShopString _Name = new PrestaShopString();

		/// <summary>
		/// Active is changed through Value like the other fields, so it is flagged modified only on
		/// a real change.
		/// </summary>
		[PrestaShopAttribute("active")]
		public PrestaShopBool Active { get { return _Active; } }
		private PrestaShopBool _Active = new PrestaShopBool();
		#endregion

		public override string OutsideType { get { return "suppliers"; } }

		public Supplier(PrestaShopWebService webService) : base(webService) { }

		public override string ToString() { return string.Format("Fournisseur {0}", Name.Value); }

		public override string PrestaShopNodeName { get { return "supplier"; } }
	}
}
