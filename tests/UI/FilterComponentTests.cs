/*
 * Checks the SQL conditions that filter components produce. The cases are a sales filter built
 * from a day range, a register and stores, a requested filter merged with a session filter read
 * from XML, categories blocked by an impossible extraction or moved onto a precise table, and an
 * empty result when no filter is active.
 */
using System;
using Filters;
using Filters.Extractor;
using Magasin.Tests.RepGestionSQL;
using global::RepGestionSQL;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.UI
{
    public class FilterComponentTests
    {
        /// <summary>
        /// Store 3 is quarantined. Sale 16 is quarantined itself, sale 11 is on register 2 and sale
        /// 12 is in store 2. Sales 13 and 14 fall outside the 1 to 3 March range.
        /// </summary>
        private const string Ventes =
            "CREATE TABLE magasin (no_magasin bigint PRIMARY KEY, quarantaine integer);" +
            "CREATE TABLE entvte (no_entvte bigint PRIMARY KEY, no_magasin bigint, caisse smallint, date_vte date, quarantaine integer);" +
            "INSERT INTO magasin VALUES (1, 0), (2, 0), (3, 1);" +
            "INSERT INTO entvte VALUES (10, 1, 1, '2024-03-01', 0), (11, 1, 2, '2024-03-02', 0), (12, 2, 1, '2024-03-03', 0)," +
            " (13, 1, 1, '2024-03-04', 0), (14, 1, 1, '2024-02-29', 0), (15, 3, 1, '2024-03-02', 0), (16, 1, 1, '2024-03-02', 1);";

        [Fact]
        public void CreateForEntvte_RetientLesJoursCaissesEtMagasinsDemandes()
        {
            using (var b = new BaseDeTest(Ventes))
            {
                const string Requete = "SELECT string_agg(e.no_entvte::text, ',' ORDER BY e.no_entvte) FROM entvte AS e LEFT JOIN magasin m USING(no_magasin)";
                // The start includes a time of 15:00, yet sale 10, dated 1 March, still passes, so
                // only the day is compared. Store 3 is requested but is removed by the quarantine
                // condition.
                FilterComponent f = FilterComponent.CreateForEntvte(null, null, new DateTime(2024, 3, 1, 15, 0, 0), new DateTime(2024, 3, 3), false, 1, 1, new[] { "1", "3" });
                f.FilterQuery(Requete);
                // Le dernier jour est compris ; la caisse 2, le magasin 2 et les lignes en quarantaine sont écartés.
                Assert.Equal("10", b.Scalaire(Requete + " WHERE " + f.SQLFilter));
            }
        }

        [Fact]
        public void FiltreDeSession_SAjouteAuFiltreDemandeEtLeXMLSeRelit()
        {
            // The requested filter excludes all stores, then includes 1 and O'Neil, and excludes
            // register 2.
            var demande = new UserFilterComponent((ISqlConnectionsPool)null, (IParamsValues)null, "");
            demande.ExcludeAll("Magasin");
            demande.Include("Magasin", "1");
            demande.Include("Magasin", "O'Neil");
            demande.Exclude("Caisse", "2");
            // The session filter marks the Magasin filter as all, with value 1, and this part is
            // rendered as "not in ('1')". The requested store filter is then ANDed after it.
            string session = "<Filtres><Filtre Nom=\"Magasin\" Tous=\"true\"><Valeur>1</Valeur></Filtre></Filtres>";

            var f = new UserFilterComponent((ISqlConnectionsPool)null, (IParamsValues)null, session, "FROM magasin, entvte e");
            f.XMLFilter = demande.XMLFilter;

            // The quote in O'Neil is doubled. The exclusions keep NULL columns. One quarantine
            // condition is added for each table in the FROM clause, using magasin unaliased and
            // the alias e for entvte.
            Assert.Equal("(magasin.no_magasin IS NULL OR magasin.no_magasin NOT IN ('1')) AND magasin.no_magasin IN ('1','O''Neil')"
                + " AND (e.caisse IS NULL OR e.caisse NOT IN ('2')) AND COALESCE(magasin.quarantaine, 0) = 0 AND COALESCE(e.quarantaine, 0) = 0", f.SQLFilter);
        }

        [Fact]
        public void ExtractionImpossibleOuTablePrecise_BloquentLaCategorie()
        {
            // The FROM clause includes a literal 'FROM x' in its WHERE part, and the alias m is
            // still used for magasin.
            var f = new UserFilterComponent((ISqlConnectionsPool)null, (IParamsValues)null, "", "FROM entvte LEFT JOIN magasin AS m USING(no_magasin) WHERE m.code = 'FROM x'");
            // Including quarantined data removes the quarantine conditions. Excluding every
            // register with nothing included gives "false".
            f.IncludeQuarantineDatas = Filters.Extractor.Filters.QuarantineState.Include;
            f.ExcludeAll("Magasin");
            f.Include("Magasin", "4");
            f.ExcludeAll("Caisse");
            Assert.Equal("m.no_magasin IN ('4') AND false", f.SQLFilter);

            // Marking Caisse as impossible drops its "false" condition. Mapping magasin onto
            // entvte moves the store condition onto entvte.no_magasin.
            f.AddImpossibleExtraction(new[] { "Caisse" });
            f.PreciseTableToUse("magasin", "entvte");
            Assert.Equal("entvte.no_magasin IN ('4')", f.SQLFilter);

            // Mapping Magasin to "**aucunetable**" removes its condition as well, leaving an empty
            // filter.
            f.PreciseTableToUse("Magasin", "**aucunetable**");
            Assert.Equal("", f.SQLFilter);
        }

        [Fact]
        public void SansFiltreActif_PasDeCondition()
        {
            // The session's Date.Vte filter has no values and every store is included, so there is
            // nothing to filter and not even quarantine conditions are produced.
            var f = new UserFilterComponent((ISqlConnectionsPool)null, (IParamsValues)null, "<Filtres><Filtre Nom=\"Date.Vte\" /></Filtres>", "FROM entvte");
            f.IncludeAll("Magasin");
            Assert.Equal("", f.SQLFilter);
        }
    }
}
