/*
 * Builds the BalanceClients report for a client with card 70, who has bought in two stores using
 * different currencies. Filtered to the Paris store, the report is rendered to PDF and page 1 is
 * checked for that store's currency name, the client's name and his 42.50 balance. The 9 from the
 * other store must not appear. With the filter emptied, both stores and so both currencies are in
 * scope, and Build must throw an ArgumentException.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using EditionsSpec.BalanceClients;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using UglyToad.PdfPig;
using VReport.Renderer;
using Xunit;

namespace Magasin.Tests.Reports
{
    public class BalanceClientsTests
    {
        /// <summary>
        /// Amounts are formatted in fr-FR, so the balance is looked for as "42,50" with a decimal
        /// comma.
        /// </summary>
        private static readonly CultureInfo Fr = new CultureInfo("fr-FR");

        /// <summary>
        /// Deux magasins aux monnaies différentes : la balance d'un seul (filtre Magasin) porte sa monnaie et le solde
        /// de son client ; celle des deux est refusée.
        /// </summary>
        [Fact]
        public void Balance_UnMagasin_EnPDF_MonnaiesMeleesRefusees()
        {
            using (var b = new BaseDeTest(Magasin.Tests.norteRo.QueVeuxTuTests.Schema() +
                "INSERT INTO monnaies (no_monnaies, nom, symbole, code_int) VALUES (1, 'Euro', '€', 'EUR'), (2, 'Franc suisse', 'CHF', 'CHF');" +
                "INSERT INTO magasin (no_magasin, code_magasin, nom, no_monnaies, quarantaine, jourouverture) VALUES (1, 1, 'Paris', 1, 0, 0), (2, 2, 'Genève', 2, 0, 0);" +
                "INSERT INTO membre (no_membre, nom, prenom) VALUES (7, 'dupont', 'jean');" +
                "INSERT INTO carte (no_carte, no_membre) VALUES (70, 7);" +
                "INSERT INTO reglement (no_reglement, flag, type_reg) VALUES (1, 0, 'rc');" +
                "INSERT INTO entvte (no_entvte, no_magasin, date_vte, quarantaine) VALUES (10, 1, now(), 0), (20, 2, now(), 0);" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, no_carte) VALUES (100, 10, 70), (200, 20, 70);" +
                "INSERT INTO modreg (no_modreg, no_ligvte, no_reglement, rg, quarantaine) VALUES (1000, 100, 1, 42.5, 0), (2000, 200, 1, 9, 0);"))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                // The XML filter keeps the Magasin criterion with only the value 1, so only the
                // Paris sale is read.
                var args = new BalanceClientsArgs { Sort = BalanceClientsSorts.ParNom, Filter = "<Filtres><Filtre Nom=\"Magasin\" Tous=\"false\"><Valeur>1</Valeur></Filtre></Filtres>" };
                var f = new BalanceClients(new ParamsValues(), pool, args).Build(pool, new ProgressTraitment(null, "test"), Fr);
                string fichier = Path.GetTempFileName();
                try
                {
                    new PDF(f).Render(new ProgressTraitment(null, "test"), null, fichier);
                    using (PdfDocument doc = PdfDocument.Open(fichier))
                    {
                        // All words on page 1 are joined with spaces so Contains can match across
                        // word boundaries.
                        string texte = string.Join(" ", doc.GetPage(1).GetWords().Select(w => w.Text));
                        Assert.Contains("Euro", texte);
                        // The stored 'dupont' / 'jean' is shown as the upper-cased surname
                        // followed by the capitalised first name.
                        Assert.Contains("DUPONT Jean", texte);
                        Assert.Contains("42,50", texte);
                        Assert.DoesNotContain("9,00", texte);
                    }
                }
                finally { File.Delete(fichier); }

                // An empty filter selects every store. The euro and franc suisse amounts would
                // then be mixed, and Build rejects the report.
                args.Filter = "";
                Assert.ThrowsAny<ArgumentException>(() => new BalanceClients(new ParamsValues(), pool, args).Build(pool, new ProgressTraitment(null, "test"), Fr));
            }
        }
    }
}
