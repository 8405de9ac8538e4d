/*
 * Runs replication instructions on throwaway schemas. The tests cover the sweep of quarantined
 * rows, a batch with auto-codes and counter increments, rollback of a whole batch on failure,
 * nested transactions in ContexteReplicateur, and a quarantine criterion together with a day log.
 * Environnement wraps a pool on the test schema in a ReplicationDaemon. Tests that take a
 * connection from the pool hand it back with Delock in finally, so that a failed assertion does
 * not keep it locked.
 */
using System;
using global::RepGestionBase;
using global::RepGestionBase.Replication;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.RepGestionBase
{
    public class ReplicationTests
    {
        /// <summary>
        /// entmvt and ligmvt are tied by a non-null foreign key. article.quarantaine defaults to 0
        /// so that the criterion test can see which rows changed, and the two log tables receive
        /// InstInsToLog.
        /// </summary>
        private const string Schema =
            "CREATE TABLE entmvt (no_entmvt bigserial PRIMARY KEY, no_collection bigint, code_ent int, libelle varchar(40), nblignes int);" +
            "CREATE TABLE ligmvt (no_ligmvt bigserial PRIMARY KEY, no_entmvt bigint NOT NULL REFERENCES entmvt, code_ligne int, qte int);" +
            "CREATE TABLE article (no_article bigserial PRIMARY KEY, pva numeric(12,2), no_collection bigint, quarantaine int DEFAULT 0);" +
            "CREATE TABLE logapplicatif (no_logapplicatif bigserial PRIMARY KEY, libelle varchar(60), date date, no_magasin bigint, caisse int, type int, niveau int);" +
            "CREATE TABLE lignelogapplicatif (no_lignelogapplicatif bigserial PRIMARY KEY, no_logapplicatif bigint REFERENCES logapplicatif, datetime timestamp, type int, typemessage int, message text);";

        /// <summary>
        /// The "1" passed here is the same third argument the other test files give RepEnvironment.
        /// </summary>
        private static RepEnvironment Environnement(BaseDeTest b)
        {
            return new RepEnvironment(new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString)), null, "1");
        }

        [Fact]
        public void Balai_EffaceLesLignesEnQuarantaine()
        {
            // Reuses the shop schema from ExportComptaTests and adds two currencies. Only the
            // Franc row (key 2) is in quarantine, so after the sweep only key 1 should remain.
            using (var b = new BaseDeTest(Cron.ExportComptaTests.SchemaMagasin() + "INSERT INTO monnaies (no_monnaies, nom, quarantaine) VALUES (1, 'Euro', 0), (2, 'Franc', 1);"))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                var pt = new ProgressTraitment(new logger.ULog("balai"), "balai");
                var conn = pool.GetConnection(pt);
                // Balayage runs on a connection taken from the pool and uses the pool's
                // BaseSchema. The connection is returned in finally.
                try { new global::RepGestionBase.Utilitaire.Balai().Balayage(pt, conn, null, pool.BaseSchema); }
                finally { pool.Delock(conn); }
                // Les clés (bigint) des lignes en quarantaine, lues en texte sur la connexion du pool, sont effacées.
                Assert.Equal("1", Convert.ToString(b.Scalaire("SELECT string_agg(no_monnaies::text, ',') FROM monnaies")));
            }
        }

        [Fact]
        public void Lot_DevientSQLEtSApplique()
        {
            // The existing header has code_ent 4 in collection 7, so the auto-code for the new
            // header in the same collection is expected to be 5.
            using (var b = new BaseDeTest(Schema + "INSERT INTO entmvt (no_collection, code_ent) VALUES (7, 4);"))
            {
                // AutoCode("code_ent", "no_collection") numbers code_ent within the header's
                // collection; "5|Réception|2" below confirms it continues from 4.
                var entete = new InstructionInsert("entmvt", new[] { new Field("no_collection", "7"), new Field("libelle", "Réception"), new Field("nblignes", 0) },
                    new AutoCode("code_ent", "no_collection"));
                // Each pass adds one line and one increment of nblignes on the header's magic
                // number. Two passes give code_ligne 1 and 2 and raise nblignes from 0 to 2.
                for (int i = 1; i <= 2; i++)
                {
                    // Les lignes ne portent pas no_entmvt (ou la laissent vide) : elles la reçoivent de leur entête.
                    Field[] champs = i == 1 ? new[] { new Field("qte", i * 10) } : new[] { new Field("no_entmvt", ""), new Field("qte", i * 10) };
                    entete.Instructions.Add(new InstructionInsert("ligmvt", champs, new AutoCode("code_ligne", "no_entmvt")));
                    entete.Instructions.Add(new InsUpdateMagic("entmvt", new UField("nblignes", 1, "+", "0"), entete.MagicNumber));
                }
                // Article absent : sans Erreur, l'échec n'arrête pas le lot.
                var prix = new InstructionUpdate("article", new[] { new Field("pva", 9.5m) }, "999") { Erreur = false };
                var op = new Operation();
                // The header and the price update are grouped in one Instructions block, so the
                // missing article is met inside the same batch as the inserts.
                op.Instructions.Add(new Instructions { entete, prix });

                NoReturns retour = op.TraitementOperation(new ProgressTraitment(null, "test"), Environnement(b), null);

                // The returned header number must equal max(no_entmvt): bigserial gives the new
                // row a larger key than the row seeded before it.
                string no_entmvt = retour.ReturnNo_Interne("entmvt");
                Assert.Equal(Convert.ToInt64(b.Scalaire("SELECT max(no_entmvt) FROM entmvt")).ToString(), no_entmvt);
                Assert.Equal(2, retour.ReturnNo_Internes("ligmvt").Count);
                Assert.Equal("5|Réception|2", b.Scalaire("SELECT code_ent || '|' || libelle || '|' || nblignes FROM entmvt WHERE no_entmvt = " + no_entmvt));
                Assert.Equal("1:10,2:20", b.Scalaire("SELECT string_agg(code_ligne || ':' || qte, ',' ORDER BY code_ligne) FROM ligmvt WHERE no_entmvt = " + no_entmvt));
            }
        }

        [Fact]
        public void EchecDUneInstruction_AnnuleToutLeLot()
        {
            using (var b = new BaseDeTest(Schema))
            {
                var op = new Operation();
                op.Instructions.Add(new InstructionInsert("entmvt", new Field("libelle", "A")));
                // The article table is empty, so updating key 42 fails. Erreur is not turned off
                // here, unlike the batch test, so the failure is raised.
                op.Instructions.Add(new InstructionUpdate("article", new Field("pva", 1), "42"));

                Assert.Throws<RepException>(() => op.TraitementOperation(new ProgressTraitment(null, "test"), Environnement(b), null));
                // Zero headers after the exception shows that the insert made before the failing
                // update was rolled back with it.
                Assert.Equal(0L, Convert.ToInt64(b.Scalaire("SELECT count(*) FROM entmvt")));
            }
        }

        [Fact]
        public void TransactionDuContexte_EcritAuDernierCommitSeulement()
        {
            using (var b = new BaseDeTest(Schema))
            {
                RepEnvironment env = Environnement(b);
                var pt = new ProgressTraitment(null, "test");
                var conn = env.Daemon.SqlPool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, env, conn);
                    // This first transaction is rolled back on the next lines, so its "annulé" row
                    // must be missing from the final result.
                    ctx.Transaction();
                    ctx.SendToReplicateur(new InstructionInsert("entmvt", new Field("libelle", "annulé")));
                    ctx.RollBack();

                    NoReturns cloture = null;
                    // The transaction object is used only to capture the NoReturns passed to
                    // EvCloture when it closes.
                    ctx.Transaction().EvCloture += (s, e) => cloture = e.NoReturns;
                    // A second Transaction call nests inside the first. The first Commit then
                    // closes only the inner level, which is why cloture is still null before the
                    // second Commit.
                    ctx.Transaction();
                    ctx.SendToReplicateur(new InstructionInsert("entmvt", new Field("libelle", "A")));
                    ctx.SendToReplicateur(new InstructionInsert("entmvt", new Field("libelle", "B")));
                    ctx.Commit();
                    Assert.Null(cloture);
                    ctx.Commit();

                    Assert.Equal(2, cloture.ReturnNo_Internes("entmvt").Count);
                    // Only A and B are present, in key order, which confirms that the rolled-back
                    // insert never reached the table.
                    Assert.Equal("A,B", b.Scalaire("SELECT string_agg(libelle, ',' ORDER BY no_entmvt) FROM entmvt"));
                }
                finally
                {
                    env.Daemon.SqlPool.Delock(conn);
                }
            }
        }

        [Fact]
        public void CriteresDeQuarantaine_EtJournalDuJour()
        {
            using (var b = new BaseDeTest(Schema + "INSERT INTO article (no_collection) VALUES (7), (7), (8);"))
            {
                RepEnvironment env = Environnement(b);
                var pt = new ProgressTraitment(null, "test");
                var conn = env.Daemon.SqlPool.GetConnection(pt);
                try
                {
                    var op = new Operation();
                    // InstructionsWrite reads with the open connection and builds the quarantine
                    // instructions for collection 7. The expected "7:1,7:1,8:0" shows that
                    // collection 8 is left alone.
                    op.Instructions.Add(new InstructionsTable("article", "no_collection", new long[] { 7 }).InstructionsWrite(pt, conn));
                    // Two log entries for the same day, shop and till produce one logapplicatif
                    // header and two message lines, as the count and string_agg assertions check.
                    for (int i = 0; i < 2; i++)
                        op.Instructions.Add(new InstInsToLog(new DateTime(2026, 12, 13), "1", (short)2, global::RepGestionBase.Utilitaire.TypeLogApplicatif.GestionJournee,
                            new Field("Datetime", "2026-12-13 10:00:0" + i), new Field("type", i), new Field("Message", "m" + i)));
                    op.TraitementOperation(pt, env, conn);
                }
                finally
                {
                    env.Daemon.SqlPool.Delock(conn);
                }
                Assert.Equal("7:1,7:1,8:0", b.Scalaire("SELECT string_agg(no_collection || ':' || quarantaine, ',' ORDER BY no_article) FROM article"));
                Assert.Equal(1L, Convert.ToInt64(b.Scalaire("SELECT count(*) FROM logapplicatif")));
                Assert.Equal("m0,m1", b.Scalaire("SELECT string_agg(message, ',' ORDER BY datetime) FROM lignelogapplicatif"));
            }
        }
    }
}
