/*
 * Runs a CronTacheWithArgs subclass through Execute against a throwaway database that holds only
 * the two application log tables. One test covers the success path and the other the exception
 * path. TacheEssai reads its ArgsEssai from the XML string given to Execute, then either throws or
 * writes two temporary files and hands them to SendFiles. AvecContexte builds the daemon with a
 * fresh temporary folder, takes a pooled connection and returns it to the pool in finally, even
 * when the test body throws.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using global::RepGestionBase;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using NetworkLayer.Utilitaires;
using norroZo.Utilitaire;
using TemplateObjet;
using Xunit;

namespace Magasin.Tests.norroZo.Utilitaire
{
    /// <summary>
    /// Task settings, serialized with ToXml and passed as the arguments string to Execute. Dossier
    /// is the target folder for SendFiles, and Echouer makes Run throw before any file is written.
    /// </summary>
    public class ArgsEssai : SerializableXml<ArgsEssai>
    {
        public string Dossier = "";
        public bool Echouer;
    }

    /// <summary>Tâche d'essai : dépose deux fichiers par SendFiles, ou échoue selon son paramétrage.</summary>
    public class TacheEssai : CronTacheWithArgs<ArgsEssai>
    {
        protected override void Run(ContexteReplicateur ctx, CronTacheRunOutArgs OutArgs)
        {
            if (_Configuration.Echouer) throw new InvalidOperationException("échec voulu");
            // Temporary names come from the daemon, whose TmpPath AvecContexte points at a folder
            // that is new for each run.
            string a = ctx.Daemon.GetNewTmpFilename(), b = ctx.Daemon.GetNewTmpFilename();
            File.WriteAllText(a, "un");
            File.WriteAllText(b, "deux");
            // Two local files go out under the names a.csv and b.csv. The first test expects them
            // to arrive as a single a.zip, named after the first target name and holding both
            // entries.
            SendFiles(ctx, new VNWURL { Path = _Configuration.Dossier }, "", NoProfil, "", "sujet", "<p>corps</p>", new[] { a, b }, new[] { "a.csv", "b.csv" }, true, false);
            // The test reads this message back from lignelogapplicatif, so Execute must log it.
            OutArgs.Message = "fait";
        }
    }

    public class CronTacheTests
    {
        private const string Schema =
            "CREATE TABLE logapplicatif (no_logapplicatif bigserial PRIMARY KEY, libelle varchar, date date, no_magasin bigint, caisse integer, type integer, niveau integer, flag integer);" +
            "CREATE TABLE lignelogapplicatif (no_lignelogapplicatif bigserial PRIMARY KEY, no_logapplicatif bigint, datetime timestamp, type integer, typeligne integer, typemessage integer, refsolution bigint, message text);";

        private static void AvecContexte(Action<ContexteReplicateur, BaseDeTest> Action)
        {
            using (var b = new BaseDeTest(Schema))
            {
                var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString));
                // A GUID-named folder per run keeps the temporary file names of separate tests
                // apart.
                daemon.Config.TmpPath = Path.Combine(Path.GetTempPath(), "cron-" + Guid.NewGuid().ToString("N"));
                var pt = new ProgressTraitment(null, "cron");
                var conn = daemon.SqlPool.GetConnection(pt);
                // The connection is released in finally, so a failing assertion inside Action does
                // not leave it locked in the pool.
                try { Action(new ContexteReplicateur(pt, new RepEnvironment(daemon, null, "1"), conn), b); }
                finally { daemon.SqlPool.Delock(conn); }
            }
        }

        [Fact]
        public void SendFiles_DeposeLArchiveDansLeDossier_EtLeJournalEstEcrit()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "depot-" + Guid.NewGuid().ToString("N"));
            AvecContexte((ctx, b) =>
            {
                var res = new TacheEssai().Execute(ctx, new ArgsEssai { Dossier = dossier }.ToXml(), "");

                Assert.False(res.IsError, res.Message);
                // Compresser : un seul fichier, une archive des deux, nommée d'après le premier.
                Assert.Equal(new[] { "a.zip" }, Array.ConvertAll(Directory.GetFiles(dossier), Path.GetFileName));
                // ZipFile from SharpZipLib opens the archive so its entry count and the content of
                // b.csv can be checked.
                using (var zip = new ZipFile(Path.Combine(dossier, "a.zip")))
                {
                    Assert.Equal(2L, zip.Count);
                    using (var r = new StreamReader(zip.GetInputStream(zip.GetEntry("b.csv")))) Assert.Equal("deux", r.ReadToEnd());
                }
                Assert.Equal("fait", b.Scalaire("SELECT message FROM lignelogapplicatif"));
            });
            // The deposit folder is not created by the test itself, so it is removed here once the
            // context has been released.
            Directory.Delete(dossier, true);
        }

        [Fact]
        public void ExceptionDeRun_TacheEnErreur_JournalAuNiveauErreur()
        {
            AvecContexte((ctx, b) =>
            {
                var tache = new TacheEssai();
                var res = tache.Execute(ctx, new ArgsEssai { Echouer = true }.ToXml(), "");

                Assert.True(res.IsError);
                Assert.Contains("échec voulu", res.Message);
                // A run that throws must not advance LastExecution, which stays at its initial
                // value.
                Assert.Equal(DateTime.MinValue, tache.LastExecution);
                // The exception is also logged, and the header row in logapplicatif carries niveau
                // 2.
                Assert.Equal(2, Convert.ToInt32(b.Scalaire("SELECT niveau FROM logapplicatif")));
            });
        }
    }
}
