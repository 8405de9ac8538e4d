/*
 * Maps a shop customer: gender ID, names, email, newsletter and active flags, and date_upd. As in
 * the other records, each property returns a wrapper made with the object and is bound by
 * reflection through its PrestaShopAttribute name.
 */
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Customer record of the "customers" resource; SyncMark is its last change date as sent by the shop.
	/// </summary>
	public class Customer : PrestaShopXmlRestObject
	{
		#region properties
		[PrestaShopAttribute("id_gender")]
		public PrestaShopString GenderID { get { return _GenderID; } }
		private PrestaShopString _GenderID = new PrestaShopString();

		[PrestaShopAttribute("lastname")]
		public PrestaShopString LastName { get { return _LastName; } }
		private PrestaShopString _LastName = new PrestaShopString();

		[PrestaShopAttribute("firstname")]
		public PrestaShopString FirstName { get { return _FirstName; } }
		private PrestaShopString _FirstName = new PrestaShopString();

		[PrestaShopAttribute("email")]
		public PrestaShopString Email { get { return _Email; } }
		private PrestaShopString _Email = new PrestaShopString();

		/// <summary>
		/// newsletter and active are PrestaShopBool wrappers, set through their Value like the
		/// other flags.
		/// </summary>
		[PrestaShopAttribute("newsletter")]
		public PrestaShopBool Newsletter { get { return _Newsletter; } }
		private PrestaShopBool _Newsletter = new PrestaShopBool();

		[PrestaShopAttribute("active")]
		public PrestaShopBool Active { get { return _Active; } }
		private PrestaShopBool _Active = new PrestaShopBool();

		/// <summary>
		/// date_upd is kept as a PrestaShopString, not as a PrestaShopDateTime as in Order, so it
		/// is held as text.
		/// </summary>
		[PrestaShopAttribute("date_upd", null, true)]
		public PrestaShopString SyncMark { get { return _SyncMark; } }
		private PrestaShopString _SyncMark = new PrestaShopString();
		#endregion

		public override string OutsideType { get { return "customers"; } }

		public Customer(PrestaShopWebService webService) : base(webService) { }

		/// <summary>
		/// The label uses the email rather than the ID or the names.
		/// </summary>
		public override string ToString() { return string.Format("Client {0}", Email.Value); }

		public override string PrestaShopNodeName { get { return "customer"; } }
	}
}
