/*
 * Maps the shop's address record to typed wrappers, one per XML element. PrestaShopMegaCache finds
 * these wrappers by reflection through the public properties and their PrestaShopAttribute names.
 * Each property is read-only and returns a wrapper created with the object, so values are changed
 * through the wrapper and never by assigning a new one. OutsideType gives the resource name, and
 * PrestaShopNodeName gives the element that holds one record.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Address record of the "addresses" resource.
	/// </summary>
	public class Address : PrestaShopXmlRestObject
	{
		#region properties
		/// <summary>
		/// PrestaShopMegaCache stores element names lowercased per type, so if two properties had
		/// names differing only in case, only one of them would stay bound.
		/// </summary>
		[PrestaShopAttribute("id_customer")]
		public PrestaShopString CustomerID { get { return _CustomerID; } }
		private PrestaShopString _CustomerID = new PrestaShopString();

		[PrestaShopAttribute("id_country")]
		public PrestaShopString CountryID { get { return _CountryID; } }
		private PrestaShopString _CountryID = new PrestaShopString();

		[PrestaShopAttribute("alias")]
		public PrestaShopString Alias { get { return _Alias; } }
		private PrestaShopString _Alias = new PrestaShopString();

		[PrestaShopAttribute("company")]
		public PrestaShopString Company { get { return _Company; } }
		private PrestaShopString _Company = new PrestaShopString();

		[PrestaShopAttribute("lastname")]
		public PrestaShopString LastName { get { return _LastName; } }
		private PrestaShopString _LastName = new PrestaShopString();

		[PrestaShopAttribute("firstname")]
		public PrestaShopString FirstName { get { return _FirstName; } }
		private PrestaShopString _FirstName = new PrestaShopString();

		[PrestaShopAttribute("address1")]
		public PrestaShopString Address1 { get { return _Address1; } }
		private PrestaShopString _Address1 = new PrestaShopString();

		[PrestaShopAttribute("address2")]
		public PrestaShopString Address2 { get { return _Address2; } }
		private PrestaShopString _Address2 = new PrestaShopString();

		[PrestaShopAttribute("postcode")]
		public PrestaShopString PostCode { get { return _PostCode; } }
		private PrestaShopString _PostCode = new PrestaShopString();

		[PrestaShopAttribute("city")]
		public PrestaShopString City { get { return _City; } }
		private PrestaShopString _City = new PrestaShopString();

		[PrestaShopAttribute("phone")]
		public PrestaShopString Phone { get { return _Phone; } }
		private PrestaShopString _Phone = new PrestaShopString();

		/// <summary>
		/// date_upd is the only attribute here with a third argument, true, the same argument
		/// Customer puts on its date_upd.
		/// </summary>
		[PrestaShopAttribute("date_upd", null, true)]
		public PrestaShopString SyncMark { get { return _SyncMark; } }
		private PrestaShopString _SyncMark = new PrestaShopString();
		#endregion

		public override string OutsideType { get { return "addresses"; } }

		public Address(PrestaShopWebService webService) : base(webService) { }

		/// <summary>
		/// The label shows the address alias; for example, alias Maison gives "Adresse Maison".
		/// </summary>
		public override string ToString() { return string.Format("Adresse {0}", Alias.Value); }

		public override string PrestaShopNodeName { get { return "address"; } }
	}
}
