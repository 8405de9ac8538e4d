/*
 * Selects rows from one local category table chosen by mode and maps each to a shop category.
 * Matching uses a "parent|name" reference, checked against the parent. For families and
 * sub-families, ParentFor resolves the parent through the department or family exporter, which can
 * export the parent first. A row whose parent can't be resolved is not filled.
 */
using System.Collections.Generic;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Exports a category tree as shop categories: departments (rayon) under the root, families under
	/// their department, sub-families under their family, or one level of categories (categorie1 to 4)
	/// under the root; Fixe is the single catalogue category. New categories are active; a category found
	/// on the shop by name is taken only under the same parent.
	/// </summary>
	class ECategorie : PrestaShopExporter<Category>
	{
		/// <summary>
		/// Categorie uses `_Index` to pick the categorieN table; Fixe uses it as the number of its
		/// single row.
		/// </summary>
		public enum Mode { Fixe, Rayon, Famille, RFS, Categorie }

		readonly Mode _Mode;
		readonly int _Index;

		public ECategorie(PrestaShopWebService webService, Mode mode, int index) : base(webService, true)
		{
			_Mode = mode;
			_Index = index;
		}

		public override string ExporterName { get { return "categories_" + MapLocalName; } }

		public override string MapLocalName
		{
			get
			{
				switch (_Mode)
				{
					case Mode.Rayon: return "rayon";
					case Mode.Famille: return "famille";
					case Mode.RFS: return "sous_famille";
					case Mode.Categorie: return "categorie" + _Index;
					// For example, Fixe with index 3 gives "categorie_fixe3", so ExporterName is
					// "categories_categorie_fixe3".
					default: return "categorie_fixe" + _Index;
				}
			}
		}

		protected override string AlternativeRefNameOnPrestaShop { get { return "name"; } }

		public override string GetAlternativeReferenceFor(Category obj)
		{
			// Built like GetAlternativeRefFor so shop and local keys compare: parent "2" and name
			// "Robes" give "2|Robes", using the configured language.
			return obj.ParentCategoryID.Value + "|" + obj.Name.GetValue(WebService.Configuration._SpecificConfig.LangID);
		}

		protected override string GetAlternativeRefFor(WorkData data) { return ParentFor(data) + "|" + GetStringData(data, "libelle"); }

		/// <summary>
		/// A shop category matched by name is taken only if its parent is the expected one.
		/// </summary>
		protected override bool CheckIfAlternativeIsRight(Category obj, WorkData data) { return obj.ParentCategoryID.Value == ParentFor(data); }

		/// <summary>
		/// Shop category the row's category goes under, exported first when needed.
		/// </summary>
		string ParentFor(WorkData data)
		{
			switch (_Mode)
			{
				case Mode.Famille: return WebService.CategorieRayonExporter.AssureExistsOnPrestashopFor(GetNoData(data, "no_parent"));
				case Mode.RFS: return WebService.CategorieFamilleExporter.AssureExistsOnPrestashopFor(GetNoData(data, "no_parent"));
				default: return WebService.Configuration._SpecificConfig.RootCategoryID;
			}
		}

		protected override Category CreatePrestaShopObject() { return new Category(WebService); }

		protected override string GetSqlQueryFieldID() { return "x.no"; }

		protected override string[] GetSqlQueryFieldLastModif() { return new string[0]; }

		protected override IEnumerable<af> GetSqlFields() { return new af[] { new af("libelle", "x.libelle"), new af("no_parent", "x.no_parent") }; }

		protected override string GetSqlFrom()
		{
			switch (_Mode)
			{
				// The typed NULL parent keeps the `no_parent` column an integer in every mode.
				case Mode.Rayon: return "(SELECT no_rayon AS no, libelle, NULL::bigint AS no_parent FROM rayon) AS x";
				case Mode.Famille: return "(SELECT no_famille AS no, libelle, no_rayon AS no_parent FROM famille) AS x";
				case Mode.RFS: return "(SELECT no_sous_famille AS no, libelle, no_famille AS no_parent FROM sous_famille) AS x";
				case Mode.Categorie: return string.Format("(SELECT no_categorie{0} AS no, libelle, NULL::bigint AS no_parent FROM categorie{0}) AS x", _Index);
				// For example, index 1 gives one row: (1, 'Catalogue', NULL).
				default: return string.Format("(VALUES ({0}::bigint, 'Catalogue', NULL::bigint)) AS x(no, libelle, no_parent)", _Index);
			}
		}

		/// <summary>
		/// Only categories holding published models, directly or through their children.
		/// </summary>
		protected override string GetSqlWherePublished()
		{
			var noSite = WebService.Configuration.NoSite;
			switch (_Mode)
			{
				case Mode.Rayon:
					// A department qualifies if a sub-family of one of its families holds a
					// published model.
					return string.Format("x.no IN (SELECT _f.no_rayon FROM famille AS _f JOIN sous_famille AS _sf ON (_sf.no_famille = _f.no_famille) WHERE _sf.no_sous_famille IN ({0}))",
						EModele.GetModelePublishedQuery(noSite, "_m.no_sous_famille"));
				case Mode.Famille:
					return string.Format("x.no IN (SELECT _sf.no_famille FROM sous_famille AS _sf WHERE _sf.no_sous_famille IN ({0}))", EModele.GetModelePublishedQuery(noSite, "_m.no_sous_famille"));
				case Mode.RFS:
					return string.Format("x.no IN ({0})", EModele.GetModelePublishedQuery(noSite, "_m.no_sous_famille"));
				case Mode.Categorie:
					return string.Format("x.no IN ({0})", EModele.GetModelePublishedQuery(noSite, "_m.no_categorie" + _Index));
				default:
					// Fixe has no published-model condition.
					return null;
			}
		}

		protected override bool OnFillItem(Category obj, WorkData data)
		{
			int langid = WebService.Configuration._SpecificConfig.LangID;
			var parent = ParentFor(data);
			// A null parent leaves the row unfilled.
			if (parent == null) return false;
			obj.Name.SetValue(langid, FirstNotNull(GetStringData(data, "libelle"), "catégorie sans nom"));
			// Active state, parent and URL name are set only on creation; an existing category has
			// only its name updated.
			if (obj.IsOnCreation)
			{
				obj.Active.Value = true;
				obj.ParentCategoryID.Value = parent;
				obj.LinkRewrite.SetValue(langid, SmartURLFrom(obj.Name.GetValue(langid)));
			}
			return true;
		}
	}
}
