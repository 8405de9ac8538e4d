/*
 * Covers two schema jobs on disposable PostgreSQL databases. The season-end Clean takes old rows
 * out of service by setting their quarantine flag. InfoTables reads foreign-key relations from the
 * catalog. The first test seeds rows dated 2020, plus some dated now(), and runs Clean with a
 * pooled connection. It then reads back every quarantine flag as one string. The second test
 * checks that a relation keeps its delete rule and maps to the right child column.
 */
using Magasin.Tests.RepGestionSQL;
using Npgsql;
using RepCommon;
using Xunit;

namespace Magasin.Tests.evroBex
{
    public class CleanSchemaTests
    {
        // Fin de saison (Clean) sur le schéma du magasin : les fichiers scannés, cartes prépayées, historique et journaux anciens sont
        // mis en quarantaine, les récents restent en service.
        [Fact]
        public void FinDeSaison_FichiersCartesEtHistoriqueAnciensMisEnQuarantaine()
        {
            // Each table gets a 2020 row, far older than the 6-month and 1-year limits. entmvtbar
            // and logapplicatif also get a row dated now(), which must stay in service.
            string Donnees =
                "INSERT INTO entmvtbar (no_entmvtbar, date) VALUES (1, '2020-01-01'), (2, now());" +
                "INSERT INTO entrecbar (no_entrecbar, date) VALUES (1, '2020-01-01');" +
                "INSERT INTO enttrabar (no_enttrabar, date) VALUES (1, '2020-01-01');" +
                "INSERT INTO entprixbar (no_entprixbar, date) VALUES (1, '2020-01-01');" +
                "INSERT INTO entinvbar (no_entinvbar, date) VALUES (1, '2020-01-01');" +
                "INSERT INTO cp_carte (no_cp_carte, date_emit, date_validite, verrou) VALUES (1, '2020-01-01', '2020-06-01', false);" +
                "INSERT INTO historique (no_historique, date) VALUES (1, '2020-01-01');" +
                "INSERT INTO logapplicatif (no_logapplicatif, libelle, date) VALUES (1, 'ancien', '2020-01-01'), (2, 'récent', now());";
            using (var b = new BaseDeTest(TestsSchema.Magasin() + Donnees))
            {
                var pool = new global::RepGestionSQL.SqlConnectionsPool(b.ConnectionString);
                var pt = new TemplateObjet.ProgressTraitment(null, "test");
                var conn = pool.GetConnection(pt);
                try
                {
                    var args = new global::solreVo.CronArgsTFS { Barres = true, MoisBarres = 6, TraitementCarteP = true, MoisCarteP = 6, Historique = true, Annee = 1, Journaux = true, MoisJournaux = 6 };
                    new global::solreVo.Clean(args).Traitement(pt, new global::RepGestionBase.RepEnvironment(new global::RepGestionBase.ReplicationDaemon(pool), new TemplateObjet.ParamsControl.ParamsValues(), "1"), conn);
                }
                finally
                {
                    // The connection is released in finally, so the pool gets it back even when
                    // Traitement throws.
                    pool.Delock(conn);
                }
                // The flags are joined with '|', and tables with two rows are listed in key order.
                // "1,0" therefore means the 2020 row went to quarantine and the current row did
                // not.
                Assert.Equal("1,0|1|1|1|1|1|1|1,0", b.Scalaire(
                    "SELECT (SELECT string_agg(quarantaine::text, ',' ORDER BY no_entmvtbar) FROM entmvtbar) || '|' || (SELECT quarantaine FROM entrecbar) || '|' || " +
                    "(SELECT quarantaine FROM enttrabar) || '|' || (SELECT quarantaine FROM entprixbar) || '|' || (SELECT quarantaine FROM entinvbar) || '|' || " +
                    "(SELECT quarantaine FROM cp_carte) || '|' || (SELECT quarantaine FROM historique) || '|' || (SELECT string_agg(quarantaine::text, ',' ORDER BY no_logapplicatif) FROM logapplicatif)"));
            }
        }

        // Le nettoyage (Clean) suit les clés étrangères du schéma : la fille et son action à la suppression, la colonne
        // de la clé trouvée dans les Champs de la fille même quand une colonne avant elle a été supprimée.
        [Fact]
        public void RelationsLuesDansLeCatalogue()
        {
            // Dropping x before the key column means PostgreSQL keeps attnum 3 for no_critmod,
            // because dropped columns stay in the catalog. Among the remaining fields it sits at
            // position 1, so a reader that uses raw attnum would pick the wrong column.
            using (var b = new BaseDeTest("CREATE TABLE critmod (no_critmod bigserial PRIMARY KEY);" +
                "CREATE TABLE lotcomposant (x int, no_lotcomposant bigserial PRIMARY KEY, no_critmod bigint REFERENCES critmod ON DELETE CASCADE);" +
                "ALTER TABLE lotcomposant DROP COLUMN x;"))
            using (var c = new NpgsqlConnection(b.ConnectionString))
            {
                c.Open();
                InfoTables s = InfoTables.GetShema(c);
                // critmod has exactly one child, and the ON DELETE CASCADE of the table definition
                // must come back as Cascade.
                DescriptionRelation r = Assert.Single(s.ReturnObject("critmod").RelationDescendante);
                Assert.Equal(ActionRule.Cascade, r.TypeDelete);
                // ForeignIndex[0] indexes the child's Champs and must land on no_critmod despite
                // the dropped column.
                Assert.Equal("no_critmod", s.ReturnObject(r.ForeignTable).Champs[r.ForeignIndex[0]].Nom);
                Assert.Equal("critmod", Assert.Single(s.ReturnObject("lotcomposant").RelationMontante).ForeignTable);
            }
        }
    }
}
