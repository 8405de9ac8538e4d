using Magasin.Tests.norteRo;
using Magasin.Tests.Reports;
using Magasin.Tests.RepGestionSQL;
using global::RepGestionSQL;
using torbeZo;
using Xunit;

namespace Magasin.Tests.RepMetier
{
    /// <summary>Fiche client (torbeZo.MetierClient) : recherche des doublons et carte du client.</summary>
    public class MetierClientTests
    {
        [Fact]
        public void Doublons_ClientVoisinTrouve_CarteDuClientLue()
        {
            // Durand et Durant, même adresse (sans complément ni téléphone) ; Martin ailleurs. Durand a la carte 5.
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() +
                "INSERT INTO adresses (no_adresses, adresse1, code_postal, ville) VALUES (1, '2 rue Haute', '69001', 'Lyon'), (2, '2 rue Haute', '69001', 'Lyon'), (3, '5 place Neuve', '59000', 'Lille');" +
                "INSERT INTO familleclient (no_familleclient, no_adresses, quarantaine) VALUES (1, 1, 0), (2, 2, 0), (3, 3, 0);" +
                "INSERT INTO membre (no_membre, nom, prenom, no_familleclient, quarantaine, t_lastmaj) VALUES (1, 'Durand', 'Paul', 1, 0, '2026-01-01'), (2, 'Durant', 'Paul', 2, 0, '2026-01-02'), (3, 'Martin', 'Jean', 3, 0, '2026-01-03');" +
                "INSERT INTO carte (no_carte, no_membre, quarantaine) VALUES (5, 1, 0);"))
            {
                // levenshtein et unaccent sont des extensions de la base (schéma public).
                var Cnx = new Npgsql.NpgsqlConnectionStringBuilder(b.ConnectionString);
                Cnx.SearchPath += ",public";
                var ctx = new ContexteDeTest(new SqlConnectionsPool(Cnx.ToString()));
                // Durand et Durant : la distance (21, les champs vides comptant leur tolérance) rapportée aux tolérances (35).
                var doublons = MetierClient.RetourClientEnDoublon(ctx);
                var d = Assert.Single(doublons);
                Assert.Equal(1L, d.No_Membre);
                var voisin = Assert.Single(d.MembreFusion);
                Assert.Equal(2L, voisin.No_Membre);
                Assert.Equal(21.0 / 35, voisin.Indice, 6);
                Assert.Equal(5L, d.MetierClient.GetCarteNoCarte());
            }
        }
    }
}
