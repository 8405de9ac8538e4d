/*
 * Turns each published variant into one attribute value named after its level labels. Rows come
 * from critmod joined to the four level tables and to the site's publication row.
 * PrestaShopExporter reads them, EOptionValue fills them under the NiveauJumele group, and they
 * are matched by group and name.
 */
using System.Collections.Generic;

namespace sydaZo.PrestaShop.Exporters
{
	/// <summary>
	/// Mono-level mode: each variant (critmod) becomes one value of the "Déclinaison" attribute, named by
	/// its used levels joined with " / ".
	/// </summary>
	class ENiveauJumeles : EOptionValue
	{
		public override string ExporterName { get { return "niveaux_jumeles"; } }

		public override string MapLocalName { get { return "niveau_jumele"; } }

		public ENiveauJumeles(PrestaShopWebService webService) : base(webService, EProductOption.NiveauJumele) { }

		protected override string GetSqlQueryFieldID() { return "c.no_critmod"; }

		/// <summary>
		/// Only c.t_lastmodif is compared with the sync mark.
		/// </summary>
		protected override string[] GetSqlQueryFieldLastModif() { return new string[] { "c.t_lastmodif" }; }

		/// <summary>
		/// Levels numbered 16384 are unused and left out of the name.
		/// </summary>
		protected override IEnumerable<af> GetSqlFields()
		{
			// CONCAT_WS skips NULLs, so unused levels add no separator: "Rouge", unused, "XL"
			// gives "Rouge / XL". An empty result makes OnFillItem skip the row.
			return new af[] { new af("libelle", "CONCAT_WS(' / ', CASE WHEN c.no_niveau1 <> 16384 THEN n1.libelle END, CASE WHEN c.no_niveau2 <> 16384 THEN n2.libelle END, " +
				"CASE WHEN c.no_niveau3 <> 16384 THEN n3.libelle END, CASE WHEN c.no_niveau4 <> 16384 THEN n4.libelle END)") };
		}

		protected override string GetSqlFrom()
		{
			return string.Format(@"critmod AS c
                        LEFT JOIN niveau1 AS n1 ON (n1.no_niveau1 = c.no_niveau1)
                        LEFT JOIN niveau2 AS n2 ON (n2.no_niveau2 = c.no_niveau2)
                        LEFT JOIN niveau3 AS n3 ON (n3.no_niveau3 = c.no_niveau3)
                        LEFT JOIN niveau4 AS n4 ON (n4.no_niveau4 = c.no_niveau4)
                        LEFT JOIN si_critmod AS sic ON (sic.no_critmod = c.no_critmod AND sic.no_si_site = {0})", WebService.Configuration.NoSite);
		}

		/// <summary>
		/// A variant with no si_critmod row for this site joins as NULL, and NULL &gt; 0 is not
		/// true, so it is excluded.
		/// </summary>
		protected override string GetSqlWherePublished() { return "c.quarantaine = 0 AND sic.published > 0"; }
	}
}
