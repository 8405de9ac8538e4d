using System;
using System.IO;
using global::InfosReaders;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.InfosReaders
{
    public class InfosMagasinTests
    {
        private static string SchemaMagasin()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql")))
                dir = Path.GetDirectoryName(dir);
            return File.ReadAllText(Path.Combine(dir, "043_RepGestionBase", "src", "Schema", "magasin.sql"));
        }

        [Fact]
        public void Magasins_DepotLieEtFichesPartagees()
        {
            using (var b = new BaseDeTest(SchemaMagasin() +
                "INSERT INTO pays (no_pays, pays) VALUES (1, 'france');" +
                "INSERT INTO monnaies (no_monnaies, nom, symbole) VALUES (3, 'euro', '€');" +
                "INSERT INTO societe (no_societe, nom, no_pays) VALUES (4, 'MODE SA', 1);" +
                "INSERT INTO magasin (no_magasin, code_magasin, nom, ville, no_pays, no_monnaies, no_societe, code_depot, quarantaine, jourouverture) VALUES " +
                "(10, 1, 'Entrepôt', 'Lille', 1, 3, 4, NULL, 0, 2), (11, 2, 'Centre', 'Lille', 1, 3, 4, 10, 0, 2), (12, 3, 'Gare', 'Arras', 1, 3, NULL, NULL, 0, 2);"))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                InfosMagasin[] mags = InfosMagasin.CreateFromNos(new ProgressTraitment(null, "test"), pool, "12", "11", "99");

                // Les numéros inconnus sont ignorés, l'ordre est celui des numéros demandés.
                Assert.Equal(2, mags.Length);
                Assert.Equal("Gare", mags[0].Libelle);
                // Le dépôt est la fiche lue du magasin 10 ; un magasin sans dépôt prend le dépôt par défaut.
                Assert.Equal("10", mags[1].Depot.NoMagasin);
                Assert.Same(mags[1].Depot, mags[0].Depot);
                Assert.True(mags[1].Depot.IsDepot);
                // Pays et monnaie communs : une seule instance ; sans société, une fiche vide.
                Assert.Same(mags[0].Pays, mags[1].Pays);
                Assert.Same(mags[1].Pays, mags[1].Societe.Pays);
                Assert.Equal("€", mags[0].Monnaie.Symbole);
                Assert.Equal("", mags[0].Societe.NoSociete);
                Assert.Equal("MODE SA", mags[1].Societe.Libelle);
            }
        }
    }
}
