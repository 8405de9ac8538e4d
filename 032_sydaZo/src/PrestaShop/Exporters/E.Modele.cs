using System.Collections.Generic;
using sydaZo.PrestaShop.Objects;
using sydaZo.PrestaShop.Types;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Exports published models as shop products: all of them (Normal), or only those with one published
	/// reference (OneReferenceOnly, sold as a simple product at the reference's price) or several
	/// (MultiReferenceOnly, priced by their combinations). Matched by reference (model code).
	/// </summary>
	class EModele : PrestaShopExporter<Product>
	{
		public enum Mode { Normal, OneReferenceOnly, MultiReferenceOnly }

		readonly Mode _Mode;

		public EModele(PrestaShopWebService webService, Mode mode) : base(webService, true) { _Mode = mode; }

		public override string ExporterName { get { return "modeles_" + _Mode.ToString().ToLower(); } }

		public override string MapLocalName { get { return _Mode == Mode.OneReferenceOnly ? "modele_simple" : "modele"; } }

		protected override string AlternativeRefNameOnPrestaShop { get { return "reference"; } }

		public override string GetAlternativeReferenceFor(Product obj) { return obj.Reference.Value; }

		protected override string GetAlternativeRefFor(WorkData data) { return GetStringData(data, "m_code_modele"); }

		protected override Product CreatePrestaShopObject() { return new Product(WebService); }

		protected override string GetSqlQueryFieldID() { return "m.no_modele"; }

		protected override string[] GetSqlQueryFieldLastModif() { return new string[] { "m.t_lastmodif", "sim.t_lastmodif" }; }

		protected override IEnumerable<af> GetSqlFields()
		{
			var cfg = WebService.Configuration;
			return new af[] {
				new af("m_code_modele", "m.code_modele"),
				new af("m_libelle", "m.libelle"),
				new af("m_no_marque", "m.no_marque"),
				new af("m_no_sous_famille", "m.no_sous_famille"),
				new af("m_no_categorie", cfg.Config.CategoryIndex > 0 && cfg.Config.CategoryIndex < 5 ? "m.no_categorie" + cfg.Config.CategoryIndex : "NULL::bigint"),
				new af("s_pv", string.Format("SELECT MAX(a.pva) FROM article AS a JOIN critmod AS ac ON (ac.no_critmod = a.no_critmod) WHERE ac.no_modele = m.no_modele AND a.no_magasin = {0} AND a.quarantaine = 0", cfg.NoMagasinRef)),
				new af("s_pa", string.Format("SELECT MAX(a.pa) FROM article AS a JOIN critmod AS ac ON (ac.no_critmod = a.no_critmod) WHERE ac.no_modele = m.no_modele AND a.no_magasin = {0} AND a.quarantaine = 0", cfg.NoMagasinRef)),
				new af("s_tva", string.Format("SELECT tt.taux FROM tauxtaxe AS tt LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe AND t.ordre = 1 AND t.quarantaine = 0) " +
					"WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {0} AND t.no_groupe_taxe = m.no_groupe_taxe", cfg.NoPaysMagRef))
			};
		}

		protected override string GetSqlFrom()
		{
			return string.Format("modele AS m LEFT JOIN si_modele AS sim ON (sim.no_modele = m.no_modele AND sim.no_si_site = {0})", WebService.Configuration.NoSite);
		}

		protected override string GetSqlWherePublished()
		{
			var noSite = WebService.Configuration.NoSite;
			var where = string.Format("m.quarantaine = 0 AND m.no_modele IN ({0})", GetModelePublishedQuery(noSite, "_c.no_modele"));
			if (_Mode == Mode.OneReferenceOnly) where += " AND " + GetModeleNbRefsSqlField(noSite, "m.no_modele") + " = 1";
			else if (_Mode == Mode.MultiReferenceOnly) where += " AND " + GetModeleNbRefsSqlField(noSite, "m.no_modele") + " > 1";
			return where;
		}

		protected override bool OnFillItem(Product obj, WorkData data)
		{
			var cfg = WebService.Configuration;
			int langid = cfg._SpecificConfig.LangID;
			obj.Name.SetValue(langid, FirstNotNull(GetStringData(data, "m_libelle"), GetStringData(data, "m_code_modele")));
			obj.Reference.Value = GetStringData(data, "m_code_modele");
			if (obj.IsOnCreation)
			{
				obj.LinkRewrite.SetValue(langid, SmartURLFrom(obj.Name.GetValue(langid)));
				// With activation by stock, a new product waits for stock to be shown.
				obj.Active.Value = (cfg._SpecificConfig.Options & PrestaShopSyncOptions.AutoActiveOnStock) == 0;
			}
			if (GetNoData(data, "m_no_marque") != 0) obj.ManufacturerID.Value = WebService.MarqueExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_marque")) ?? "0";

			string categorie = null;
			if ((cfg._SpecificConfig.Options & PrestaShopSyncOptions.SyncCategories) > 0)
				categorie = cfg.Config.CategoryIndex > 0 && cfg.Config.CategoryIndex < 5
					? WebService.CategorieNoExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_categorie"))
					: WebService.CategorieRFSExporter.AssureExistsOnPrestashopFor(GetNoData(data, "m_no_sous_famille"));
			if (categorie == null) categorie = cfg._SpecificConfig.RootCategoryID;
			obj.DefaultCategoryID.Value = categorie;
			obj.Associations.CategoriesID.AssureValue(categorie);

			// A product with combinations is priced by them; a simple product carries its reference's price.
			if (_Mode == Mode.OneReferenceOnly)
			{
				if ((cfg._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0 || obj.IsOnCreation)
					obj.BasePrice.Value = GetDecimalData(data, "s_pv") / (1 + GetDecimalData(data, "s_tva"));
				if ((cfg._SpecificConfig.Options & PrestaShopSyncOptions.PA) > 0)
					obj.PAHT.Value = GetDecimalData(data, "s_pa");
			}
			else if (obj.IsOnCreation) obj.BasePrice.Value = 0;
			return true;
		}

		#region Outils partagés
		/// <summary>
		/// « SELECT field » over the published, non-quarantined variants (_c) of the site and their
		/// models (_m).
		/// </summary>
		public static string GetModelePublishedQuery(long noSite, string field)
		{
			return string.Format("SELECT {1} FROM critmod AS _c JOIN modele AS _m ON (_m.no_modele = _c.no_modele) " +
				"JOIN si_critmod AS _sic ON (_sic.no_critmod = _c.no_critmod AND _sic.no_si_site = {0}) " +
				"WHERE _sic.published > 0 AND _c.quarantaine = 0 AND _m.quarantaine = 0", noSite, field);
		}

		/// <summary>
		/// Sub-query counting the published references (variants) of the model in modeleField.
		/// </summary>
		public static string GetModeleNbRefsSqlField(long noSite, string modeleField)
		{
			return string.Format("(SELECT COUNT(*) FROM critmod AS _rc JOIN si_critmod AS _rsic ON (_rsic.no_critmod = _rc.no_critmod AND _rsic.no_si_site = {0}) " +
				"WHERE _rc.no_modele = {1} AND _rc.quarantaine = 0 AND _rsic.published > 0)", noSite, modeleField);
		}

		/// <summary>
		/// Links a product or combination to the bridge's supplier with its reference and purchase price.
		/// </summary>
		public static void CreateSupplierLinkFor(PrestaShopWebService webService, string reference, decimal pa, string productID, string combinationID)
		{
			var link = new ProductSupplier(webService);
			link.ProductID.Value = productID;
			link.CombinationID.Value = combinationID ?? "0";
			link.SupplierID.Value = webService.Configuration.PrestaShopSupplierID;
			link.CurrencyID.Value = "0";
			link.Reference.Value = reference;
			link.PriceTE.Value = pa;
			link.Store();
		}

		/// <summary>
		/// Updates the bridge supplier's link of the product or combination, creating it when missing.
		/// </summary>
		public static void ChangeSupplierInfoFor(PrestaShopWebService webService, string reference, decimal pa, string productID, string combinationID)
		{
			var link = new ProductSupplier(webService);
			bool found = false;
			link.ForEach(delegate ()
			{
				if (found) return;
				found = true;
				link.Reference.Value = reference;
				link.PriceTE.Value = pa;
				link.Store();
			}, new IFilter[] { new FilterRange("id_product", productID), new FilterRange("id_product_attribute", combinationID ?? "0"), new FilterRange("id_supplier", webService.Configuration.PrestaShopSupplierID) });
			if (!found) CreateSupplierLinkFor(webService, reference, pa, productID, combinationID);
		}

		/// <summary>
		/// Gives a combination the product images of its variant's photo sequence: each photo of photos
		/// whose shop image (mapping "photos") belongs to the product is associated, the others removed.
		/// </summary>
		public static void ExportCombinationsPhotos(PrestaShopWebService webService, string productID, List<string> productImages, PrestaShopIDList combinationImages, long noSequencePhoto, List<long> photos)
		{
			var map = webService.Mappage.GetCategory(webService._Ctx, "photos");
			combinationImages.Empty();
			if (noSequencePhoto == 0 || photos == null) return;
			foreach (var noPhoto in photos)
			{
				var image = map.Interne2Externe(webService._Ctx, noPhoto);
				if (image != null && productImages.Contains(image)) combinationImages.AssureValue(image);
			}
		}
		#endregion
	}
}
