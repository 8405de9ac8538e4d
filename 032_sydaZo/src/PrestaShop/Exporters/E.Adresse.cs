/*
 * Maps rows of the adresses table, each joined to one membre row, onto PrestaShop Address objects
 * that already exist there. The base exporter builds its query from GetSqlFields, GetSqlFrom and
 * the published filter, then calls OnFillItem for each row. The aliases listed in GetSqlFields are
 * the keys that OnFillItem reads back. The country goes through the shared country exporter, so
 * filling an address can push its country to PrestaShop first.
 */
using System;
using System.Collections.Generic;
using RepCommon;
using TemplateObjet.API;
using sydaZo.PrestaShop.Objects;


using sydaZo.PrestaShop.Exporters;

namespace sydaZo.PrestaShop.Exporters
{
	class EAdresse : PrestaShopExporter<Address>
	{
		protected override string AlternativeRefNameOnPrestaShop
		{
			get
			{
				return null;
			}
		}

		public override string ExporterName
		{
			get
			{
				return "adresses";
			}
		}

		public override string MapLocalName
		{
			get
			{
				return "adresse";
			}
		}

		public override string GetAlternativeReferenceFor(Address obj)
		{
			return null; // jamais de réf alternative pour les adresses ...
		}

		public EAdresse(PrestaShopWebService webService)
			: base(webService, true)
		{
		}

		protected override Address CreatePrestaShopObject()
		{
			return new Address(WebService);
		}

		protected override string GetSqlQueryFieldID()
		{
			return "a.no_adresses";
		}

		protected override string[] GetSqlQueryFieldLastModif()
		{
			return new string[] { "a.t_lastmodif" };
		}

		protected override string GetSqlFrom()
		{
			// An address with its own no_membre joins that member. One without joins the
			// lowest-numbered member whose familleclient points at this address, so a shared
			// family address still gets a name and a mail. If neither matches, the m columns are
			// NULL and the published filter drops the row.
			return @"adresses AS a 
                    LEFT JOIN membre AS m ON (
                        (a.no_membre IS NOT NULL AND m.no_membre = a.no_membre) 
                        OR 
                        (a.no_membre IS NULL AND m.no_membre IN (
                            SELECT MIN(no_membre) 
                            FROM membre 
                            LEFT JOIN familleclient ON (familleclient.no_familleclient = membre.no_familleclient) 
                            WHERE familleclient.no_adresses = a.no_adresses
                            )
                        )
                    )";
		}

		protected override IEnumerable<af> GetSqlFields()
		{
			return new af[]{
				new af("s_libelle","a.libelle"),
				new af("s_adresse1","a.adresse1"),
				new af("s_adresse2","a.adresse2"),
				new af("s_adresse3","a.adresse3"),
				new af("s_ville","a.ville"),
				new af("s_nom","m.nom"),
				new af("s_prenom","m.prenom"),
				new af("s_raisonsociale","a.raisonsociale"),
				new af("s_tel1","a.tel1"),
				new af("s_cp","a.code_postal"),
				new af("s_no_pays","a.no_pays"),
				new af("s_no_membre","m.no_membre")
			};
		}

		protected override string GetSqlWherePublished()
		{
			// Besides the mail rule, members in quarantine are excluded.
			return "m.quarantaine = 0 AND m.mail IS NOT NULL AND m.mail <> ''"; // Contrainte imposée par prestashop d'avoir un email sur le membre σ(-_-)
		}

		protected override bool OnFillItem(Address obj, WorkData data)
		{
			// New objects are refused, so addresses are filled only for PrestaShop objects that
			// already exist.
			if (obj.IsOnCreation)
			{
				return false;
			}
			else
			{
				// Alias falls back to the translated default label when libelle is null, then is
				// cut to 32 characters with a truncation glyph.
				obj.Alias.Value = FormatString.TruncateWithGlyph(FirstNotNull(GetStringData(data, "s_libelle"), LoadResources.LoadPack.Translate("Adresse par défaut")), 32);
				obj.Address1.Value = FormatString.UcFirst(GetStringData(data, "s_adresse1"));
				obj.Address2.Value = FormatString.UcFirst(GetStringData(data, "s_adresse2"));
				obj.City.Value = GetStringData(data, "s_ville").ToUpper();
				string nom = GetStringData(data, "s_nom");
				string prenom = GetStringData(data, "s_prenom");
				string rsoc = GetStringData(data, "s_raisonsociale");
				string nomprenom = nom + " " + prenom;
				// Company is kept only when it differs from both name orders. With nom DUPONT and
				// prenom Jean, raisonsociale "DUPONT Jean" gives an empty company, while "Acme"
				// gives ACME.
				if (nomprenom != rsoc && (prenom + " " + nom) != rsoc)
				{
					obj.Company.Value = rsoc.ToUpper();
				}
				else
				{
					obj.Company.Value = "";
				}
				obj.CountryID.Value = WebService.PaysExporter.AssureExistsOnPrestashopFor(GetNoData(data, "s_no_pays"));
				// Numbers of 16 characters or more are skipped, leaving whatever phone the object
				// already held.
				if (GetStringData(data, "s_tel1").Length < 16)
				{
					obj.Phone.Value = GetStringData(data, "s_tel1");
				}
				obj.PostCode.Value = GetStringData(data, "s_cp");
				obj.FirstName.Value = FormatString.UcWords(GetStringData(data, "s_prenom"));
				obj.LastName.Value = GetStringData(data, "s_nom").ToUpper();
				return true;
			}
		}
	}
}
