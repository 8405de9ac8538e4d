using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace upgrade_db
{
    /// <summary>
    /// Copie toutes les données (rôles, bases) du serveur courant vers le nouveau : le
    /// pg_dumpall de la nouvelle version lit l'ancien serveur et son flux est rejoué par psql
    /// sur le nouveau, tous deux sur 127.0.0.1.
    /// </summary>
    public class DataMigrator
    {
        private readonly string NewPgPath;
        private readonly string CurrentPort;
        private readonly string NewPort;
        private readonly long StorageLen;
        private readonly string User;
        private readonly string Password;

        public DataMigrator(string CurrentPgPath, string NewPgPath, string CurrentPort, string NewPort, long StorageLen, string User, string Password)
        {
            this.NewPgPath = NewPgPath;
            this.CurrentPort = CurrentPort;
            this.NewPort = NewPort;
            this.StorageLen = StorageLen;
            this.User = User;
            this.Password = Password;
        }

        public void Run()
        {
            string Bin = NewPgPath + "bin" + Path.DirectorySeparatorChar;
            StringBuilder Errors = new StringBuilder();

            using (Process Dump = _Start(Bin + "pg_dumpall", String.Format("-h 127.0.0.1 -p {0} -U \"{1}\"", CurrentPort, User), Errors, true, false))
            using (Process Restore = _Start(Bin + "psql", String.Format("-h 127.0.0.1 -p {0} -U \"{1}\" -d postgres -q", NewPort, User), Errors, false, true))
            {
                // Le flux du dump passe au nouveau serveur ; la taille des données de l'ancien
                // donne une idée de l'avancement.
                byte[] Buffer = new byte[65536];
                long Total = 0;
                int Lu;
                Stream From = Dump.StandardOutput.BaseStream;
                Stream To = Restore.StandardInput.BaseStream;
                while ((Lu = From.Read(Buffer, 0, Buffer.Length)) > 0)
                {
                    To.Write(Buffer, 0, Lu);
                    Total += Lu;
                    if (StorageLen > 0)
                        UpgradeDb.log.LogInLine(String.Format("\rMigration à {0}% ", Math.Min(99, Total * 100 / StorageLen)), false);
                }
                Restore.StandardInput.Close();
                Dump.WaitForExit();
                Restore.WaitForExit();
                UpgradeDb.log.Log("");

                if (Dump.ExitCode != 0)
                    throw new Exception("Erreur de la lecture des données de l'ancien serveur (pg_dumpall " + Dump.ExitCode + ") : " + Errors);
                if (Restore.ExitCode != 0)
                    throw new Exception("Erreur de l'écriture des données dans le nouveau serveur (psql " + Restore.ExitCode + ") : " + Errors);
                UpgradeDb.log.Log(String.Format("{0} octets migrés", Total));
            }
        }

        private Process _Start(string FileName, string Arguments, StringBuilder Errors, bool ReadOutput, bool WriteInput)
        {
            ProcessStartInfo psi = new ProcessStartInfo(FileName, Arguments);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = WriteInput;
            psi.EnvironmentVariables["PGPASSWORD"] = Password;
            Process p = Process.Start(psi);
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Errors) Errors.AppendLine(e.Data); };
            p.BeginErrorReadLine();
            if (!ReadOutput)
            {
                // Les messages de psql ne sont pas utiles : ils sont lus pour ne pas le bloquer
                p.OutputDataReceived += (s, e) => { };
                p.BeginOutputReadLine();
            }
            return p;
        }
    }
}
