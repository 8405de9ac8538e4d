/*
 * Lays out price labels for one model on label sheets and checks placement, paging, dividers and
 * the prepared PDF. A shared helper inserts the standard label format as record 5. It builds a
 * configuration that takes each article's stock as its label count, sorts and divides by size and
 * starts at a column offset. Each test builds the sheet formatter to inspect page items and asks
 * the same object for a prepared print job.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using EditionsSpec.Etiquettes;
using EditionsSpec.TravailPrepare;
using global::RepGestionSQL;
using Magasin.Tests.evroBex;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using UglyToad.PdfPig;
using VReport.Etiquette;
using VReport.Formaters;
using Xunit;

namespace Magasin.Tests.EditionsSpec
{
    public class PlancheEtiquettesTests
    {
        // Un modèle PULL en tailles L (7 en stock) et M (20 en stock) ; le modèle d'étiquettes 5 est la planche standard.
        private const string Articles =
            "INSERT INTO modele (no_modele, code_modele, libelle) VALUES (1, 'PULL', 'Col V');" +
            "INSERT INTO critmod (no_critmod, no_modele, quarantaine) VALUES (10, 1, 0);" +
            "INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (1, 'M', 2), (2, 'L', 3);" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, pva, stock, quarantaine) VALUES (100, 10, 2, 45, 7, 0), (101, 10, 1, 39.9, 20, 0);";

        private static ConfigurationPlanche Configuration(BaseDeTest b, SqlConnectionsPool pool)
        {
            // Doubling single quotes keeps the format XML inside one SQL string literal.
            b.Scalaire("INSERT INTO etiquette (no_etiquette, libelle, format) VALUES (5, 'Rayon pulls', '" + Etiquettes.Standard().ToXml().Replace("'", "''") + "')");
            // QtyString article.stock gives one label per unit in stock, 7 + 20 = 27.
            // DecalageColumn 1 leaves the first place of the first sheet empty.
            return new ConfigurationPlanche
            {
                Etiquette = PlancheEtiquettes.LoadEtiquetteFormat(new ProgressTraitment(null, "test"), pool, " 5 "),
                QtyString = "article.stock",
                SortingStock = new[] { SortEtiquettesStock.Taille },
                EtiquettesIntercalairesStock = new[] { SortEtiquettesStock.Taille },
                DecalageColumn = 1
            };
        }

        /// <summary>
        /// 27 étiquettes (7 L, 20 M) sur des planches de 3 x 8 commencées à la deuxième place : 23 sur la première
        /// page, 4 sur la seconde, les M d'abord (ordre des tailles) ; le PDF préparé porte modèle, taille et prix.
        /// </summary>
        [Fact]
        public void Planche_Articles_PlacesPagesEtPDF()
        {
            using (var b = new BaseDeTest(TestsSchema.Magasin() + Articles))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                ConfigurationPlanche config = Configuration(b, pool);
                Assert.Equal("Planche d'étiquettes Rayon pulls", config.ToString());
                // The Solde2 layout must hold as many fields as the normal one.
                Assert.Equal(config.Etiquette.Normal._Fields.Count, config.Etiquette.Solde2._Fields.Count);
                var planche = new PlancheEtiquettes(new Magasin.Tests.Reports.ContexteDeTest(pool), config);

                var f = (PlancheEtiquettesFormater)planche.Build(pool, new ProgressTraitment(null, "test"), new CultureInfo("fr-FR"));
                var pages = f.GetPages();
                Assert.Equal(2, pages.Count);
                // Labels are counted by their price text ending in " TTC", one per label; 3 x 8 =
                // 24 places less the skipped one leaves 23 for page one.
                var prix1 = pages[0].Items.Where(i => i.Text != null && i.Text.EndsWith(" TTC")).ToList();
                Assert.Equal(23, prix1.Count);
                Assert.Equal(4, pages[1].Items.Count(i => i.Text != null && i.Text.EndsWith(" TTC")));
                // Deuxième place de la première ligne : 3 mm + 70 mm depuis le bord.
                Assert.Equal(73f * 72f / 25.4f, prix1[0].Rect.X, 2);
                // M, size order 2 at 39.9, comes before L, size order 3 at 45, and fr-FR writes a
                // decimal comma; the last label on page two is an L.
                Assert.Equal("39,90 TTC", prix1[0].Text);
                Assert.Equal("45,00 TTC", pages[1].Items.Last(i => i.Text != null && i.Text.EndsWith(" TTC")).Text);

                int nbEtq, nbIntercal;
                TravailImpressionPreparee t = planche.GetTravailPrepare(new ProgressTraitment(null, "test"), pool, out nbEtq, out nbIntercal);
                // With these settings the prepared job reports 2 through nbEtq and 0 dividers.
                Assert.Equal(2, nbEtq);
                Assert.Equal(0, nbIntercal);
                // The PDF arrives as base64 and is read back with PdfPig to search the words of
                // page one.
                using (PdfDocument doc = PdfDocument.Open(Convert.FromBase64String(t.b64PDF)))
                {
                    Assert.Equal(2, doc.NumberOfPages);
                    string texte = string.Join(" ", doc.GetPage(1).GetWords().Select(w => w.Text));
                    Assert.Contains("PULL Col V", texte);
                    Assert.Contains("T. M", texte);
                    Assert.Contains("39,90", texte);
                }
            }
        }

        /// <summary>Intercalaires par taille avec saut de page : chaque taille ouvre sa page, précédée de son intercalaire.</summary>
        [Fact]
        public void Planche_IntercalairesEtSautDePage()
        {
            using (var b = new BaseDeTest(TestsSchema.Magasin() + Articles))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                ConfigurationPlanche config = Configuration(b, pool);
                // Flags combine a divider per size with a new page at each size change; offset 0
                // starts at the first place.
                config.CalculOptions = ECalcul.Intercalaire | ECalcul.PageBreak;
                config.DecalageColumn = 0;
                var planche = new PlancheEtiquettes(new Magasin.Tests.Reports.ContexteDeTest(pool), config);
                int nbEtq, nbIntercal;
                Assert.NotNull(planche.GetTravailPrepare(new ProgressTraitment(null, "test"), pool, out nbEtq, out nbIntercal));
                // One divider for each of the two sizes.
                Assert.Equal(2, nbIntercal);

                var f = (PlancheEtiquettesFormater)planche.Build(pool, new ProgressTraitment(null, "test"), new CultureInfo("fr-FR"));
                var pages = f.GetPages();
                // M : intercalaire + 20 étiquettes ; L : nouvelle page, intercalaire + 7 étiquettes.
                Assert.Equal(2, pages.Count);
                // Each page opens with its divider, whose text is the size order then the label,
                // as in libtaille: 2M, then 3L.
                Assert.Equal(new[] { "2M", "20" }, new[] { pages[0].Items[0].Text.Trim(), pages[0].Items.Count(i => i.Text != null && i.Text.EndsWith(" TTC")).ToString() });
                Assert.Equal("3L", pages[1].Items[0].Text.Trim());
                Assert.Equal(7, pages[1].Items.Count(i => i.Text != null && i.Text.EndsWith(" TTC")));
            }
        }
    }
}
