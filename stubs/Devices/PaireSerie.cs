// Stand-in : paire de ports série reliés (pseudo-terminaux de socat). Le programme ouvre un bout,
// l'appareil simulé l'autre ; les chemins sont des liens symboliques stables.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Stubs.Devices
{
    public class PaireSerie : IDisposable
    {
        readonly Process _Socat;
        public readonly string CotePoste, CoteAppareil;

        public PaireSerie(string Nom)
        {
            // Un dossier par processus : plusieurs suites de tests peuvent tourner en même temps.
            string dossier = Path.Combine(Path.GetTempPath(), "magasin-ports-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(dossier);
            CotePoste = Path.Combine(dossier, Nom + "-poste");
            CoteAppareil = Path.Combine(dossier, Nom + "-appareil");
            File.Delete(CotePoste);
            File.Delete(CoteAppareil);
            _Socat = Process.Start(new ProcessStartInfo("socat",
                string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", CotePoste, CoteAppareil))
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            _Socat.ErrorDataReceived += delegate { };
            _Socat.OutputDataReceived += delegate { };
            _Socat.BeginErrorReadLine();
            _Socat.BeginOutputReadLine();
            for (int i = 0; i < 100 && !(File.Exists(CotePoste) && File.Exists(CoteAppareil)); i++)
                Thread.Sleep(50);
            if (!File.Exists(CotePoste) || !File.Exists(CoteAppareil))
                throw new InvalidOperationException("socat n'a pas créé la paire " + Nom);
        }

        public void Dispose()
        {
            try
            {
                if (!_Socat.HasExited)
                {
                    _Socat.Kill();
                    _Socat.WaitForExit(2000);
                }
            }
            catch (InvalidOperationException) { }
            try
            {
                File.Delete(CotePoste);
                File.Delete(CoteAppareil);
                Directory.Delete(Path.GetDirectoryName(CotePoste));
            }
            catch (IOException) { }
        }
    }
}
