using System.Collections.Generic;
using sydaZo.PrestaShop.Objects;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Maps countries to the shop's countries by ISO code; a country missing on the shop is created in
	/// zone 1, inactive.
	/// </summary>
	class EPays : PrestaShopExporter<Country>
	{
		public override string ExporterName { get { return "pays"; } }

		public override string MapLocalName { get { return "pays"; } }

		protected override string AlternativeRefNameOnPrestaShop { get { return "iso_code"; } }

		public override string GetAlternativeReferenceFor(Country obj) { return (obj.IsoCode.Value ?? "").ToUpper(); }

		protected override string GetAlternativeRefFor(WorkData data) { return GetStringData(data, "codeiso").Trim().ToUpper(); }

		public EPays(PrestaShopWebService webService) : base(webService, true) { }

		protected override Country CreatePrestaShopObject() { return new Country(WebService); }

		protected override string GetSqlQueryFieldID() { return "p.no_pays"; }

		protected override string[] GetSqlQueryFieldLastModif() { return new string[0]; }

		protected override IEnumerable<af> GetSqlFields() { return new af[] { new af("codeiso", "p.codeiso"), new af("nom", "p.pays") }; }

		protected override string GetSqlFrom() { return "pays AS p"; }

		protected override string GetSqlWherePublished() { return "p.codeiso IS NOT NULL AND p.codeiso <> ''"; }

		/// <summary>
		/// Shop countries are left as they are; only missing ones are created.
		/// </summary>
		protected override bool OnFillItem(Country obj, WorkData data)
		{
			if (!obj.IsOnCreation) return true;
			int langid = WebService.Configuration._SpecificConfig.LangID;
			obj.IsoCode.Value = GetStringData(data, "codeiso").Trim().ToUpper();
			obj.Name.SetValue(langid, FirstNotNull(GetStringData(data, "nom"), obj.IsoCode.Value));
			obj.ZoneID.Value = "1";
			obj.Active.Value = false;
			obj.DisplayTaxLabel.Value = true;
			return true;
		}
	}
}
