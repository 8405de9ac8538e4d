using System.Collections.Generic;
using RepCommon;
using TemplateObjet.API;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Sends member changes (name, mail, title, mailing choice) to the shop customers they are mapped to;
	/// customers are created on the shop only by the shop itself, then imported.
	/// </summary>
	class ECustomer : PrestaShopExporter<Customer>
	{
		public override string ExporterName { get { return "clients"; } }

		public override string MapLocalName { get { return "clients"; } }

		protected override string AlternativeRefNameOnPrestaShop { get { return null; } }

		public override string GetAlternativeReferenceFor(Customer obj) { return null; }

		public ECustomer(PrestaShopWebService webService) : base(webService, true) { }

		protected override Customer CreatePrestaShopObject() { return new Customer(WebService); }

		protected override string GetSqlQueryFieldID() { return "m.no_membre"; }

		protected override string[] GetSqlQueryFieldLastModif() { return new string[] { "m.t_lastmaj" }; }

		protected override IEnumerable<af> GetSqlFields()
		{
			return new af[] {
				new af("s_nom", "m.nom"),
				new af("s_prenom", "m.prenom"),
				new af("s_mail", "m.mail"),
				new af("s_sexe", "m.sexe"),
				new af("s_flag", "m.flag")
			};
		}

		protected override string GetSqlFrom() { return "membre AS m"; }

		protected override string GetSqlWherePublished()
		{
			// The shop requires an email on each customer.
			return "m.quarantaine = 0 AND m.mail IS NOT NULL AND m.mail <> ''";
		}

		protected override bool OnFillItem(Customer obj, WorkData data)
		{
			if (obj.IsOnCreation) return false;
			obj.LastName.Value = GetStringData(data, "s_nom").ToUpper();
			obj.FirstName.Value = FormatString.UcWords(GetStringData(data, "s_prenom"));
			obj.Email.Value = GetStringData(data, "s_mail").Trim().ToLower();
			// Gender 2 is Mme on the shop, 1 M.; an undefined sex keeps the shop's value.
			int sexe;
			if (int.TryParse(GetStringData(data, "s_sexe"), out sexe))
			{
				if (sexe == (int)Sexe.Femme) obj.GenderID.Value = "2";
				else if (sexe == (int)Sexe.Homme) obj.GenderID.Value = "1";
			}
			obj.Newsletter.Value = (TypeMailingMembre)(GetIntData(data, "s_flag") & 7) == TypeMailingMembre.MailingPerso;
			return true;
		}
	}
}
