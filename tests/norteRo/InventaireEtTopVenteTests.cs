/*
 * Runs inventory and top-sales code on the QueVeuxTuTests schema. It covers applying a scanned
 * file to an inventory with MAJInvBar, loading one inventory with its stores, preparing a new
 * inventory from stock, deleting one inventory in bulk, and saving a daily top-sales list on two
 * days. AvecContexte hands a body a context on a pooled connection and releases it in finally;
 * tests that need user parameters or daemon settings build their context inline. Results are read
 * back as one aggregated SQL string, so a single assertion covers several tables.
 */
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
        /// <summary>
        /// Runs Travail with a context on a connection from a new pool, with no user parameters.
        /// The connection is given back even if Travail throws.
        /// </summary>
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
        public void MAJInvBar_AppliqueLeFichierScanneALInventaire()
        {
            // Magasin 1, inventaire 1 (modèle 10 inventorié), fichier 5 : un code de l'article 100 (3 scannés, 1 déjà
            // appliqué), un code de taille sans article au magasin (4 scannés), un code inconnu.
            string Donnees =
                "INSERT INTO magasin (no_magasin, code_magasin) VALUES (1, 7);" +
                "INSERT INTO invent (no_invent, libelle, newformat) VALUES (1, 'inv', true);" +
                "INSERT INTO invmagasin (no_invmagasin, no_invent, no_magasin) VALUES (11, 1, 1);" +
                "INSERT INTO invnewcritmod (no_critmod, no_invent) VALUES (10, 1);" +
                "INSERT INTO code (no_code, code, type) VALUES (30, '3012345678901', 0), (31, '3012345678918', 0);" +
                "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (30, 10, 20), (31, 10, 21);" +
                "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin) VALUES (100, 10, 20, 1);" +
                "INSERT INTO invnewarticle (no_article, no_invmagasin, qsi) VALUES (100, 11, 1);" +
                "INSERT INTO entinvbar (no_entinvbar, libelle, no_invent, no_magasin) VALUES (5, 'scan', 1, 1);" +
                "INSERT INTO invcode (no_entinvbar, code, qte_d, qte_m, quarantaine, maj) VALUES " +
                "(5, '3012345678901', 3, 1, 0, 0), (5, '3012345678918', 4, 0, 0, 0), (5, '999', 2, 0, 0, 0);";
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                var pt = new ProgressTraitment(null, "test");
                var conn = pool.GetConnection(pt);
                try
                {
                    var maj = new global::RepGestionBase.Utilitaire.MAJInvBar();
                    // The argument string starts with the entinvbar key 5, which selects the
                    // scanned file to apply.
                    maj.InitTraitment(pt, new RepEnvironment(new ReplicationDaemon(pool), null, "1"), conn, System.Globalization.CultureInfo.InvariantCulture, "5 off");
                    maj.Execute();
                }
                finally
                {
                    pool.Delock(conn);
                }
                // For the first code, 3 scanned minus 1 already applied adds 2 to qsi 1, giving 3.
                // The size-21 code had no article, so a new article row with pa NULL gets qsi 4.
                // After the run, qte_m holds the full scanned quantity for both codes.
                Assert.Equal("20:3,21:4|3,4", b.Scalaire(
                    "SELECT string_agg(a.no_libtaille || ':' || ia.qsi, ',' ORDER BY a.no_libtaille) || '|' || " +
                    "(SELECT string_agg(qte_m::text, ',' ORDER BY no_invcode) FROM invcode WHERE code <> '999') " +
                    "FROM invnewarticle ia JOIN article a USING (no_article) WHERE ia.no_invmagasin = 11 AND a.no_magasin = 1 AND a.pa IS NULL"));
                // The unknown code 999 is not applied but is named in the application log, and its
                // invcode row is left out of the check above.
                Assert.Contains("999", (string)b.Scalaire("SELECT string_agg(message, ' ') FROM lignelogapplicatif"));
            }
        }

        [Fact]
        public void LoadInvent_LitLInventaireDemandeEtSesMagasins()
        {
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() +
                "INSERT INTO invent (no_invent, libelle, date) VALUES (1, 'mars', '2026-03-01'), (2, 'avril', '2026-04-01');" +
                "INSERT INTO invmagasin (no_invmagasin, no_invent, no_magasin) VALUES (11, 1, 1), (12, 1, 2), (13, 2, 1);"))
            {
                // La condition porte sur la table racine, une liste : l'inventaire demandé est lu, avec ses magasins.
                AvecContexte(b, ctx =>
                {
                    MetierInventaire Inv = MetierInventaire.LoadInvent(ctx, "1");
                    Assert.Equal("mars", Inv.GetInventLibelle());
                    // ClassTables[0][0] is the loaded invent row. Only its own two invmagasin rows
                    // hang under it, not the store of inventory 2.
                    Assert.Equal(2, Inv.ClassTables[0][0].GetTables("invmagasin").Count);
                });
            }
        }

        [Fact]
        public void PreparationInventaire_LignesDesArticlesEnStockEtInventairePret()
        {
            // Magasins 1 et 2 ; modèle PULL (critmod 10) : 5 en stock au magasin 1, rien au magasin 2.
            string Donnees =
                "INSERT INTO monnaies (no_monnaies, nom, quarantaine) VALUES (1, 'Euro', 0);" +
                "INSERT INTO magasin (no_magasin, code_magasin, nom, ville, t_nomsociete, no_monnaies, quarantaine) VALUES (1, 7, 'LILLE', 'Lille', 'SOC', 1, 0), (2, 8, 'ARRAS', 'Arras', 'SOC', 1, 0);" +
                "INSERT INTO modele (no_modele, code_modele, libelle, quarantaine) VALUES (5, 'PULL', 'Pull', 0);" +
                "INSERT INTO critmod (no_critmod, libelle, no_modele, quarantaine) VALUES (10, 'ROUGE', 5, 0);" +
                "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, pamp, qtraem) VALUES (100, 10, 20, 1, 5, 8, 0), (101, 10, 20, 2, 0, 8, 0);";
            using (var b = new BaseDeTest(QueVeuxTuTests.Schema() + Donnees))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                // Only this test sets IsTLR on the daemon, and PreparationInventaire runs with it
                // true.
                var daemon = new ReplicationDaemon(pool) { IsTLR = true };
                var pt = new ProgressTraitment(null, "test");
                var conn = pool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, new RepEnvironment(daemon, new TemplateObjet.ParamsControl.ParamsValues(), "1"), conn);
                    // The inventory is built in memory with no Sauvegarde call. The invent row
                    // checked below can only come from PreparationInventaire.
                    MetierInventaire inv = MetierInventaire.CreateInvent();
                    inv.SetInventLibelle("Inventaire de mars");
                    inv.SetInventDate(new DateTime(2026, 3, 31));
                    inv.SetInventFiltreXML("");
                    inv.SetInventNoMonnaies(1);
                    inv.SetInventState(InventaireStates.Creation);
                    inv.PreparationInventaire(ctx);
                }
                finally
                {
                    pool.Delock(conn);
                }
                // L'inventaire est prêt (état 2, avancement écrit) ; une ligne pour l'article en stock, les deux magasins inscrits.
                Assert.Equal("2|1,2|100:5:5", b.Scalaire(
                    "SELECT i.state || '|' || (SELECT string_agg(no_magasin::text, ',' ORDER BY no_magasin) FROM invmagasin) || '|' || " +
                    "(SELECT string_agg(no_article || ':' || qsr || ':' || qsb, ',') FROM invnewarticle) FROM invent i WHERE i.percentprepa IS NOT NULL"));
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
                // MasseDelete takes the no_invent as a number.
                AvecContexte(b, ctx => MetierInventaire.MasseDelete(ctx, 1));
                // Everything tied to inventory 1 is gone, including the invnewarticle row that is
                // reached only through invmagasin 11. Inventory 2 keeps its store 12, its qsi of
                // 4, its model and its older invarticle line.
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
                    // The same build-and-save sequence runs for two consecutive days.
                    foreach (DateTime Jour in new[] { new DateTime(2026, 3, 1), new DateTime(2026, 3, 2) })
                    {
                        MetierTopVente Top = MetierTopVente.LoadFromTopVente(ctx, Jour);
                        // The day is passed here before lines are added, and the reloaded list
                        // later reports it through the overload that takes no argument.
                        Top.GetTopVenteEntDate(Jour);
                        // The description is stored trimmed and in lower case: " Pull " becomes
                        // pull, as the final check shows.
                        Top.AddTopVente(" Pull ", "Rouge", "M", 1);
                        Top.AddTopVente("Jean", "Bleu", "40", 2);
                        Top.Sauvegarde(ctx);
                    }
                    MetierTopVente Relue = MetierTopVente.LoadFromTopVente(ctx, new DateTime(2026, 3, 2));
                    Assert.Equal(new DateTime(2026, 3, 2), Relue.GetTopVenteEntDate());
                });
                // Only one topventeent header survives, dated the second day, so saving a new day
                // replaces the previous list. Lines follow their position, pull then jean.
                Assert.Equal("2026-03-02:pull,jean", b.Scalaire(
                    "SELECT string_agg(e.date::text || ':' || (SELECT string_agg(description, ',' ORDER BY position) FROM topvente t WHERE t.no_topventeent = e.no_topventeent), ';') FROM topventeent e"));
            }
        }
    }
}
