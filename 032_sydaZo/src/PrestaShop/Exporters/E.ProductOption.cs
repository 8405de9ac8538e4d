/*
 * Defines six attribute groups from an inline VALUES list: 0 for size, 1 to 4 for the levels, and
 * 5 labelled "Déclinaison". ETaille and ENiveau reach a group by its number through
 * EOptionValue.GroupID. Each group is found on the shop by its name in the configured language,
 * and a missing one is created as a select group.
 */
using System.Collections.Generic;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Attribute groups of the combinations: 0 the size, 1 to 4 the levels, 5 the joined levels. Matched by
	/// name.
	/// </summary>
	class EProductOption : PrestaShopExporter<ProductOption>
	{
		/// <summary>
		/// These are the VALUES row numbers, used as internal numbers in the mapping.
		/// </summary>
		public const long Taille = 0, NiveauJumele = 5;

		public override string ExporterName { get { return "attributs"; } }

		public override string MapLocalName { get { return "attribut"; } }

		protected override string AlternativeRefNameOnPrestaShop { get { return "name"; } }

		public override string GetAlternativeReferenceFor(ProductOption obj) { return obj.Name.GetValue(WebService.Configuration._SpecificConfig.LangID); }

		protected override string GetAlternativeRefFor(WorkData data) { return GetStringData(data, "libelle"); }

		public EProductOption(PrestaShopWebService webService) : base(webService, true) { }

		protected override ProductOption CreatePrestaShopObject() { return new ProductOption(WebService); }

		protected override string GetSqlQueryFieldID() { return "o.no"; }

		/// <summary>
		/// With no last-modification column, every run rereads all six rows.
		/// </summary>
		protected override string[] GetSqlQueryFieldLastModif() { return new string[0]; }

		protected override IEnumerable<af> GetSqlFields() { return new af[] { new af("libelle", "o.libelle") }; }

		protected override string GetSqlFrom()
		{
			return "(VALUES (0, 'Taille'), (1, 'Niveau 1'), (2, 'Niveau 2'), (3, 'Niveau 3'), (4, 'Niveau 4'), (5, 'Déclinaison')) AS o(no, libelle)";
		}

		protected override bool OnFillItem(ProductOption obj, WorkData data)
		{
			// Existing groups are left untouched, so a name or type changed on the shop stays.
			if (!obj.IsOnCreation) return true;
			int langid = WebService.Configuration._SpecificConfig.LangID;
			obj.Name.SetValue(langid, GetStringData(data, "libelle"));
			obj.PublicName.SetValue(langid, GetStringData(data, "libelle"));
			obj.GroupType.Value = "select";
			return true;
		}
	}
}
