/*
 * Builds a Browse list over a payment table joined to summed amounts. It checks the generated
 * rows, their reference values, the extra selected columns, the column total and selection by
 * reference.
 */
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using RepCommon;
using Xunit;

namespace Magasin.Tests.UI
{
    public class BrowseTests
    {
        /// <summary>
        /// The payments are espèces (amounts 10.5 + 4.5 = 15), chèque (7) and carte, which has no
        /// amounts and has remiseaveugle set to false.
        /// </summary>
        private const string Reglements =
            "CREATE TABLE reglement (no_reglement bigint PRIMARY KEY, libelle text, flag integer, remiseaveugle boolean);" +
            "CREATE TABLE modreg (no_reglement bigint, rg numeric);" +
            "INSERT INTO reglement VALUES (1, 'espèces', 32, true), (2, 'chèque', 0, true), (3, 'carte', 0, false);" +
            "INSERT INTO modreg VALUES (1, 10.5), (1, 4.5), (2, 7);";

        [Fact]
        public void GeneListe_CellulesReferenceDonneesEtTotal()
        {
            using (var b = new BaseDeTest(Reglements))
            {
                // The label is shown in upper case, and AutoTrie sorts the list on it, so CHÈQUE
                // comes before ESPÈCES.
                var libelle = new global::Browse.BrowseColumnHeader { ChampSQL = "r.libelle", FormatChamp = ColumnCasing.EN_MAJUSCULE, AutoTrie = true };
                // The COALESCE turns a missing sum into 0. AutoGt totals the column: 15 + 7 = 22
                // over the rows that remain.
                var montant = new global::Browse.BrowseColumnHeader { ChampSQL = "COALESCE(m.rg, 0)", AutoGt = true };
                var liste = new global::Browse.Browse
                {
                    SqlPool = new SqlConnectionsPool(b.ConnectionString),
                    SqlAddTable = "reglement AS r LEFT JOIN (SELECT no_reglement, SUM(rg) AS rg FROM modreg GROUP BY no_reglement) AS m USING(no_reglement)",
                    SqlAddWhere = "r.remiseaveugle = true",
                    SqlChampDeReference = "r.no_reglement",
                    SqlAddColSelect = "r.flag, r.libelle"
                };
                liste.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { libelle, montant });
                // The list is hosted on a shown form before it is generated.
                var fenetre = new System.Windows.Forms.Form();
                fenetre.Controls.Add(liste);
                fenetre.Show();

                // GeneListeNonThread fills the list on the calling thread, so the checks that
                // follow can run straight away.
                liste.GeneListeNonThread();

                // Carte is filtered out by SqlAddWhere, leaving two rows.
                Assert.Equal(2, liste.Items.Count);
                Assert.Equal("CHÈQUE", liste.Items[0].Text);
                Assert.Equal("2", liste.GetChampDeReference(0).ToString());
                // Row 1 is espèces. Extra column 0 is its flag (32), and extra column 1 is its raw
                // label in its original case.
                Assert.Equal(32, System.Convert.ToInt32(liste.GetCustomData(1, 0)));
                Assert.Equal("espèces", liste.GetCustomData(1, 1));
                Assert.Equal(22m, liste.donneeTotal.data[1].Decimal);

                // Selecting reference 1 selects the espèces row, and GetCustomData with only a
                // column index then reads from that row.
                liste.SelectReference = 1L;
                Assert.Equal("espèces", liste.GetCustomData(1));
                fenetre.Dispose();
            }
        }
    }
}
