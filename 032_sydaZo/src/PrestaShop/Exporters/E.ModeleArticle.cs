/*
 * Turns each article of the reference store (NoMagasinRef) with a non-empty size label into its
 * own shop product. It keeps only articles whose article, variant and model are not quarantined
 * and whose variant is published on the configured site. Read joins the article to its variant,
 * level labels, size label, site publication and model. OnFillItem builds the name from the model
 * label plus level and size labels, and ComputeReference gives the matching reference. Brand and
 * category are ensured through the other exporters, and the price is the article's own price net
 * of tax.
 */
using System.Collections.Generic;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Unstrict method: each sellable article (size of a variant) is its own shop product, named after its
	/// model, levels and size, and matched by reference.
	/// </summary>
	class EModeleArticle : PrestaShopExporter<Product>
	{
		public EModeleArticle(PrestaShopWebService webService) : base(webService, true) { }

		public override string ExporterName { get { return "articles_produits"; } }

		public override string MapLocalName { get { return "article_produit"; } }

		protected override string AlternativeRefNameOnPrestaShop { get { return "reference"; } }

		public override string GetAlternativeReferenceFor(Product obj) { return obj.Reference.Value; }

		/// <summary>
		/// Both the lookup key and the stored Reference come from ComputeReference, so an unlinked
		/// article is found again on the shop by it.
		/// </summary>
		protected override string GetAlternativeRefFor(WorkData data) { return ComputeReference(data); }

		protected override Product CreatePrestaShopObject() { return new Product(WebService); }

		protected override string GetSqlQueryFieldID() { return "s.no_article"; }

		/// <summary>
		/// The mark is the greatest of the four dates, so a change to the article, its variant, its
		/// site publication or its model resends the article.
		/// </summary>
		protected override string[] GetSqlQueryFieldLastModif() { return new string[] { "s.t_lastmodif", "c.t_lastmodif", "sic.t_lastmodif", "m.t_lastmodif" }; }

		protected override IEnumerable<af> GetSqlFields()
		{
			var cfg = WebService.Configuration;
			// A level label is null when the variant's level number is 16384; GetStringData turns
			// it into "", so it is left out of the name and reference. m_no_categorie reads
			// no_categorie1 to no_categorie4 only for CategoryIndex 1 to 4, and otherwise a typed
			// NULL that is read as 0. s_tva is the rate, valid now, of the model's tax group for
			// the reference country.
			return new af[] {
				new af("m_code_modele", "m.code_modele"),
				new af("m_libelle", "m.libelle"),
				new af("m_no_marque", "m.no_marque"),
				new af("m_no_sous_famille", "m.no_sous_famille"),
				new af("m_no_categorie", cfg.Config.CategoryIndex > 0 && cfg.Config.CategoryIndex < 5 ? "m.no_categorie" + cfg.Config.CategoryIndex : "NULL::bigint"),
				new af("n1_libelle", "CASE WHEN c.no_niveau1 <> 16384 THEN n1.libelle END"),
				new af("n2_libelle", "CASE WHEN c.no_niveau2 <> 16384 THEN n2.libelle END"),
				new af("n3_libelle", "CASE WHEN c.no_niveau3 <> 16384 THEN n3.libelle END"),
				new af("n4_libelle", "CASE WHEN c.no_niveau4 <> 16384 THEN n4.libelle END"),
				new af("lt_libelle", "lt.libelle"),
				new af("s_pa", "s.pa"),
				new af("s_pv", "s.pva"),
				new af("s_tva", string.Format("SELECT tt.taux FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe AND t.ordre = 1 AND t.quarantaine = 0) " +
					"WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {0} AND t.no_groupe_taxe = m.no_groupe_taxe", cfg.NoPaysMagRef))
			};
		}

		protected override string GetSqlFrom()
		{
			// These are LEFT JOINs, but GetSqlWherePublished drops articles lacking a published
			// variant or a model, since comparisons with NULL fail.
			return string.Format(@"article AS s
                        LEFT JOIN critmod AS c ON (c.no_critmod = s.no_critmod)
                        LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = c.no_niveau1)
                        LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = c.no_niveau2)
                        LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = c.no_niveau3)
                        LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = c.no_niveau4)
                        LEFT JOIN libtaille AS lt ON (lt.no_libtaille = s.no_libtaille)
                        LEFT JOIN si_critmod AS sic ON (sic.no_critmod = c.no_critmod AND sic.no_si_site = {0})
                        LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)", WebService.Configuration.NoSite);
		}

		/// <summary>
		/// lt.libelle &lt;&gt; '' also excludes articles without a size label row; a "." size
		/// passes here but is skipped in the name.
		/// </summary>
		protected override string GetSqlWhere() { return string.Format("s.no_magasin = {0} AND lt.libelle <> ''", WebService.Configuration.NoMagasinRef); }

		protected override string GetSqlWherePublished() { return "s.quarantaine = 0 AND sic.published > 0 AND m.quarantaine = 0 AND c.quarantaine = 0"; }

		protected override bool OnFillItem(Product obj, WorkData data)
		{
			var cfg = WebService.Configuration;
			int langid = cfg._SpecificConfig.LangID;
			var nom = FirstNotNull(GetStringData(data, "m_libelle"), GetStringData(data, "m_code_modele"));
			foreach (var n in new[] { "n1_libelle", "n2_libelle", "n3_libelle", "n4_libelle", "lt_libelle" })
			{
				var l = GetStringData(data, n).Trim();
				// Example: label "Polo", level labels "Bleu" and ".", and size "M" give "Polo Bleu
				// M".
				if (l != "" && l != ".") nom += " " + l;
			}
			obj.Name.SetValue(langid, nom);
			obj.Reference.Value = ComputeReference(data);
			if (obj.IsOnCreation)
			{
				obj.LinkRewrite.SetValue(langid, SmartURLFrom(nom));
				// With AutoActiveOnStock set, a new product is created inactive.
				obj.Active.Value = (cfg._SpecificConfig.Options & PrestaShopSyncOptions.AutoActiveOnStock) == 0;
			}
			// The brand is exported first if it has no shop ID; if that fails, the manufacturer ID
			// is "0".
			if (GetNoData(data, "m_no_marque") != 0) obj.ManufacturerID.Value = WebService.MarqueExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_marque")) ?? "0";
			string categorie = null;
			// With SyncCategories, the category is the model's chosen category column when
			// CategoryIndex is 1 to 4, and otherwise its sub-family; either can be null.
			if ((cfg._SpecificConfig.Options & PrestaShopSyncOptions.SyncCategories) > 0)
				categorie = cfg.Config.CategoryIndex > 0 && cfg.Config.CategoryIndex < 5
					? WebService.CategorieNoExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_categorie"))
					: WebService.CategorieRFSExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_sous_famille"));
			// Without SyncCategories, or when the category cannot be exported, the configured root
			// category is used as default and association.
			if (categorie == null) categorie = cfg._SpecificConfig.RootCategoryID;
			obj.DefaultCategoryID.Value = categorie;
			obj.Associations.CategoriesID.AssureValue(categorie);
			// With s_pv 120 and s_tva 0.2, BasePrice = 120 / 1.2 = 100; with no tax row, s_tva is
			// 0 and the price is s_pv. Under DontManagePrice it is written only on creation.
			if ((cfg._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0 || obj.IsOnCreation)
				obj.BasePrice.Value = GetDecimalData(data, "s_pv") / (1 + GetDecimalData(data, "s_tva"));
			if ((cfg._SpecificConfig.Options & PrestaShopSyncOptions.PA) > 0) obj.PAHT.Value = GetDecimalData(data, "s_pa");
			return true;
		}
	}
}
