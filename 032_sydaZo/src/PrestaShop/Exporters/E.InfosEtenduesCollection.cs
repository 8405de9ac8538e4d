/*
 * Selects non-quarantined collections that at least one of the site's published models uses. Each
 * one is exported through the base exporter under the information it is given as "01Collections".
 */
using System.Collections.Generic;
using System.Text;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Collections used by published models, as categories under the "Collections" information.
	/// </summary>
	class EInfosEtenduesCollection : EInfosEtenduesBase
	{
		public override string ExporterName { get { return "ex_collections"; } }

		public override string MapLocalName { get { return "collection"; } }

		protected override string GetSqlQueryFieldID() { return "co.no_collection"; }

		protected override string[] GetSqlQueryFieldLastModif() { return new string[0]; }

		protected override IEnumerable<af> GetSqlFields() { return new af[] { new af("libelle", "co.libelle") }; }

		protected override string GetSqlWherePublished()
		{
			var tmp = new StringBuilder();
			// Yields "co.quarantaine = 0 AND co.no_collection IN (…)", where the inner query lists
			// the `no_collection` of the site's published models.
			tmp.Append("co.quarantaine = 0 AND co.no_collection IN (");
			tmp.Append(EModele.GetModelePublishedQuery(WebService.Configuration.NoSite, "_c.no_collection"));
			tmp.Append(")");
			return tmp.ToString();
		}

		protected override string GetSqlFrom() { return "collection AS co"; }

		public EInfosEtenduesCollection(PrestaShopWebService webService) : base("01Collections", webService) { }
	}
}
