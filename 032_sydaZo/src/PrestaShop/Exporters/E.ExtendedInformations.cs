/*
 * Exports local records as PrestaShop categories placed under one parent category per information
 * type. The base class resolves that parent once, in its constructor. It uses the parent both to
 * place new categories and to accept a name match only when the match sits under it. Subclasses
 * supply just the query and the mapping names, as the season exporter does for seasons used by
 * published models.
 */
using System;
using System.Text;
using System.Collections.Generic;
using TemplateObjet.API;
using System.Data;
using sydaZo.PrestaShop.Objects;
using LoadResources;

using sydaZo.PrestaShop.Exporters;

namespace sydaZo.PrestaShop.Exporters
{
	abstract class EInfosEtenduesBase : PrestaShopExporter<Category>
	{
		string parentCategoryID = "";

		protected override string AlternativeRefNameOnPrestaShop
		{
			get
			{
				return "name";
			}
		}

		public override string GetAlternativeReferenceFor(Category obj)
		{
			return obj.Name.GetValue(WebService.Configuration.Config.LangID);
		}

		protected override Category CreatePrestaShopObject()
		{
			return new Category(WebService);
		}

		protected override string GetAlternativeRefFor(WorkData data)
		{
			return GetStringData(data, "libelle");
		}

		protected override bool CheckIfAlternativeIsRight(Category obj, WorkData data)
		{
			// A category found by name is reused only when its parent is this exporter's parent,
			// so equal names in other branches are not taken.
			return obj.ParentCategoryID.Value == parentCategoryID;
		}

		protected override bool OnFillItem(Category obj, WorkData data)
		{

			int langid = WebService.Configuration._SpecificConfig.LangID;

			obj.Name.SetValue(langid, FirstNotNull(GetStringData(data, "libelle"), "catégorie sans nom"));

			// New categories start inactive under the parent, with a URL slug built from the name;
			// existing ones only get their name refreshed.
			if (obj.IsOnCreation)
			{
				obj.Active.Value = false;
				obj.ParentCategoryID.Value = parentCategoryID;
				obj.LinkRewrite.SetValue(langid, SmartURLFrom(obj.Name.GetValue(langid)));
			}
			return true;
		}

		public EInfosEtenduesBase(string information, PrestaShopWebService webService)
			: base(webService, true)
		{
			// The first two characters of information are the number passed to the
			// extended-information exporter, so "02Saisons" gives 2. A shorter or non-numeric
			// prefix throws.
			parentCategoryID = webService.InformationsEtendues.AssureExistsOnPrestashopFor(Convert.ToInt32(information.Substring(0, 2)));
		}
	}

	class EInfosEtenduesSaison : EInfosEtenduesBase
	{

		public override string ExporterName
		{
			get
			{
				return "ex_saisons";
			}
		}

		public override string MapLocalName
		{
			get
			{
				return "saison";
			}
		}

		protected override string GetSqlQueryFieldID()
		{
			return "s.no_saison";
		}

		protected override string[] GetSqlQueryFieldLastModif()
		{
			return new string[] { "s.t_lastmodif" };
		}

		protected override IEnumerable<af> GetSqlFields()
		{
			return new af[]{
				new af("libelle","s.libelle")
			};
		}

		/// <summary>
		/// Only seasons referenced by a model published on the site are exported.
		/// </summary>
		protected override string GetSqlWherePublished()
		{
			StringBuilder tmp = new StringBuilder();
			tmp.Append("s.no_saison IN (");
			tmp.Append(EModele.GetModelePublishedQuery(WebService.Configuration.NoSite, "_c.no_saison"));
			tmp.Append(")");
			return tmp.ToString();
		}

		protected override string GetSqlFrom()
		{
			return @"saison AS s";
		}

		public EInfosEtenduesSaison(PrestaShopWebService webService)
			: base("02Saisons", webService)
		{
		}
	}
}
