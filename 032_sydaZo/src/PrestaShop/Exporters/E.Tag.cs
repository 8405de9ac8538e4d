using System.Collections.Generic;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Exporte les thèmes des modèles publiés sur le site comme mots-clés de la boutique (dans sa langue),
	/// rapprochés par leur nom.
	/// </summary>
	class ETag : PrestaShopExporter<Tag>
	{
		public override string ExporterName { get { return "mots-clés"; } }

		public override string MapLocalName { get { return "theme"; } }

		protected override string AlternativeRefNameOnPrestaShop { get { return "name"; } }

		public override string GetAlternativeReferenceFor(Tag obj) { return obj.Name.Value; }

		protected override string GetAlternativeRefFor(WorkData data) { return GetStringData(data, "libelle"); }

		public ETag(PrestaShopWebService webService) : base(webService, true) { }

		protected override Tag CreatePrestaShopObject() { return new Tag(WebService); }

		protected override string GetSqlQueryFieldID() { return "th.no_theme"; }

		protected override string[] GetSqlQueryFieldLastModif() { return new string[0]; }

		protected override IEnumerable<af> GetSqlFields() { return new af[] { new af("libelle", "th.libelle") }; }

		protected override string GetSqlFrom() { return "theme AS th"; }

		/// <summary>
		/// Les thèmes d'au moins un modèle dont une déclinaison est publiée sur le site.
		/// </summary>
		protected override string GetSqlWherePublished()
		{
			return string.Format("th.no_theme IN (SELECT _tm.no_theme FROM thememodele AS _tm JOIN critmod AS _c ON (_c.no_modele = _tm.no_modele) " +
				"JOIN si_critmod AS _sic ON (_sic.no_critmod = _c.no_critmod AND _sic.no_si_site = {0}) WHERE _sic.published > 0 AND _c.quarantaine = 0)", WebService.Configuration.NoSite);
		}

		protected override bool OnFillItem(Tag obj, WorkData data)
		{
			var nom = GetStringData(data, "libelle").Trim();
			if (nom == "") return false;
			obj.Name.Value = nom;
			obj.LangID.Value = WebService.Configuration.Config.LangID.ToString();
			return true;
		}
	}
}
