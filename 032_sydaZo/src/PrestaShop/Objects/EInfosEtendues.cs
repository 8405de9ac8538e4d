/*
 * Exports three fixed rows, built in SQL from a VALUES list, as shop categories placed under the
 * root category. Each row gives its number as the ID and its label as alias libelle, and no
 * last-change fields are read. A category already in the shop is matched by name and accepted only
 * if it sits under the root. OnFillItem then writes the name, and on creation it also sets the
 * inactive state, the parent and the URL part.
 */
using System.Collections.Generic;
using sydaZo.PrestaShop.Exporters;

namespace sydaZo.PrestaShop.Objects
{
	/// <summary>
	/// Parent categories of the extended information kinds (1 collections, 2 seasons, 3 sub-families), made
	/// inactive under the root category; each kind's values are exported beneath its parent by the
	/// EInfosEtendues* exporters.
	/// </summary>
	class EInfosEtendues : PrestaShopExporter<Category>
	{
		public override string ExporterName { get { return "ex_informations"; } }

		public override string MapLocalName { get { return "information"; } }

		protected override string AlternativeRefNameOnPrestaShop { get { return "name"; } }

		public override string GetAlternativeReferenceFor(Category obj) { return obj.Name.GetValue(WebService.Configuration.Config.LangID); }

		protected override string GetAlternativeRefFor(WorkData data) { return GetStringData(data, "libelle"); }

		protected override bool CheckIfAlternativeIsRight(Category obj, WorkData data)
		{
			// Both sides are ID strings, so a category with the same name under any other parent
			// is not taken for this row.
			return obj.ParentCategoryID.Value == WebService.Configuration._SpecificConfig.RootCategoryID;
		}

		public EInfosEtendues(PrestaShopWebService webService) : base(webService, true) { }

		protected override Category CreatePrestaShopObject() { return new Category(WebService); }

		protected override string GetSqlQueryFieldID() { return "i.no"; }

		protected override string[] GetSqlQueryFieldLastModif() { return new string[0]; }

		protected override IEnumerable<af> GetSqlFields() { return new af[] { new af("libelle", "i.libelle") }; }

		protected override string GetSqlFrom() { return "(VALUES (1, 'Collections'), (2, 'Saisons'), (3, 'Sous-familles')) AS i(no, libelle)"; }

		protected override bool OnFillItem(Category obj, WorkData data)
		{
			int langid = WebService.Configuration._SpecificConfig.LangID;
			obj.Name.SetValue(langid, GetStringData(data, "libelle"));
			if (obj.IsOnCreation)
			{
				obj.Active.Value = false;
				obj.ParentCategoryID.Value = WebService.Configuration._SpecificConfig.RootCategoryID;
				// The URL part is built from the name just set, in the same language.
				obj.LinkRewrite.SetValue(langid, SmartURLFrom(obj.Name.GetValue(langid)));
			}
			return true;
		}
	}
}
