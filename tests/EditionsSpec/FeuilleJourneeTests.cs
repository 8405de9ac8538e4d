/*
 * Builds the daily sheet report for one register and one day and checks that its lines are split
 * by kind. Extra ticket rows extend the shared day: one with statutvte 2 and one flagged
 * annulation. The filter covers that single day for store 1. The built formatter yields one root
 * row whose children come in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EditionsSpec.FeuilleJournee;
using Filters;
using global::RepGestionSQL;
using Magasin.Tests.evroBex;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.EditionsSpec
{
    public class FeuilleJourneeTests
    {
        // Une journée de la caisse 2 du magasin de Lille : deux tickets (un pull à 30, un retour à -10), réglés en
        // espèces et par carte, et le fond de caisse.
        private const string Journee =
            "INSERT INTO monnaies (no_monnaies, nom, symbole, quarantaine) VALUES (1, 'Euro', 'EUR', 0);" +
            "INSERT INTO magasin (no_magasin, nom, code_magasin, no_monnaies, no_pays, quarantaine) VALUES (1, 'Lille', 1, 1, 1, 0);" +
            "INSERT INTO reglement (no_reglement, flag, libelle, libellecourt, no_monnaies, quarantaine, type_reg) VALUES (1, 2097152, 'Espèces', 'ESP', 1, 0, 'ES'), (2, 1572864, 'Carte', 'CB', 1, 0, 'CB');" +
            "INSERT INTO entvte (no_entvte, no_magasin, caisse, date_vte, findejournee, controle, quarantaine, fondcaisse) VALUES (10, 1, 2, '2026-03-10', true, '', 0, 150);" +
            "INSERT INTO ligvte (no_ligvte, no_entvte, n_debit, typevente) VALUES (100, 10, 1, 0), (101, 10, 2, 0);" +
            "INSERT INTO detvte (no_detvte, no_ligvte, qt_vte, pv, pvt, date_vte, statutvte, quarantaine) VALUES (1000, 100, 1, 30, 30, '2026-03-10', 0, 0), (1001, 101, -1, 10, -10, '2026-03-10', 0, 0);" +
            "INSERT INTO modreg (no_modreg, no_ligvte, no_reglement, rg, valeurdevise, date_dif, quarantaine) VALUES (2000, 100, 1, 30, 0, '2026-03-10', 0), (2001, 101, 2, -10, 0, '2026-03-10', 0);";

        /// <summary>La journée du brouillard, plus une ligne soldée et une ligne annulée : chaque sorte a sa ligne.</summary>
        [Fact]
        public void Feuille_LignesParSorte()
        {
            // Ticket row 102 sells 2 at 20 for 32 with statutvte 2; ticket row 103 holds a plain
            // detail on a ticket with annulation true.
            using (var b = new BaseDeTest(TestsSchema.Magasin() + Journee +
                "INSERT INTO ligvte (no_ligvte, no_entvte, n_debit, typevente, annulation) VALUES (102, 10, 3, 0, false), (103, 10, 4, 0, true);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, qt_vte, pv, pvt, date_vte, statutvte, quarantaine) VALUES (1002, 102, 2, 20, 32, '2026-03-10', 2, 0), (1003, 103, 1, 5, 5, '2026-03-10', 0, 0);"))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                var jour = new DateTime(2026, 3, 10);
                var f = new FeuilleJournee(new Magasin.Tests.Reports.ContexteDeTest(pool));
                // The same day is passed as both bounds, and the store list holds only store 1.
                f.Filter = FilterComponent.CreateForEntvte(pool, new ParamsValues(), jour, jour, false, 2, 2, new List<string> { "1" });
                var r = (global::VReport.Formaters.VReportFormater)f.Build(pool, new ProgressTraitment(null, "test"), new CultureInfo("fr-FR"));
                // Exactly one root row; its children are the kinds of line.
                Assert.Single(r.Datas.Lines);
                var lignes = r.Datas.Lines[0].Children;
                Assert.Equal(new[] { "Normale", "Solde", "Retour", "Annulé" }, lignes.Select(l => l.Libelle).ToArray());
                // Solde shows 32, the statutvte 2 line, and Retour shows -10 from the return
                // ticket, both in the second value of the child.
                Assert.Equal(32m, lignes[1].Values[1]);
                Assert.Equal(-10m, Convert.ToDecimal(lignes[2].Values[1]));
            }
        }
    }
}
