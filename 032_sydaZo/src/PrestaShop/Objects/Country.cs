/*
 * Maps a shop country: its zone ID, ISO code, localized name, and four yes/no flags held in
 * PrestaShopBool wrappers. The properties are read-only wrappers created with the object and found
 * through their PrestaShopAttribute names.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Country record of the "countries" resource.
	/// </summary>
	public class Country : PrestaShopXmlRestObject
	{
		#region properties
		/// <summary>
		/// The zone is kept as an ID string, not as a linked object.
		/// </summary>
		[PrestaShopAttribute("id_zone")]
		public PrestaShopString ZoneID { get { return _ZoneID; } }
		private PrestaShopString _ZoneID = new PrestaShopString();

		[PrestaShopAttribute("iso_code")]
		public PrestaShopString IsoCode { get { return _IsoCode; } }
		private PrestaShopString _IsoCode = new PrestaShopString();

		[PrestaShopAttribute("active")]
		public PrestaShopBool Active { get { return _Active; } }
		private PrestaShopBool _Active = new PrestaShopBool();

		[PrestaShopAttribute("contains_states")]
		public PrestaShopBool ContainsStates { get { return _ContainsStates; } }
		private PrestaShopBool _ContainsStates = new PrestaShopBool();

		[PrestaShopAttribute("need_identification_number")]
		public PrestaShopBool NeedIdentificationNumber { get { return _NeedIdentificationNumber; } }
		private PrestaShopBool _NeedIdentificationNumber = new PrestaShopBool();

		[PrestaShopAttribute("display_tax_label")]
		public PrestaShopBool DisplayTaxLabel { get { return _DisplayTaxLabel; } }
		private PrestaShopBool _DisplayTaxLabel = new PrestaShopBool();

		/// <summary>
		/// name is a PrestaShopLocalizedString, so its value is read and written per language ID
		/// with GetValue and SetValue, as Category does.
		/// </summary>
		[PrestaShopAttribute("name")]
		public PrestaShopLocalizedString Name { get { return _Name; } }
		private PrestaShopLocalizedString _Name = new PrestaShopLocalizedString();
		#endregion

		public override string OutsideType { get { return "countries"; } }

		public Country(PrestaShopWebService webService) : base(webService) { }

		/// <summary>
		/// The label uses the ISO code rather than the localized name; for example, iso_code FR
		/// gives "Pays FR".
		/// </summary>
		public override string ToString() { return string.Format("Pays {0}", IsoCode.Value); }

		public override string PrestaShopNodeName { get { return "country"; } }
	}
}
