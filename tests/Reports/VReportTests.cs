/*
 * Two report subclasses fill a DataSet inside OnBuild. One reads movements from a test database
 * and groups them by member, and the other adds constant rows under two nested levels. Build
 * returns a formatter, which is either rendered to PDF and read back with PdfPig or paged in
 * memory in listing mode. Each row passed to AddData carries one value for each level, followed by
 * one value for each column, in declaration order.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using UglyToad.PdfPig;
using VReport.Configuration;
using VReport.Constantes;
using VReport.Formaters;
using VReport.ReportDatas;
using VReport.Renderer;
using Xunit;

namespace Magasin.Tests.Reports
{
    public class VReportTests
    {
        /// <summary>
        /// The fr-FR culture gives the comma decimals, such as 30,50, that the assertions expect.
        /// </summary>
        private static readonly CultureInfo Fr = new CultureInfo("fr-FR");

        /// <summary>
        /// Soldes par membre, comme une balance : un niveau client libellé par LibRequest, deux
        /// colonnes monétaires, les soldes nuls cachés, tri par solde décroissant, total.
        /// </summary>
        private class SoldesMembres : global::VReport.VReport
        {
            public SoldesMembres() : base(new ParamsValues()) { }

            /// <summary>
            /// Titles, levels and columns are declared before the DataSet is created from this
            /// report. That DataSet's rows are then one level value and two column values.
            /// </summary>
            protected override DataSet OnBuild(ISqlConnectionsPool SQLLink, ProgressTraitment BuildTraitment, CultureInfo RenderCulture)
            {
                SetName(RenderCulture, "Soldes des membres");
                RefTitle[RenderCulture] = "Client";
                // LibRequest maps each no_membre key to the label printed for the level.
                // ProvideTotal adds the Total line checked in the test.
                LevelParameter client = new LevelParameter { LibRequest = "SELECT no_membre, '', nom FROM membre", ProvideTotal = true };
                // With coNE, a member is shown only when {SOLDE} is not 0. Member 3 has 5 + (-5) =
                // 0 and is hidden.
                client.ShowCondition.IsActive = true;
                client.ShowCondition.Operand1 = "{SOLDE}";
                client.ShowCondition.Operand2 = "0";
                client.ShowCondition.Operator = ConditionOperator.coNE;
                // Sorting descending on {SOLDE} puts member 2 (100) before member 1 (10,50 + 20 =
                // 30,50).
                client.SortDescription = new DataSetSorter(new[] { new DataSetSorter.Descriptor("{SOLDE}", ReportSortOrder.soDescent) });
                LevelsDesc.Add(client);
                ColumnParameter mvt = new ColumnParameter { Order = 0, Type = ElementFieldType.ftCurrency };
                mvt.Title[RenderCulture] = "Mouvements";
                ColumnsDesc.Add(mvt);
                // The {SOLDE} UID is what the show condition and the sorter refer to by name.
                ColumnParameter solde = new ColumnParameter { Order = 1, UID = "{SOLDE}", Type = ElementFieldType.ftCurrency, DataAreDiff = true };
                solde.Title[RenderCulture] = "Solde";
                ColumnsDesc.Add(solde);

                DataSet ds = new DataSet(BuildTraitment, SQLLink, this, RenderCulture);
                // This currency label is what appears as "(EUR)" in the rendered PDF.
                ds.SetLibelleMonnaie("EUR");
                SQLDirectReader r = new SQLDirectReader(SQLLink, "SELECT no_membre, montant FROM mouvement ORDER BY no");
                // Each movement becomes one row: the member key, then its amount once for each of
                // the two columns.
                r.DatasTraitment += (rd, res) =>
                {
                    while (res.DataReader.Read())
                        ds.AddData(new object[] { res.DataReader.GetValue(0), res.DataReader.GetDecimal(1), res.DataReader.GetDecimal(1) });
                };
                r.Execute(BuildTraitment);
                return ds;
            }
        }

        [Fact]
        public void Rapport_DeLaBase_EnPDF_RelU()
        {
            // Per member, the balances are 30,50, 100 and 0, so the expected grand total is
            // 130,50.
            using (var b = new BaseDeTest(
                "CREATE TABLE membre (no_membre int PRIMARY KEY, nom varchar(30));" +
                "INSERT INTO membre VALUES (1, 'DUPONT Jean'), (2, 'MARTIN Luc'), (3, 'ZOLA Anne');" +
                "CREATE TABLE mouvement (no serial, no_membre int, montant numeric(12,2));" +
                "INSERT INTO mouvement (no_membre, montant) VALUES (1, 10.50), (2, 100), (1, 20), (3, 5), (3, -5);"))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                IPrintableFormater f = new SoldesMembres().Build(pool, new ProgressTraitment(null, "test"), Fr);
                string fichier = Path.GetTempFileName();
                try
                {
                    new PDF(f).Render(new ProgressTraitment(null, "test"), null, fichier);
                    using (PdfDocument doc = PdfDocument.Open(fichier))
                    {
                        Assert.Equal(1, doc.NumberOfPages);
                        string texte = string.Join(" ", doc.GetPage(1).GetWords().Select(w => w.Text));
                        Assert.Contains("Soldes des membres", texte);
                        Assert.Contains("(EUR)", texte);
                        // ZOLA (solde 0) est caché ; MARTIN (100) passe avant DUPONT (30,50).
                        Assert.DoesNotContain("ZOLA", texte);
                        // The whole text is passed as the failure message so that a failed
                        // ordering shows what was printed.
                        Assert.True(texte.IndexOf("MARTIN") < texte.IndexOf("DUPONT"), texte);
                        Assert.Contains("30,50", texte);
                        Assert.Contains("Total", texte);
                        // 100 + 30,50 = 130,50. The hidden zero balance changes nothing in the
                        // sum.
                        Assert.Contains("130,50", texte);
                    }
                }
                finally { File.Delete(fichier); }
            }
        }
            /// <summary>Ventes par magasin puis par vendeur, lignes de données sans base.</summary>
        private class VentesVendeurs : global::VReport.VReport
        {
            public VentesVendeurs() : base(new ParamsValues()) { }

            protected override DataSet OnBuild(ISqlConnectionsPool SQLLink, ProgressTraitment BuildTraitment, CultureInfo RenderCulture)
            {
                SetName(RenderCulture, "Ventes");
                // Level 0 is the store and carries the total, and level 1 is the seller under it.
                LevelsDesc.Add(new LevelParameter { Order = 0, ProvideTotal = true });
                LevelsDesc.Add(new LevelParameter { Order = 1 });
                ColumnsDesc.Add(new ColumnParameter { Type = ElementFieldType.ftCurrency });
                DataSet ds = new DataSet(BuildTraitment, SQLLink, this, RenderCulture);
                // Seller rows with the same keys add up. Anne gets 10 + 1 = 11, the Nord store
                // gets 11 + 2,5 = 13,50, and the total is 13,50 + 5 = 18,50.
                ds.AddData(new object[] { "Sud", "Paul", 5m });
                ds.AddData(new object[] { "Nord", "Anne", 10m });
                ds.AddData(new object[] { "Nord", "Marc", 2.5m });
                ds.AddData(new object[] { "Nord", "Anne", 1m });
                return ds;
            }
        }

        [Fact]
        public void DeuxNiveaux_SommesImbriquees_EnModeListing()
        {
            // A null pool is enough here because these rows do not use SQL.
            var f = (PrintableFormater)new VentesVendeurs().Build(null, new ProgressTraitment(null, "test"), Fr);
            f.SetReportOption("listing-mode", 1);
            var pages = f.GetPages();
            Assert.Single(pages);
            // Only page items with text are kept, in page order.
            string texte = string.Join(" ", pages[0].Items.Where(i => !string.IsNullOrEmpty(i.Text)).Select(i => i.Text));
            // Nord (13,50 = Anne 11 + Marc 2,5) avant Sud, chaque vendeur sous son magasin, puis le total.
            Assert.Contains("Nord 13,50   Anne 11,00   Marc 2,50 Sud 5,00   Paul 5,00 Total 18,50", texte);
            // Two values cannot fill two levels plus one column, so AddData throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new DataSet(null, null, new VentesVendeurs(), Fr).AddData(new object[] { "Nord", 1m }));
        }
    }
}
