/*
 * Turns each article row, one size of one critmod, into a PrestaShop Combination under a parent
 * product. OnFillItem first makes the parent exist through the model exporter chosen by the
 * catalog method. It then attaches level and size option values through the level, combined-level
 * and size exporters, and sets prices, codes and photos. For newly created combinations,
 * OnExportAfter pushes initial stock, supplier links and product reactivation, then resyncs the
 * model. Two caches shared across rows, the last loaded product and an optional per-product image
 * list, spare repeated product loads.
 */
using System;
using System.Text;
using System.Collections.Generic;
using TemplateObjet.API;
using sydaZo.PrestaShop.Objects;


using sydaZo.PrestaShop.Exporters;
using RepCommon;

namespace sydaZo.PrestaShop.Exporters
{
	class EArticle : PrestaShopExporter<Combination>
	{
		/// <summary>
		/// Level number the checks below treat as no level: a level column holding it adds no
		/// option in the Toujours and fallback paths.
		/// </summary>
		private const long NullNumeroNiveau = 16384L;

		/// <summary>
		/// Image ID lists keyed by PrestaShop product ID; null turns caching off, and
		/// InitPhotoCache and DontUsePhotoCache switch it on and off.
		/// </summary>
		private Dictionary<string, List<string>> _CacheModelePhoto = null;
		/// <summary>
		/// Holds only the last product loaded by GetProduct; a different ID replaces it.
		/// </summary>
		private Product _PrestaProductCache;

		protected override string AlternativeRefNameOnPrestaShop
		{
			get
			{
				return "supplier_reference";
			}
		}

		public override string GetAlternativeReferenceFor(Combination obj)
		{
			return obj.SupplierReference.Value;
		}

		/// <summary>
		/// The local ean13 is matched against supplier_reference on PrestaShop, the same value
		/// OnFillItem writes into SupplierReference, so a combination can be found again by its
		/// code.
		/// </summary>
		protected override string GetAlternativeRefFor(WorkData data)
		{
			return GetStringData(data, "ean13");
		}

		public override string MapLocalName
		{
			get
			{
				return "article";
			}
		}


		public override string ExporterName
		{
			get
			{
				return "articles";
			}
		}


		public EArticle(PrestaShopWebService webService)
			: base(webService, true)
		{
		}

		protected override Combination CreatePrestaShopObject()
		{
			return new Combination(WebService);
		}

		protected override string GetSqlQueryFieldID()
		{
			return "s.no_article";
		}

		/// <summary>
		/// A change in the article, its critmod, the site publication rows or the model marks the
		/// row as modified.
		/// </summary>
		protected override string[] GetSqlQueryFieldLastModif()
		{
			return new string[]
			{
				"s.t_lastmodif",
				"c.t_lastmodif",
				"sic.t_lastmodif",
				"m.t_lastmodif",
				"sim.t_lastmodif"
			};
		}

		protected override IEnumerable<af> GetSqlFields()
		{
			PrestaShopXmlConfig infosPrSh = WebService.Configuration._SpecificConfig;

			List<af> fields = new List<af>();
			// s_tva is the rate valid now for the first-order, non-quarantined tax of the
			// reference country and the model's tax group. ean13 and gencode are the smallest code
			// of type 0 and of type 1 for this critmod and size. s_stock sums stock minus qrev
			// over the configured stock shops. s_nb_tailles counts the distinct sizes of the
			// critmod, ignoring blank and '.' labels.
			fields.AddRange(
new af[]{
									new af("s_no_libtaille", "s.no_libtaille"),
									new af("s_no_modele", "c.no_modele"), 
									new af("m_code_modele", "m.code_modele"),
									new af("s_no_niveau1", "c.no_niveau1"),
									new af("s_no_niveau2", "c.no_niveau2"), 
									new af("s_no_niveau3", "c.no_niveau3"), 
									new af("s_no_niveau4", "c.no_niveau4"),
									new af("lt_libelle", "lt.libelle"),
									new af("n1_libelle", "n1.libelle"), 
									new af("n2_libelle", "n2.libelle"), 
									new af("n3_libelle", "n3.libelle"), 
									new af("n4_libelle", "n4.libelle"), 
									new af("s_pa", "s.pa"), 
									new af("s_pv", "s.pva"), 
									new af("s_tva", string.Format("SELECT tt.taux FROM tauxtaxe AS tt " +
										"LEFT JOIN taxe AS t ON (t.no_taxe = tt.no_taxe AND t.ordre = 1 AND t.quarantaine = 0) " +
										"WHERE NOW() >= tt.date_debut AND NOW() < tt.date_fin AND t.no_pays = {0} AND t.no_groupe_taxe = m.no_groupe_taxe", WebService.Configuration.NoPaysMagRef)), 
									new af("s_no_sequencephoto", "c.no_sequencephoto"),
									new af("s_nb_tailles","SELECT COUNT(DISTINCT article.no_libtaille) " +
										"FROM article LEFT JOIN libtaille ON (libtaille.no_libtaille = article.no_libtaille) " +
										"WHERE article.no_critmod = s.no_critmod AND article.quarantaine = 0 AND libtaille.libelle <> '' AND libtaille.libelle <> '.'"),
									new af("ean13", "TRIM((SELECT MIN(ic.code) " +
										"FROM critcode AS icc " +
										"LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) " +
										"LEFT JOIN libtaille USING (no_libtaille) " +
										"WHERE icc.no_critmod = s.no_critmod AND icc.no_libtaille = s.no_libtaille " +
											"AND ic.type = 0 AND libtaille.libelle <> '' AND libtaille.libelle <> '.')::VARCHAR)"), 
									new af("gencode","TRIM((SELECT MIN(ic.code) " +
										"FROM critcode AS icc " +
										"LEFT JOIN code AS ic ON (ic.no_code = icc.no_code) " +
										" LEFT JOIN libtaille USING (no_libtaille) " +
										"WHERE icc.no_critmod = s.no_critmod AND icc.no_libtaille = s.no_libtaille " +
											"AND ic.type = 1 AND libtaille.libelle <> '' AND libtaille.libelle <> '.')::VARCHAR)"),
									new af("s_stock", string.Format("SELECT SUM(stock-qrev) " +
										"FROM article LEFT JOIN libtaille USING (no_libtaille) " +
										"WHERE no_critmod = s.no_critmod AND article.no_libtaille = s.no_libtaille " +
										"AND libtaille.libelle <> '' AND libtaille.libelle <> '.' " +
										"AND article.quarantaine = 0 AND no_magasin IN ({0})",
											RepCommon.StringSQL.GenerationIN(WebService.Configuration.NosMagasinStock)))
								}
			);

			// Dans le cas mononiveau, on gère un seul attribut qui est la combinaison des 4 niveaux existant à ce moment

			if ((infosPrSh.Options & PrestaShopSyncOptions.MonoNiveau) == 0)
			{
				// Liste des noniveaux
				fields.Add(new af("s_niveaux",
					string.Format(@"SELECT array_to_string(ARRAY_ACCUM(lc.no_niveau1 || '-' || lc.no_niveau2 || '-' || lc.no_niveau3 || '-' || lc.no_niveau4), ';')
                        FROM critmod AS lc 
                        LEFT JOIN si_critmod AS slc ON (slc.no_critmod = lc.no_critmod AND slc.no_si_site = {0}) 
                        WHERE lc.no_modele = c.no_modele AND lc.quarantaine = 0 AND slc.published > 0",
						WebService.Configuration.NoSite)));

				// Est-ce qu'on doit calculer le nombre de niveaux pour chaque niveau ?
				if (infosPrSh.ParametrageNiveaux[0] == PrestaShopNiveauDetail.Jamais)
				{
					// Added only for levels set to Jamais: counts distinct values of that level
					// among the published critmod rows of the same model that share the other
					// three levels.
					fields.Add(new af("s_nb_niveau1",
						string.Format("SELECT COUNT(DISTINCT lc.no_niveau1) FROM critmod AS lc LEFT JOIN si_critmod AS slc ON (slc.no_critmod = lc.no_critmod AND slc.no_si_site = {0}) " +
							"WHERE lc.no_modele = c.no_modele AND lc.no_niveau2 = c.no_niveau2 AND lc.no_niveau3 = c.no_niveau3 AND lc.no_niveau4 = c.no_niveau4 AND lc.quarantaine = 0 AND slc.published > 0",
							WebService.Configuration.NoSite)));
				}
				if (infosPrSh.ParametrageNiveaux[1] == PrestaShopNiveauDetail.Jamais)
				{
					fields.Add(new af("s_nb_niveau2",
						string.Format("SELECT COUNT(DISTINCT lc.no_niveau2) FROM critmod AS lc LEFT JOIN si_critmod AS slc ON (slc.no_critmod = lc.no_critmod AND slc.no_si_site = {0}) " +
							"WHERE lc.no_modele = c.no_modele AND lc.no_niveau1 = c.no_niveau1 AND lc.no_niveau3 = c.no_niveau3 AND lc.no_niveau4 = c.no_niveau4 AND lc.quarantaine = 0 AND slc.published > 0",
							WebService.Configuration.NoSite)));
				}
				if (infosPrSh.ParametrageNiveaux[2] == PrestaShopNiveauDetail.Jamais)
				{
					fields.Add(new af("s_nb_niveau3",
						string.Format("SELECT COUNT(DISTINCT lc.no_niveau3) FROM critmod AS lc LEFT JOIN si_critmod AS slc ON (slc.no_critmod = lc.no_critmod AND slc.no_si_site = {0}) " +
							"WHERE lc.no_modele = c.no_modele AND lc.no_niveau1 = c.no_niveau1 AND lc.no_niveau2 = c.no_niveau2 AND lc.no_niveau4 = c.no_niveau4 AND lc.quarantaine = 0 AND slc.published > 0",
							WebService.Configuration.NoSite)));
				}
				if (infosPrSh.ParametrageNiveaux[3] == PrestaShopNiveauDetail.Jamais)
				{
					fields.Add(new af("s_nb_niveau4",
						string.Format("SELECT COUNT(DISTINCT lc.no_niveau4) FROM critmod AS lc LEFT JOIN si_critmod AS slc ON (slc.no_critmod = lc.no_critmod AND slc.no_si_site = {0}) " +
							"WHERE lc.no_modele = c.no_modele AND lc.no_niveau1 = c.no_niveau1 AND lc.no_niveau2 = c.no_niveau2 AND lc.no_niveau3 = c.no_niveau3 AND lc.quarantaine = 0 AND slc.published > 0",
							WebService.Configuration.NoSite)));
				}
			}
			else
			{
				// The critmod number itself becomes s_no_niveau, the key the combined-level
				// exporter receives in OnFillItem.
				fields.Add(new af("s_no_niveau", "c.no_critmod"));
			}
			return fields;
		}

		protected override string GetSqlFrom()
		{
			// si_critmod and si_modele are joined for the configured site only, so sic and sim
			// columns are NULL where the critmod or model has no row for that site.
			return string.Format(@"article AS s
                        LEFT JOIN critmod AS c ON (c.no_critmod = s.no_critmod)
                        LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = c.no_niveau1) 
                        LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = c.no_niveau2) 
                        LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = c.no_niveau3) 
                        LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = c.no_niveau4) 
                        LEFT JOIN libtaille AS lt ON (lt.no_libtaille = s.no_libtaille)
                        LEFT JOIN si_critmod AS sic ON (sic.no_critmod = c.no_critmod AND sic.no_si_site = {0})
                        LEFT JOIN modele AS m ON (m.no_modele = c.no_modele)
                        LEFT JOIN si_modele AS sim ON (sim.no_modele = c.no_modele AND sim.no_si_site = {0})
                            ", WebService.Configuration.NoSite);
		}

		protected override string GetSqlWhere()
		{
			// Natural catalogs also require the model's reference count from EModele to exceed 1.
			// Both modes keep only rows of the reference shop that have a real size label.
			if (WebService.Configuration._SpecificConfig.CatalogMethod == PrestaShopCatalogMethod.Natural)
			{
				return string.Format("s.no_magasin = {0}  AND (lt.libelle <> '.' AND lt.libelle <> '') AND ({1} > 1)",
					WebService.Configuration.NoMagasinRef,
					EModele.GetModeleNbRefsSqlField(WebService.Configuration.NoSite, "m.no_modele"));
			}
			else
			{
				return string.Format("s.no_magasin = {0} AND (lt.libelle <> '.' AND lt.libelle <> '')", WebService.Configuration.NoMagasinRef);
			}
		}

		protected override string GetSqlOrderBy()
		{
			return "lt.ordre";
		}

		protected override string GetSqlWherePublished()
		{
			// A critmod with no si_critmod row for the site fails the published test, since
			// sic.published is then NULL.
			return "s.quarantaine = 0 AND sic.published > 0 AND m.quarantaine = 0 AND c.quarantaine = 0";
		}

		/// <summary>
		/// Reloads from PrestaShop only when the requested ID differs from the cached one, so
		/// consecutive combinations of one product share a single load.
		/// </summary>
		protected Product GetProduct(string prestaProductID)
		{
			Product productCache = _PrestaProductCache;
			if (productCache == null || productCache.ID != prestaProductID)
			{
				productCache = new Product(WebService);
				productCache.Load(prestaProductID);
				_PrestaProductCache = productCache;
			}
			return productCache;
		}

		protected override void OnExportAfter(Combination obj, WorkData data, bool hasBeenCreated)
		{
			base.OnExportAfter(obj, data, hasBeenCreated);
			// Supplier links are created only for new combinations on PrestaShop 1.5 or later,
			// from the ean13 code and the purchase price just sent.
			if (hasBeenCreated && WebService.Version >= PrestaShopWebService.Version15)
			{
				EModele.CreateSupplierLinkFor(WebService, GetStringData(data,"ean13"), obj.PAHT.Value, obj.ProductID.Value, obj.ID);
			}
			// Stock is written only for a newly created combination with a positive s_stock and
			// stock sync enabled.
			if (hasBeenCreated && (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0)
			{
				int stock = GetIntData(data, "s_stock");
				if (stock > 0)
				{
					if (WebService.Version >= new Version("1.5"))
					{
						// dans la version 1.5, il peut y avoir plusieurs stockages. La fonction ForEach permet de les identifier
						StockAvailable stockAvailable = new StockAvailable(WebService);
						// Each StockAvailable row matching the shop and this combination gets the
						// stock and is stored on its own.
						stockAvailable.ForEach(() =>
										{
											stockAvailable.Quantity.Value = stock;
											stockAvailable.Store();
										},
										new IFilter[]
										{
											new FilterRange("id_shop", WebService.Configuration._SpecificConfig.ShopID),
											new FilterRange("id_product_attribute", obj.ID)
										});
					}
					if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.AutoActiveOnStock) != 0)
					{
						// On déclenche le rétro-stock. Si le produit est "inactif" et qu'en stock > 0, on le réactive.
						Product product = GetProduct(obj.ProductID.Value);
						if (!product.Active.Value)
						{
							product.Active.Value = true;
							product.Store();
						}
					}
				}
			}
			// After a new combination, the parent model is synced again through the exporter for
			// the catalog method; any other method does nothing here.
			if (hasBeenCreated)
			{
				switch (WebService.Configuration._SpecificConfig.CatalogMethod)
				{
					case PrestaShopCatalogMethod.Natural:
						WebService.Modele_MultipleExporter.SyncOnPrestaShop(GetNoData(data, "s_no_modele"));
						break;
					case PrestaShopCatalogMethod.Strict:
						WebService.Modele_SimpleExporter.SyncOnPrestaShop(GetNoData(data, "s_no_modele"));
						break;
				}
			}
		}

		public void DontUsePhotoCache()
		{
			_CacheModelePhoto = null;
		}

		public void InitPhotoCache()
		{
			_CacheModelePhoto = new Dictionary<string, List<string>>();
		}

		/// <summary>
		/// Parses levelData as ';'-separated lines of four '-'-separated level numbers and decides,
		/// for each configured level, whether it becomes a PrestaShop option. Lines with fewer than
		/// four parts are skipped, and non-numeric parts make Convert.ToInt64 throw. Empty input
		/// leaves every entry false.
		/// </summary>
		public static bool[] LevelsUses(PrestaShopWebService webService, string levelData)
		{
			PrestaShopXmlConfig infosPrSh = webService.Configuration._SpecificConfig;
			bool[] levelUses = new bool[infosPrSh.ParametrageNiveaux.Length];

			List<long[]> info = new List<long[]>();
			foreach (string line in levelData.Split(';'))
			{
				string[] data = line.Split('-');
				if (data.Length >= 4)
				{
					long[] infoLine = new long[4];
					for (int i = 0; i < infoLine.Length; i++)
					{
						infoLine[i] = Convert.ToInt64(data[i]);
					}
					info.Add(infoLine);
				}
			}
			if (info.Count > 0)
			{
				for (int i = 0; i < levelUses.Length; i++)
				{
					// Toujours levels are used when any line has a real level number, Jamais
					// levels when the lines disagree on that level, and the rest when the level is
					// needed to tell lines apart.
					if (infosPrSh.ParametrageNiveaux[i] != PrestaShopNiveauDetail.Toujours)
					{
						levelUses[i] = infosPrSh.ParametrageNiveaux[i] == PrestaShopNiveauDetail.Automatique;
						if (infosPrSh.ParametrageNiveaux[i] == PrestaShopNiveauDetail.Jamais)
						{
							// vérifie qu'il n'y a qu'un seul niveau pour le niveau i
							bool hasNiveau = false;
							long value = info[0][i];
							// Compares each line with the first. For example, 1-2-3-4;1-5-3-4
							// differ on level 2, so level 2 is used and level 1 is not.
							foreach (long[] infoLine in info)
							{
								if (infoLine[i] != value)
								{
									hasNiveau = true;
									break;
								}
								value = infoLine[i];
							}
							levelUses[i] = hasNiveau;
						}
						else
						{
							// on vérifie que la combinaison des autres niveaux est suffisante pour avoir ce niveau actif
							bool hasNiveau = false;
							// Lines are keyed on the other levels only, and a repeated key means
							// two lines differ solely in level i. With 1-2-3-4;1-5-3-4, level 2
							// gives key 1;3;4; twice and is used, while level 1 gives 2;3;4; and
							// 5;3;4; and is not.
							Dictionary<string, int> combs = new Dictionary<string, int>();
							foreach (long[] infoLine in info)
							{
								StringBuilder str = new StringBuilder();
								for (int j = 0; j < levelUses.Length; j++)
								{
									if (j != i)
									{
										str.Append(infoLine[j].ToString());
										str.Append(";");
									}
								}
								string key = str.ToString();
								if (combs.ContainsKey(key))
								{
									hasNiveau = true;
									break;
								}
								else
								{
									combs.Add(key, 1);
								}
							}
							levelUses[i] = hasNiveau;
						}
					}
					else
					{
						// on vérifie que chaque niveaux sont utilisées réellement : s'il y a des niveaux 0, alors on utilise le niveau
						levelUses[i] = false;
						foreach (long[] infoLine in info)
						{
							// One line with a number other than NullNumeroNiveau is enough.
							if (infoLine[i] != NullNumeroNiveau)
							{
								levelUses[i] = true;
								break;
							}
						}
					}
				}
			}
			return levelUses;
		}

		protected override bool OnFillItem(Combination obj, WorkData data)
		{

			long noModele = GetNoData(data, "s_no_modele");

			switch (WebService.Configuration._SpecificConfig.CatalogMethod)
			{
				case PrestaShopCatalogMethod.Natural:
					// The exporter that owns the parent product depends on the catalog method;
					// with any other method ProductID keeps its current value.
					obj.ProductID.Value = WebService.Modele_MultipleExporter.AssureExistsOnPrestashopFor(noModele);
					break;
				case PrestaShopCatalogMethod.Strict:
					obj.ProductID.Value = WebService.Modele_SimpleExporter.AssureExistsOnPrestashopFor(noModele);
					break;
			}

			if (obj.ProductID.IsZero)
			{
				return false; // le produit a été éliminé du catalogue, il n'est plus utile de continuer cette combinaison
			}

			if (obj.IsOnCreation && (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.NoStockSync) == 0)
			{
				// Quantity is set only at creation, through OnlyPositive; later runs leave the
				// quantity on PrestaShop alone.
				obj.Quantity.Value = OnlyPositive(GetIntData(data, "s_stock"));
			}

			// Options are rebuilt from scratch each time, so level or size options left from
			// earlier exports are dropped.
			obj.Associations.ProductOptionsID.Empty();

			if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.MonoNiveau) > 0)
			{
					// on utilise un seul niveau
				if (GetNoData(data, "s_no_niveau1") != NullNumeroNiveau ||
						GetNoData(data, "s_no_niveau2") != NullNumeroNiveau ||
						GetNoData(data, "s_no_niveau3") != NullNumeroNiveau ||
						GetNoData(data, "s_no_niveau4") != NullNumeroNiveau
					 ||
						GetIntData(data, "s_nb_tailles") < 2 && WebService.Configuration.Config.CatalogMethod == PrestaShopCatalogMethod.Strict)
				{
					// A combined-level option is added when any of the four levels is set, or in a
					// strict catalog when the critmod has fewer than two sizes. It is looked up by
					// the critmod number in s_no_niveau.
					obj.Associations.ProductOptionsID.AssureValue(WebService.NiveauJumele.AssureExistsOnPrestashopFor(GetNoData(data, "s_no_niveau")));
				}
			}
			else
			{
				// Levels are chosen from all published level combinations of the model, so one
				// article's options depend on its sibling critmods.
				bool[] lvl = LevelsUses(WebService, GetStringData(data, "s_niveaux"));
				for (int i = 0; i < lvl.Length; i++)
				{
					if (lvl[i])
					{
						obj.Associations.ProductOptionsID.AssureValue(WebService.NiveauExporter[i].AssureExistsOnPrestashopFor(GetNoData(data, "s_no_niveau" + (i+1))));
					}
				}
			}
			// Gestion taille
			if (GetIntData(data, "s_nb_tailles") > 0)
			{
				// The size option is added whenever the critmod has at least one real size label.
				obj.Associations.ProductOptionsID.AssureValue(WebService.TailleExporter.AssureExistsOnPrestashopFor(GetNoData(data, "s_no_libtaille")));
			}
			// s'il n'y a pas de combinaison d'options, il faut en créer
			if (obj.Associations.ProductOptionsID.Count <= 0)
			{
				// Fallback when nothing was added: Jamais levels with a real number, then the size
				// whatever s_nb_tailles says. A combination still without options is not exported.
				PrestaShopNiveauDetail[] niveaux = WebService.Configuration._SpecificConfig.ParametrageNiveaux;
				for (int i = 0; i < niveaux.Length; i++)
				{
					long noniveau = GetNoData(data, "s_no_niveau" + (i + 1));
					if (niveaux[i] == PrestaShopNiveauDetail.Jamais && noniveau != NullNumeroNiveau)
					{
						obj.Associations.ProductOptionsID.AssureValue(WebService.NiveauExporter[i].AssureExistsOnPrestashopFor(noniveau));
					}
				}
				// Gestion taille
				if (obj.Associations.ProductOptionsID.Count <= 0)
				{
					obj.Associations.ProductOptionsID.AssureValue(WebService.TailleExporter.AssureExistsOnPrestashopFor(GetNoData(data, "s_no_libtaille")));
				}
				if (obj.Associations.ProductOptionsID.Count <= 0)
				{
					return false; // l'article ne peut plus être exporté
				}
			}

			if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.PA) > 0)
			{
				obj.PAHT.Value = GetDecimalData(data, "s_pa");
			}

			if ((WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.DontManagePrice) == 0 || obj.IsOnCreation)
			{
				// The stored sale price includes tax: a price of 120 with a rate of 0.2 gives 120
				// / 1.2 = 100 excluding tax. Prices are rewritten on every run unless
				// DontManagePrice is set, in which case only new combinations get one.
				decimal taux = 1 + GetDecimalData(data, "s_tva");
				obj.PVHT.Value = GetDecimalData(data, "s_pv") / taux;
			}

			// SupplierReference holds ean13, the alternative key, while EAN13 holds the gencode
			// value.
			obj.Reference.Value = ComputeReference(data);
			obj.SupplierReference.Value = GetStringData(data, "ean13");
			obj.EAN13.Value = GetStringData(data, "gencode");

			// Photos are handled at creation, or on every run when the Photos option is set.
			if (obj.IsOnCreation || (WebService.Configuration._SpecificConfig.Options & PrestaShopSyncOptions.Photos) > 0)
			{
				List<string> lstPhotosFather = null;
				// With the cache on, each product's image list is loaded once per run. Without it,
				// the list is read again for each combination, though GetProduct still spares the
				// reload for consecutive rows of one product.
				if (_CacheModelePhoto != null)
				{
					// s'il y a un cache et qu'il ne correspond pas au bon produit, il faut le charger
					if (!_CacheModelePhoto.ContainsKey(obj.ProductID.Value))
					{
						Product p = GetProduct(obj.ProductID.Value);
						_CacheModelePhoto.Add(p.ID, new List<string>(p.Associations.ImagesID));
					}
					lstPhotosFather = _CacheModelePhoto[obj.ProductID.Value];
				}
				else
				{
					lstPhotosFather = new List<string>(GetProduct(obj.ProductID.Value).Associations.ImagesID);
				}

				// gestion des photos du produit père : on prend les photos de la séquence de la couleur
				EModele.ExportCombinationsPhotos(WebService,
					obj.ProductID.Value,
					lstPhotosFather,
					obj.Associations.ImagesID,
					GetNoData(data, "s_no_sequencephoto"),
					GetListNoData(data, "s_no_sequencephoto_list_photos"));
			}

			if (WebService.Version >= PrestaShopWebService.Version15 && !obj.IsOnCreation)
			{
				// For existing combinations on 1.5 or later, supplier data is sent only when the
				// reference or the purchase price changed during this fill.
				if (obj.SupplierReference.HasBeenModified || obj.PAHT.HasBeenModified)
				{
					EModele.ChangeSupplierInfoFor(WebService, obj.SupplierReference.Value, obj.PAHT.Value, obj.ProductID.Value, obj.ID);
				}
			}
			return true;
		}
	}
}
