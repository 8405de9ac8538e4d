/*
 * Runs an external program with all three standard streams redirected. Run starts it and reads
 * stdout and stderr asynchronously, raising one event per line; WriteBytes and WriteLine feed its
 * input. WaitForExit closes the input, polls for exit while checking for cancellation, and then
 * stores the collected error text in ContextReturnData. Calls must follow that order, because
 * every other member uses the process created by Run. Event handlers run on the threads that read
 * the streams, not on the caller's thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using TemplateObjet;

namespace TechUtils.Utilitaires
{
    /// <summary>
    /// Programme externe lancé par un utilitaire : ses sorties arrivent ligne à ligne (StdOutReceived,
    /// StdErrReceived), son entrée reçoit WriteBytes / WriteLine. ContextReturnData garde sa sortie d'erreur.
    /// </summary>
    public class ProcessCaller
    {
        public delegate void DataReceivedHandler(ProcessCaller Caller, string Text);

        public event DataReceivedHandler StdOutReceived;
        public event DataReceivedHandler StdErrReceived;

        public readonly string FileName;
        public readonly string Arguments;
        public readonly string WorkingDirectory;
        /// <summary>Variables d'environnement ajoutées au programme (null : aucune)</summary>
        public readonly IDictionary<string, string> Environnement;
        /// <summary>Traitement dont l'annulation arrête le programme pendant WaitForExit (null : aucun)</summary>
        public readonly ProgressTraitment Traitment;
        /// <summary>
        /// Must be set before Run, which applies it to both output streams.
        /// </summary>
        public Encoding OutputErrorEncoding = Encoding.UTF8;
        /// <summary>
        /// Holds the trimmed stderr text once WaitForExit returns; until then it keeps whatever
        /// value the caller set.
        /// </summary>
        public object ContextReturnData;
        /// <summary>
        /// Appended to from the error-reading thread, which is why each access takes a lock.
        /// </summary>
        private readonly StringBuilder _Erreurs = new StringBuilder();
        private Process _Process;

        public ProcessCaller(string FileName, string Arguments, string WorkingDirectory, IDictionary<string, string> Environnement, ProgressTraitment Traitment)
        {
            this.FileName = FileName;
            this.Arguments = Arguments;
            this.WorkingDirectory = WorkingDirectory;
            this.Environnement = Environnement;
            this.Traitment = Traitment;
        }

        /// <summary>
        /// Readable only after the program has exited, which means after WaitForExit.
        /// </summary>
        public int ExitCode
        {
            get { return _Process.ExitCode; }
        }

        /// <summary>Lance le programme, ses sorties étant lues au fil de l'eau</summary>
        public void Run()
        {
            ProcessStartInfo Info = new ProcessStartInfo(FileName, Arguments)
            {
                WorkingDirectory = WorkingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = OutputErrorEncoding,
                StandardErrorEncoding = OutputErrorEncoding
            };
            // Added variables replace any inherited variable with the same name.
            if (Environnement != null)
                foreach (KeyValuePair<string, string> V in Environnement) Info.EnvironmentVariables[V.Key] = V.Value;
            _Process = new Process { StartInfo = Info };
            // A null Data marks the end of the stream and is not forwarded.
            _Process.OutputDataReceived += (s, e) => { if (e.Data != null && StdOutReceived != null) StdOutReceived(this, e.Data); };
            _Process.ErrorDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                lock (_Erreurs) _Erreurs.AppendLine(e.Data);
                if (StdErrReceived != null) StdErrReceived(this, e.Data);
            };
            _Process.Start();
            // Reading both streams asynchronously keeps either pipe from filling up and blocking
            // the program.
            _Process.BeginOutputReadLine();
            _Process.BeginErrorReadLine();
        }

        public void WriteBytes(byte[] Buffer, int Offset, int Count)
        {
            // Raw bytes go straight to the underlying stream and bypass the text writer.
            _Process.StandardInput.BaseStream.Write(Buffer, Offset, Count);
        }

        public void WriteLine(string Line)
        {
            // Flushes the bytes from earlier WriteBytes calls first, so they reach the program
            // before this line.
            _Process.StandardInput.BaseStream.Flush();
            _Process.StandardInput.WriteLine(Line);
            _Process.StandardInput.Flush();
        }

        /// <summary>Ferme l'entrée et attend la fin du programme (arrêté si le traitement est annulé)</summary>
        public void WaitForExit()
        {
            // Closing the input signals end of file to the program; no write is possible after
            // this.
            _Process.StandardInput.Close();
            // Polls every 500 ms; when CancelCheck throws, the program is killed and the exception
            // is passed to the caller.
            while (!_Process.WaitForExit(500))
            {
                if (Traitment == null) continue;
                try
                {
                    Traitment.CancelCheck();
                }
                catch
                {
                    _Process.Kill();
                    throw;
                }
            }
            // The wait without a timeout also waits for the asynchronous readers to finish, so
            // every stderr line is in _Erreurs before it is read.
            _Process.WaitForExit();
            lock (_Erreurs) ContextReturnData = _Erreurs.ToString().Trim();
        }
    }
}
