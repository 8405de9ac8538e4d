/*
 * Tests upgrade_db argument parsing and PostgreSQL version detection. GetUpgradeArgs accepts
 * key=value pairs, a "break" flag and a bare path. Detect puts a dummy installer file in a
 * temporary folder, makes that folder the current directory and asks DatabaseUpgrader for the
 * upgrade parameters. The version tests return early when no PostgreSQL is installed.
 */
using System;
using System.IO;
using System.Linq;
using upgrade_db;
using Xunit;

namespace Magasin.Tests.Programs
{
    /// <summary>
    /// Arguments de upgrade_db et recherche des versions (installation courante par pgPath,
    /// version à installer par le programme d'installation du répertoire courant).
    /// </summary>
    public class UpgradeDbTests : IDisposable
    {
        private readonly string Dir = Path.Combine(Path.GetTempPath(), "upgrade_db-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The working directory is process-wide, so it is saved here and restored in Dispose.
        /// </summary>
        private readonly string OldCwd = Directory.GetCurrentDirectory();

        public UpgradeDbTests()
        {
            Directory.CreateDirectory(Dir);
            // UpgradeDb.log is static; each test points it at its own file, which one test reads
            // back.
            UpgradeDb.log = new LogsUp(Path.Combine(Dir, "upgrade_db.log"));
        }

        public void Dispose()
        {
            UpgradeDb.log.Dispose();
            Directory.SetCurrentDirectory(OldCwd);
            try { Directory.Delete(Dir, true); } catch { }
        }

        [Fact]
        public void Arguments_WaitUntilBreakPgPath()
        {
            // wait-until takes dash-separated fields down to seconds, "break" sets Sortie, and a
            // bare argument becomes PgPath.
            UpgradeDbArgs a = UpgradeDb.GetUpgradeArgs(new[] { "wait-until=2030-5-1-22-30-0", "break", "/opt/pg" });
            Assert.Equal(new DateTime(2030, 5, 1, 22, 30, 0), a.WaitUntil);
            Assert.True(a.Sortie);
            Assert.Equal("/opt/pg", a.PgPath);
        }

        [Fact]
        public void Arguments_PgPathExplicite_LEmporte_EtSansBreakPasDeSortie()
        {
            // An explicit pgPath= wins over a bare path, even one given earlier.
            UpgradeDbArgs a = UpgradeDb.GetUpgradeArgs(new[] { "/opt/a", "pgPath=/opt/b", "wait-until=2030-5-1" });
            Assert.Equal("/opt/b", a.PgPath);
            Assert.False(a.Sortie);
            Assert.True(a.WaitUntil < DateTime.Now); // date incomplète : pas d'attente
        }

        [Fact]
        public void Arguments_CleEnDouble_Refusee()
        {
            // Giving the same key twice is rejected.
            Assert.Throws<ArgumentException>(() => UpgradeDb.GetUpgradeArgs(new[] { "pgPath=/a", "pgPath=/b" }));
        }

        /// <summary>Le PostgreSQL de la machine, ou null.</summary>
        private static string PgBaseDir()
        {
            if (!Directory.Exists("/usr/lib/postgresql")) return null;
            // Keeps folders that contain bin/postgres and takes the last one in string order, or
            // null if there is none.
            return Directory.GetDirectories("/usr/lib/postgresql").Where(d => File.Exists(Path.Combine(d, "bin", "postgres"))).OrderBy(d => d).LastOrDefault();
        }

        private UpgradeParams Detect(string PgDir, string Installer)
        {
            File.WriteAllText(Path.Combine(Dir, Installer), "x");
            Directory.SetCurrentDirectory(Dir);
            // The installer file name is the only clue to the new version, so it is written before
            // the current directory is switched to it.
            return new DatabaseUpgrader().GetUpgradeParams(UpgradeDb.GetUpgradeArgs(new[] { "break", "pgPath=" + PgDir }));
        }

        [Fact]
        public void Versions_InstallationDePgPath_EtInstallateurLocal()
        {
            string Pg = PgBaseDir();
            if (Pg == null) return;
            UpgradeParams p = Detect(Pg, "postgresql-99.1-1-windows-x64.exe");
            // The detected install path ends with a directory separator.
            Assert.Equal(Pg + Path.DirectorySeparatorChar, p.CurrentPgPath);
            // The version comes from the installer name: "postgresql-99.1-1-…" gives 99.1, a major
            // change from the installed one.
            Assert.Equal(new Version(99, 1), p.NewVersion);
            Assert.False(p.IsMinorInstall);
            Assert.Contains("détectée", File.ReadAllText(Path.Combine(Dir, "upgrade_db.log")));
        }

        [Fact]
        public void Versions_DejaAJour_RienAFaire()
        {
            string Pg = PgBaseDir();
            if (Pg == null) return;
            Version Current = PostgreSqlUtils.ReadVersionFromBaseDir(Pg + Path.DirectorySeparatorChar);
            // When the installer matches the installed version, GetUpgradeParams throws
            // ArgumentNullException, which this test takes to mean there is nothing to upgrade.
            Assert.Throws<ArgumentNullException>(() => Detect(Pg, "postgresql-" + Current + "-1-windows-x64.exe"));
        }
    }
}
