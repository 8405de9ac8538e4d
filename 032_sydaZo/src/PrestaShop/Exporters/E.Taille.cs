/*
 * Exports each size label, except empty ones and ".", as a value of attribute group 0 (Taille),
 * read in lt.ordre order.
 */
using System.Collections.Generic;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Size labels as values of the "Taille" attribute.
	/// </summary>
	class ETaille : EOptionValue
	{
		public override string ExporterName { get { return "tailles"; } }

		public override string MapLocalName { get { return "taille"; } }

		public ETaille(PrestaShopWebService webService) : base(webService, EProductOption.Taille) { }

		protected override string GetSqlQueryFieldID() { return "lt.no_libtaille"; }

		protected override string[] GetSqlQueryFieldLastModif() { return new string[0]; }

		protected override IEnumerable<af> GetSqlFields() { return new af[] { new af("libelle", "lt.libelle") }; }

		protected override string GetSqlFrom() { return "libtaille AS lt"; }

		/// <summary>
		/// The "." skip matches EModeleArticle, which leaves such sizes out of names and
		/// references.
		/// </summary>
		protected override string GetSqlWherePublished() { return "lt.libelle <> '' AND lt.libelle <> '.'"; }

		/// <summary>
		/// Read appends the ID column after lt.ordre, so equal orders still come out in a fixed
		/// order.
		/// </summary>
		protected override string GetSqlOrderBy() { return "lt.ordre"; }
	}
}
