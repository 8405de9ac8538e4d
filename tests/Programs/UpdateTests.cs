/*
 * Runs update.exe under mono on a throwaway install folder (app) and release folder (rel), passing
 * UpdateParams through an argument file. The constructor gives app old copies of every release
 * file plus one dll the release lacks. One test checks only the argument file round trip. The
 * others run the updater and check either the replace, purge and cleanup path or the restore after
 * a failed copy.
 */
using System;
using System.Diagnostics;
using System.IO;
using RepClient.Utilitaires;
using Xunit;

namespace Magasin.Tests.Programs
{
    /// <summary>
    /// update.exe lancé sous mono sur une version préparée dans un dossier temporaire.
    /// </summary>
    public class UpdateTests : IDisposable
    {
        private readonly string Dir = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
        private string App { get { return Path.Combine(Dir, "app"); } }
        private string Rel { get { return Path.Combine(Dir, "rel"); } }

        /// <summary>
        /// The release has a.txt and bin/b.dll but no retire.dll, so retire.dll shows whether
        /// obsolete dlls are purged.
        /// </summary>
        public UpdateTests()
        {
            Directory.CreateDirectory(Path.Combine(App, "bin"));
            Directory.CreateDirectory(Path.Combine(Rel, "bin"));
            File.WriteAllText(Path.Combine(App, "a.txt"), "ancien");
            File.WriteAllText(Path.Combine(App, "bin", "b.dll"), "ancien");
            File.WriteAllText(Path.Combine(App, "bin", "retire.dll"), "ancien");
            File.WriteAllText(Path.Combine(Rel, "a.txt"), "nouveau");
            File.WriteAllText(Path.Combine(Rel, "bin", "b.dll"), "nouveau");
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch { }
        }

        private int RunUpdate()
        {
            UpdateParams P = new UpdateParams();
            P.ExeMode = UpdateParams.ExecutingMethod.Service;
            P.ServiceName = "polaris-essai";
            P.WorkingDir = App;
            P.ProcessId = 0; // aucun programme à attendre
            P.Patches.Add(Rel);
            // SaveIntoArgsFile returns the path it wrote. The finally block deletes it even when
            // the run fails.
            string ArgFile = P.SaveIntoArgsFile();
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("mono", String.Format("\"{0}\" argfile \"{1}\"",
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.exe"), ArgFile));
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                using (Process p = Process.Start(psi))
                {
                    // Standard output is drained before waiting so the child cannot block on a
                    // full pipe. The run is then given 60 s.
                    p.StandardOutput.ReadToEnd();
                    Assert.True(p.WaitForExit(60000));
                    return p.ExitCode;
                }
            }
            finally { File.Delete(ArgFile); }
        }

        [Fact]
        public void ArgFile_RendLesParametres()
        {
            UpdateParams P = new UpdateParams();
            P.ExeMode = UpdateParams.ExecutingMethod.Console;
            P.WorkingDir = "/opt/polaris/";
            P.Host = "caisse";
            P.Patches.Add("/tmp/p1");
            P.Patches.Add("/tmp/p2");
            string F = P.SaveIntoArgsFile();
            try
            {
                UpdateParams R = UpdateParams.ReadFromArgsFile(F);
                Assert.Equal(UpdateParams.ExecutingMethod.Console, R.ExeMode);
                Assert.Equal("/opt/polaris/", R.WorkingDir);
                Assert.Equal("caisse", R.Host);
                Assert.Equal(new[] { "/tmp/p1", "/tmp/p2" }, R.Patches.ToArray());
            }
            finally { File.Delete(F); }
        }

        [Fact]
        public void Update_RemplaceLesFichiers_EtPurgeLesDll()
        {
            Assert.Equal(0, RunUpdate());
            Assert.Equal("nouveau", File.ReadAllText(Path.Combine(App, "a.txt")));
            Assert.Equal("nouveau", File.ReadAllText(Path.Combine(App, "bin", "b.dll")));
            // retire.dll is missing from the release, so a successful update removes it from bin.
            Assert.False(File.Exists(Path.Combine(App, "bin", "retire.dll")));
            // The backup made before replacing a.txt is gone after success.
            Assert.False(File.Exists(Path.Combine(App, "a.txt.update-backup-point")));
            // The release folder itself is removed once applied.
            Assert.False(Directory.Exists(Rel));
        }

        [Fact]
        public void Update_EtapeEnEchec_RestaureLaSauvegarde()
        {
            // Un dossier à la place d'un fichier de la version : sa copie échoue
            File.WriteAllText(Path.Combine(Rel, "c.txt"), "nouveau");
            // A folder named c.txt in app blocks the copy of the release's c.txt.
            Directory.CreateDirectory(Path.Combine(App, "c.txt"));

            // The exit code is ignored; only the file state after restore is checked, including
            // retire.dll still being present.
            RunUpdate();
            Assert.Equal("ancien", File.ReadAllText(Path.Combine(App, "a.txt")));
            Assert.Equal("ancien", File.ReadAllText(Path.Combine(App, "bin", "b.dll")));
            Assert.True(File.Exists(Path.Combine(App, "bin", "retire.dll")));
        }
    }
}
