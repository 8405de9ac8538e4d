/*
 * Selects the non-quarantined sub-families that hold at least one model with a published,
 * non-quarantined variant on the configured site. It passes each one's label to the base exporter
 * under the information named "03SousFamilles".
 */
using System.Collections.Generic;
using System.Text;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Sub-families of published models, as categories under the "Sous-familles" information.
	/// </summary>
	class EInfosEtenduesRFS : EInfosEtenduesBase
	{
		public override string ExporterName { get { return "ex_rfs"; } }

		public override string MapLocalName { get { return "rfs"; } }

		protected override string GetSqlQueryFieldID() { return "sf.no_sous_famille"; }

		protected override string[] GetSqlQueryFieldLastModif() { return new string[0]; }

		protected override IEnumerable<af> GetSqlFields() { return new af[] { new af("libelle", "sf.libelle") }; }

		protected override string GetSqlWherePublished()
		{
			var tmp = new StringBuilder();
			tmp.Append("sf.quarantaine = 0 AND sf.no_sous_famille IN (");
			// The sub-query is EModele's published-variants query projecting each variant's model
			// sub-family, so a sub-family qualifies only through such a model.
			tmp.Append(EModele.GetModelePublishedQuery(WebService.Configuration.NoSite, "_m.no_sous_famille"));
			tmp.Append(")");
			return tmp.ToString();
		}

		protected override string GetSqlFrom() { return "sous_famille AS sf"; }

		public EInfosEtenduesRFS(PrestaShopWebService webService) : base("03SousFamilles", webService) { }
	}
}
