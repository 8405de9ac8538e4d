/*
 * Builds the BrouillardCaisse report over one day of sales in one store, with option flags that
 * choose which parts and cash registers are edited. Construire sets the options and a sales filter
 * fixed to 10 March 2026, builds the report and returns its DataSet. In that DataSet each page
 * line holds parts, and each part holds labelled lines with a count in Values[0] and an amount in
 * Values[1]. Parties and Ligne walk that tree by label so each test can check the pages, the parts
 * and individual totals. The first test also renders the PDF and reads its text back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using EditionsSpec.Brouillard;
using Filters;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using RepCommon;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using UglyToad.PdfPig;
using VReport.Formaters;
using VReport.ReportDatas;
using VReport.Renderer;
using Xunit;
using O = RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions;

namespace Magasin.Tests.Reports
{
    public class BrouillardCaisseTests
    {
        private static readonly CultureInfo Fr = new CultureInfo("fr-FR");

        /// <summary>
        /// Journée du 10/03/2026 au magasin Paris : caisse 1 clôturée (une vente de 2 à 20 €, un retour de 5 €, payés
        /// 12 € espèces et 8 € carte, remboursé 5 € espèces, fond de caisse 150 €, une facture), caisse 2 non clôturée
        /// (une vente de 8 € payée par chèque).
        /// </summary>
        private static string Journee()
        {
            // The reglement flag values come from ComportementReglement, so the three payment
            // modes behave as cash, card and cheque. Their libellecourt (ESP, CB, CHQ) is the
            // label of the report lines.
            return Magasin.Tests.norteRo.QueVeuxTuTests.Schema() +
                "INSERT INTO monnaies (no_monnaies, nom, symbole, code_int) VALUES (1, 'Euro', '€', 'EUR');" +
                "INSERT INTO magasin (no_magasin, code_magasin, nom, no_monnaies, quarantaine, jourouverture) VALUES (1, 1, 'Paris', 1, 0, 0);" +
                string.Format("INSERT INTO reglement (no_reglement, flag, libelle, libellecourt) VALUES (1, {0}, 'Espèces', 'ESP'), (2, {1}, 'Carte', 'CB'), (3, {2}, 'Chèque', 'CHQ');",
                    (int)ComportementReglement.fEspeces, (int)ComportementReglement.fCarte, (int)ComportementReglement.fCheque) +
                "INSERT INTO entvte (no_entvte, no_magasin, caisse, date_vte, findejournee, controle, quarantaine) VALUES (10, 1, 1, '2026-03-10', true, 'OK', 0), (20, 1, 2, '2026-03-10', false, '', 0);" +
                "INSERT INTO vendeur (no_vendeur, nom, prenom) VALUES (5, 'martin', 'paul');" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, typevente, n_debit, no_vendeur) VALUES (100, 10, 0, 1, 5), (101, 10, 0, 2, 5), (200, 20, 0, 1, 5);" +
                "INSERT INTO detvte (no_ligvte, qt_vte, pv, pvt, statutvte, defectueux) VALUES (100, 2, 10, 20, 0, false), (101, -1, 5, -5, 0, false), (200, 1, 8, 8, 0, false);" +
                "INSERT INTO modreg (no_ligvte, no_reglement, rg, valeurdevise, date_dif) VALUES (100, 1, 12, 0, '0001-01-01'), (100, 2, 8, 0, '0001-01-01'), (101, 1, -5, 0, '0001-01-01'), (200, 3, 8, 0, '0001-01-01');" +
                "INSERT INTO gestioncaisse (no_entvte, no_monnaies, fondcaisse, remiseespece) VALUES (10, 1, 150, 0);" +
                "INSERT INTO facture (no_facture, codefacture, ac_nom, t_pvttc, t_annulation) VALUES (1, 42, 'DUPONT', 20, false);" +
                "INSERT INTO ligvtefacture (no_facture, no_ligvte) VALUES (1, 100);";
        }

        /// <summary>
        /// The Formater is also returned through the out parameter, so a test can render the same
        /// report to PDF.
        /// </summary>
        private static DataSet Construire(ISqlConnectionsPool Pool, O Options, out IPrintableFormater Formater)
        {
            var edt = new BrouillardCaisse(new ParamsValues());
            edt.BrouillardOptions = Options;
            // Both date bounds are 10 March 2026, so only the two sale headers of that day are
            // selected.
            edt.Filters = FilterComponent.CreateForEntvte(Pool, new ParamsValues(), new DateTime(2026, 3, 10), new DateTime(2026, 3, 10), true, 0, 0, null);
            Formater = edt.Build(Pool, new ProgressTraitment(null, "test"), Fr);
            // The cast to VReportFormater gives access to the computed DataSet without rendering
            // anything.
            return ((VReportFormater)Formater).Datas;
        }

        /// <summary>Nombre et montant de la ligne de la partie de la page.</summary>
        private static object[] Ligne(DataSet Ds, string Page, string Partie, string Libelle)
        {
            // The page is matched by label prefix, the part and line by exact label. Single throws
            // if any level matches none or several, which is why tests with two pages for the
            // store use the full "1 Paris - Caisse 1" prefix.
            DataSetLine l = Ds.Lines.Single(p => p.Libelle.StartsWith(Page)).Children.Single(s => s.Libelle == Partie).Children.Single(x => x.Libelle == Libelle);
            // Count and amount are converted to decimal so they compare with decimal literals. A
            // null value, such as the amount of the Tickets line, stays null.
            return new[] { l.Values[0], l.Values[1] }.Select(v => v == null ? null : (object)Convert.ToDecimal(v)).ToArray();
        }

        private static string[] Parties(DataSet Ds, string Page)
        {
            // Returns the part labels of the page in report order.
            return Ds.Lines.Single(p => p.Libelle.StartsWith(Page)).Children.Select(s => s.Libelle).ToArray();
        }

        /// <summary>
        /// Le Z de l'imprimante Windows (ventes, remise en banque) : seule la caisse clôturée est éditée, avec ses
        /// encaissements, sa caisse, ses ventes et sa remise en banque ; le PDF en est relu.
        /// </summary>
        [Fact]
        public void Z_JourneeCloturee_TotauxEtParties_EnPDF()
        {
            using (var b = new BaseDeTest(Journee()))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                IPrintableFormater f;
                // With these options only the closed register 1 gets a page. Register 2 has
                // findejournee false and is left out.
                DataSet ds = Construire(pool, O.VENTES_EDITION | O.REMISE_BANQUE_EDITION, out f);

                Assert.Equal(new[] { "1 Paris - Caisse 1 - 10/03/2026" }, ds.Lines.Select(l => l.Libelle).ToArray());
                Assert.Equal(new[] { "Journée", "Encaissements", "Caisse", "Ventes", "Remise en banque" }, Parties(ds, "1 Paris"));
                Assert.Equal(new object[] { 2m, 7m }, Ligne(ds, "1 Paris", "Encaissements", "ESP"));
                Assert.Equal(new object[] { 1m, 8m }, Ligne(ds, "1 Paris", "Encaissements", "CB"));
                // All register 1 payments: 12 + 8 - 5 = 15 over three operations, without the
                // cheque from register 2.
                Assert.Equal(new object[] { 3m, 15m }, Ligne(ds, "1 Paris", "Encaissements", "Total encaissé"));
                Assert.Equal(150m, Ligne(ds, "1 Paris", "Caisse", "Fond de caisse")[1]);
                // Two tickets, numbered by n_debit 1 and 2. The line has a count but no amount.
                Assert.Equal(new object[] { 2m, null }, Ligne(ds, "1 Paris", "Ventes", "Tickets"));
                Assert.Equal(new object[] { 2m, 20m }, Ligne(ds, "1 Paris", "Ventes", "Ventes"));
                Assert.Equal(new object[] { -1m, -5m }, Ligne(ds, "1 Paris", "Ventes", "Retours"));
                // The turnover nets sales against returns: quantity 2 - 1 = 1, amount 20 - 5 = 15.
                Assert.Equal(new object[] { 1m, 15m }, Ligne(ds, "1 Paris", "Ventes", "Chiffre d'affaires"));
                // The one card payment of 8 is what goes to the bank.
                Assert.Equal(new object[] { 1m, 8m }, Ligne(ds, "1 Paris", "Remise en banque", "Total cartes"));

                string fichier = Path.GetTempFileName();
                try
                {
                    new PDF(f).Render(new ProgressTraitment(null, "test"), null, fichier);
                    using (PdfDocument doc = PdfDocument.Open(fichier))
                    {
                        string texte = string.Join(" ", doc.GetPage(1).GetWords().Select(w => w.Text));
                        // The title shows the filter's date range, formatted in fr-FR.
                        Assert.Contains("Brouillard de caisse du 10/03/2026 au 10/03/2026", texte);
                        Assert.Contains("150,00", texte);
                        Assert.Contains("Euro", texte);
                    }
                }
                finally { File.Delete(fichier); }
            }
        }

        /// <summary>Ligne 102 payée 50 € espèces puis 20 € rendus : une seule opération espèces (30 €).</summary>
        [Fact]
        public void Z_EspecesRenduesSurLaMemeLigne_UneSeuleOperation()
        {
            using (var b = new BaseDeTest(Journee() +
                "INSERT INTO ligvte (no_ligvte, no_entvte, typevente, n_debit, no_vendeur) VALUES (102, 10, 0, 3, 5);" +
                "INSERT INTO detvte (no_ligvte, qt_vte, pv, pvt, statutvte, defectueux) VALUES (102, 1, 30, 30, 0, false);" +
                "INSERT INTO modreg (no_ligvte, no_reglement, rg, valeurdevise, date_dif) VALUES (102, 1, 50, 0, '0001-01-01'), (102, 1, -20, 0, '0001-01-01');"))
            {
                IPrintableFormater f;
                DataSet ds = Construire(new SqlConnectionsPool(b.ConnectionString), O.VENTES_EDITION | O.REMISE_BANQUE_EDITION, out f);
                Assert.Equal(new object[] { 3m, 37m }, Ligne(ds, "1 Paris", "Encaissements", "ESP"));
            }
        }

        /// <summary>
        /// Le brouillard de fin de journée en édition non définitive, avec les parties de détail : la caisse non
        /// clôturée est éditée et marquée, une page de total suit, les ventes (non demandées) n'y sont pas.
        /// </summary>
        [Fact]
        public void NonDefinitif_AvecDetails_PageDeTotal()
        {
            using (var b = new BaseDeTest(Journee()))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                IPrintableFormater f;
                // The non-final edition includes the unclosed register 2. The detail flags add the
                // payment, sub-family, seller and accounting-document parts, and no Ventes part is
                // asked for.
                DataSet ds = Construire(pool, O.VENT_EDT_NON_DEF_TICJ | O.REGLEMENTS | O.CLIENTS | O.LIGNES_CLASSES | O.VENDEURS | O.DOCS_COMPTABLES, out f);

                // One page per register, then a Total page after the last one.
                Assert.Equal(new[] { "1 Paris - Caisse 1 - 10/03/2026", "1 Paris - Caisse 2 - 10/03/2026", "Total" }, ds.Lines.Select(l => l.Libelle).ToArray());
                Assert.Equal(new[] { "Journée", "Encaissements", "Caisse", "Détail des règlements", "Ventes par sous-famille", "Ventes par vendeur", "Documents comptables" },
                    Parties(ds, "1 Paris - Caisse 1"));
                // The unclosed register 2 page is marked by the first line of its first part.
                Assert.Equal("Édition non définitive : journée non clôturée", ds.Lines[1].Children[0].Children[0].Libelle);
                Assert.Equal(new object[] { 1m, 8m }, Ligne(ds, "1 Paris - Caisse 2", "Encaissements", "CHQ"));
                // The total page adds register 1's 15 over three operations to register 2's cheque
                // of 8: four operations, 23.
                Assert.Equal(new object[] { 4m, 23m }, Ligne(ds, "Total", "Encaissements", "Total encaissé"));
                // On the total page, the total line comes after every payment-mode line of its
                // part.
                Assert.Equal("Total encaissé", ds.Lines[2].Children.Single(s => s.Libelle == "Encaissements").Children.Last().Libelle);
                // Ticket 1 was paid 12 in cash; the payment detail lines carry an amount but no
                // count.
                Assert.Equal(new object[] { null, 12m }, Ligne(ds, "1 Paris - Caisse 1", "Détail des règlements", "Ticket 1 : ESP"));
                Assert.Equal(new object[] { 1m, 15m }, Ligne(ds, "1 Paris - Caisse 1", "Ventes par vendeur", "MARTIN Paul"));
                // On the total page the seller's figures add both registers: quantity 1 + 1 = 2
                // and amount 15 + 8 = 23.
                Assert.Equal(new object[] { 2m, 23m }, Ligne(ds, "Total", "Ventes par vendeur", "MARTIN Paul"));
                Assert.Equal(new object[] { 1m, 20m }, Ligne(ds, "1 Paris - Caisse 1", "Documents comptables", "Facture 42 : DUPONT"));
            }
        }
    }
}
