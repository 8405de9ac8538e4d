/*
 * Runs searches with the vendor search box against a vendor table, checking how typed text becomes
 * a single choice and which vendors are kept out.
 */
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using Xunit;

namespace Magasin.Tests.UI
{
    public class AvRechFileTests
    {
        /// <summary>
        /// Vendor 3 is quarantined. Vendor 4 has LIKE wildcards (% and _) in its name and a null
        /// first name.
        /// </summary>
        private const string Vendeurs =
            "CREATE TABLE vendeur (no_vendeur bigint PRIMARY KEY, code_vendeur integer, nom varchar, prenom varchar, quarantaine integer);" +
            "INSERT INTO vendeur VALUES (1, 10, 'Dupont', 'Jean', 0), (2, 11, 'Dupond', 'Paul', 0), (3, 12, 'Martin', 'Léa', 1), (4, 13, '100%_x', NULL, 0);";

        [Fact]
        public void Recherche_UnSeulResultatEstPris_QuarantaineEtIgnoreRefEcartes()
        {
            using (var b = new BaseDeTest(Vendeurs))
            {
                // IgnoreRef "1" keeps vendor 1, Dupont, out of every result.
                var r = new global::AvTextBox.AvRechFile { SqlPool = new SqlConnectionsPool(b.ConnectionString), TableToUse = global::AvTextBox.AvRechFile.table.Vendeur, IgnoreRef = "1" };
                int fins = 0;
                r.EvFinRecherche += (s, e) => fins++;

                // "10" matches no vendor number, and the only label starting with it belongs to
                // vendor 1, which is ignored, so no choice is made.
                r.Text = "10";   // numéro 10 : aucun ; libellé commençant par « 10 » : Dupont, mais il est ignoré
                r.Rechercher();
                Assert.Equal("", r.Choix);

                // "13 100%_" matches only vendor 4, whose wildcards are compared as plain text. It
                // is taken, and the text is completed with nothing added for the null first name.
                // EvFinRecherche fired for both searches, including the one that found nothing.
                r.Text = "13 100%_";
                r.Rechercher();
                Assert.Equal(4L, r.ChoixNo);
                Assert.Equal("13 100%_x", r.Text);
                Assert.Equal(2, fins);

                // Choosing quarantined vendor 3 directly fails CheckMustExist.
                r.Choix = "3";
                Assert.False(r.CheckMustExist(false));
                // Setting Choix to an allowed vendor fills the text as code, name and first name.
                r.Choix = "2";
                Assert.Equal("11 Dupond Paul", r.Text);
                Assert.True(r.CheckMustExist(false));
            }
        }
    }
}
