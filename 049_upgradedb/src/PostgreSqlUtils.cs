using Npgsql;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace upgrade_db
{
    /// <summary>
    /// Outils sur une installation de PostgreSQL : sa version, sa configuration (port,
    /// pg_hba.conf), ses requêtes d'administration et sa désinstallation. Une installation est
    /// un répertoire de base finissant par un séparateur, avec bin et data.
    /// </summary>
    public static class PostgreSqlUtils
    {
        /// <summary>Ligne mise en tête de pg_hba.conf le temps de la migration.</summary>
        private const string HbaOuvert = "host all all 127.0.0.1/32 trust\r\nhost all all ::1/128 trust\r\n";
        private const string HbaSauvegarde = ".upgrade_db";

        /// <summary>
        /// Version du serveur installé (« postgres -V » du répertoire bin), null quand il n'y a pas
        /// de serveur lisible dans ce répertoire.
        /// </summary>
        public static Version ReadVersionFromBaseDir(string BaseDir)
        {
            if (string.IsNullOrEmpty(BaseDir)) return null;
            string Postgres = Path.Combine(BaseDir, "bin", "postgres");
            if (!File.Exists(Postgres + ".exe") && !File.Exists(Postgres)) return null;
            try
            {
                string Output;
                if (RunProgram(Postgres, "-V", null, out Output) != 0) return null;
                Match m = Regex.Match(Output, @"\(PostgreSQL\)\s+(\d+(\.\d+)*)");
                if (!m.Success) return null;
                string v = m.Groups[1].Value;
                return Version.Parse(v.IndexOf('.') < 0 ? v + ".0" : v);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Pose le mot de passe d'un rôle du serveur de PgPath : pg_hba.conf est ouvert le temps
        /// de la requête, l'ancien mot de passe n'étant pas connu.
        /// </summary>
        public static void DefineRolePassword(string PgPath, string ServiceName, string Port, string Role, string Password)
        {
            string Hba = PgPath + "data" + Path.DirectorySeparatorChar + "pg_hba.conf";
            OpenPgHba(Hba);
            try
            {
                // Relance du service : la configuration ouverte est prise en compte
                ServiceUtils_Interne.StopService(ServiceName);
                ServiceUtils_Interne.StartService(ServiceName);
                using (NpgsqlConnection cnx = Connect(Role, "", "127.0.0.1", Convert.ToUInt16(Port), "postgres"))
                {
                    string Alter;
                    using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT format('ALTER ROLE %I WITH PASSWORD %L', @role, @pass)", cnx))
                    {
                        cmd.Parameters.AddWithValue("role", Role);
                        cmd.Parameters.AddWithValue("pass", Password);
                        Alter = (string)cmd.ExecuteScalar();
                    }
                    using (NpgsqlCommand cmd = new NpgsqlCommand(Alter, cnx))
                        cmd.ExecuteNonQuery();
                }
            }
            finally
            {
                ClosePgHba(Hba);
            }
        }

        /// <summary>
        /// Change le port d'un postgresql.conf de OldPort en NewPort (la ligne « port = » garde
        /// son commentaire).
        /// </summary>
        public static void UpdatePortFromConfig(string ConfFile, string OldPort, string NewPort)
        {
            string[] Lines = File.ReadAllLines(ConfFile);
            Regex r = new Regex(@"^port\s*=\s*" + Regex.Escape(OldPort) + @"(?!\d)");
            for (int i = 0; i < Lines.Length; i++)
            {
                if (r.IsMatch(Lines[i]))
                    Lines[i] = r.Replace(Lines[i], "port = " + NewPort);
            }
            File.WriteAllLines(ConfFile, Lines);
        }

        /// <summary>
        /// Ouvre l'accès local sans mot de passe : pg_hba.conf est sauvegardé puis précédé des
        /// lignes « trust » de 127.0.0.1 ; le serveur relit sa configuration.
        /// </summary>
        public static void OpenPgHba(string PgHbaFile)
        {
            if (!File.Exists(PgHbaFile + HbaSauvegarde))
                File.Copy(PgHbaFile, PgHbaFile + HbaSauvegarde);
            File.WriteAllText(PgHbaFile, HbaOuvert + File.ReadAllText(PgHbaFile + HbaSauvegarde));
            _Reload(PgHbaFile);
        }

        /// <summary>Remet le pg_hba.conf sauvegardé par OpenPgHba.</summary>
        public static void ClosePgHba(string PgHbaFile)
        {
            if (!File.Exists(PgHbaFile + HbaSauvegarde)) return;
            File.Copy(PgHbaFile + HbaSauvegarde, PgHbaFile, true);
            File.Delete(PgHbaFile + HbaSauvegarde);
            _Reload(PgHbaFile);
        }

        /// <summary>Les règles d'accès de l'ancien serveur passent au nouveau.</summary>
        public static void SyncPgHba(string FromPgHbaFile, string ToPgHbaFile)
        {
            File.Copy(FromPgHbaFile, ToPgHbaFile, true);
        }

        /// <summary>
        /// Lance une requête d'administration ; une erreur (rôle ou base déjà là) est notée au
        /// journal et rend false.
        /// </summary>
        public static bool ExecuteQuery(string User, string Password, string Host, ushort Port, string Database, string Query)
        {
            try
            {
                using (NpgsqlConnection cnx = Connect(User, Password, Host, Port, Database))
                using (NpgsqlCommand cmd = new NpgsqlCommand(Query, cnx))
                    cmd.ExecuteNonQuery();
                return true;
            }
            catch (Exception e)
            {
                UpgradeDb.log.Log("ERR : " + e.Message);
                return false;
            }
        }

        public static void FileMove(string From, string To)
        {
            if (File.Exists(To)) File.Delete(To);
            File.Move(From, To);
        }

        /// <summary>
        /// Désinstallation silencieuse par le programme de désinstallation de l'installation ;
        /// rend "" quand elle a réussi, sinon l'erreur.
        /// </summary>
        public static string UninstallPostgreSQL(string PostgreSQLPath)
        {
            string Uninstaller = PostgreSQLPath + "uninstall-postgresql.exe";
            if (!File.Exists(Uninstaller)) return "Programme de désinstallation introuvable : " + Uninstaller;
            string Output;
            int Code = RunProgram(Uninstaller, "--mode unattended", null, out Output);
            return Code == 0 ? "" : String.Format("Erreur {0} de la désinstallation : {1}", Code, Output);
        }

        public static NpgsqlConnection Connect(string User, string Password, string Host, ushort Port, string Database)
        {
            NpgsqlConnectionStringBuilder csb = new NpgsqlConnectionStringBuilder();
            csb.Host = Host;
            csb.Port = Port;
            csb.Username = User;
            csb.Password = Password;
            csb.Database = Database;
            csb.Pooling = false;
            NpgsqlConnection cnx = new NpgsqlConnection(csb.ConnectionString);
            cnx.Open();
            return cnx;
        }

        /// <summary>
        /// Lance un programme, sorties lues jusqu'au bout, et rend son code de sortie. Password
        /// (non null) passe par PGPASSWORD.
        /// </summary>
        public static int RunProgram(string FileName, string Arguments, string Password, out string Output)
        {
            ProcessStartInfo psi = new ProcessStartInfo(FileName, Arguments);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            if (Password != null) psi.EnvironmentVariables["PGPASSWORD"] = Password;
            using (Process p = Process.Start(psi))
            {
                StringBuilder Err = new StringBuilder();
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Err) Err.AppendLine(e.Data); };
                p.BeginErrorReadLine();
                string Out = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                lock (Err) Output = Out + Err.ToString();
                return p.ExitCode;
            }
        }

        /// <summary>Fait relire sa configuration au serveur du répertoire data (sans effet s'il est arrêté).</summary>
        private static void _Reload(string PgHbaFile)
        {
            string Data = Path.GetDirectoryName(Path.GetFullPath(PgHbaFile));
            string PgCtl = Path.Combine(Path.GetDirectoryName(Data), "bin", "pg_ctl");
            try
            {
                string Output;
                if (RunProgram(PgCtl, "reload -D \"" + Data + "\"", null, out Output) != 0)
                    UpgradeDb.log.Log("pg_ctl reload : " + Output.Trim());
            }
            catch (Exception e)
            {
                UpgradeDb.log.Log("pg_ctl reload : " + e.Message);
            }
        }
    }
}
