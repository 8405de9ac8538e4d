using System;
using global::RepGestionBase;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using norteRo.Metier.Autre;
using norteRo.Utilitaire.Inventaires;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.norteRo
{
    /// <summary>Suppression d'un inventaire (MetierInventaire.MasseDelete) et liste des meilleures ventes (MetierTopVente) sur le schéma du magasin.</summary>
    public class InventaireEtTopVenteTests
    {
        private static void AvecContexte(BaseDeTest b, Action<ContexteReplicateur> Travail)
        {
            var pool = new SqlConnectionsPool(b.ConnectionString);
            var pt = new ProgressTraitment(null, "test");
            var conn = pool.GetConnection(pt);
            try
            {
                Travail(new ContexteReplicateur(pt, new RepEnvironment(new ReplicationDaemon(pool), null, "1"), conn));
            }
            finally
            {
                pool.Delock(conn);
            }
        }

        [Fact]
        public void MasseDelete_EffaceLInventaireEtSesLignesSeulement()
        {
            // Inventaires 1 (à effacer) et 2 (gardé), chacun avec un magasin, une ligne article, un modèle et une ancienne ligne.
            string Donnees =
                "INSERT INTO invent (no_invent, libelle) VALUES (1, 'a'), (2, 'b');" +
                "INSERT INTO invmagasin (no_invmagasin, no_invent, no_magasin) VALUES (11, 1, 1), (12, 2, 1);" +
                "INSERT INTO invnewarticle (no_article, no_invmagasin, qsi) VALUES (100, 11, 3), (100, 12, 4);" +
                "INSERT INTO invnewcritmod (no_critmod, no_invent) VALUES (50, 1), (50, 2);" +
                "INSERT INTO invarticle (no_invent, no_article) VALUES (1, 100), (2, 100);";
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees))
            {
                AvecContexte(b, ctx => MetierInventaire.MasseDelete(ctx, 1));
                Assert.Equal("2|12|4|2|2", b.Scalaire(
                    "SELECT string_agg(no_invent::text, ',') || '|' || (SELECT string_agg(no_invmagasin::text, ',') FROM invmagasin) || '|' || " +
                    "(SELECT string_agg(qsi::text, ',') FROM invnewarticle) || '|' || (SELECT string_agg(no_invent::text, ',') FROM invnewcritmod) || '|' || " +
                    "(SELECT string_agg(no_invent::text, ',') FROM invarticle) FROM invent"));
            }
        }

        [Fact]
        public void TopVente_UneSeuleListeGardeeEtRelue()
        {
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema()))
            {
                AvecContexte(b, ctx =>
                {
                    foreach (DateTime Jour in new[] { new DateTime(2026, 3, 1), new DateTime(2026, 3, 2) })
                    {
                        MetierTopVente Top = MetierTopVente.LoadFromTopVente(ctx, Jour);
                        Top.GetTopVenteEntDate(Jour);
                        Top.AddTopVente(" Pull ", "Rouge", "M", 1);
                        Top.AddTopVente("Jean", "Bleu", "40", 2);
                        Top.Sauvegarde(ctx);
                    }
                    MetierTopVente Relue = MetierTopVente.LoadFromTopVente(ctx, new DateTime(2026, 3, 2));
                    Assert.Equal(new DateTime(2026, 3, 2), Relue.GetTopVenteEntDate());
                });
                Assert.Equal("2026-03-02:pull,jean", b.Scalaire(
                    "SELECT string_agg(e.date::text || ':' || (SELECT string_agg(description, ',' ORDER BY position) FROM topvente t WHERE t.no_topventeent = e.no_topventeent), ';') FROM topventeent e"));
            }
        }
    }
}
