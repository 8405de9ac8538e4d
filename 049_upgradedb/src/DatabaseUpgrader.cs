/*
 * Upgrades the PostgreSQL server used by a local replication service, either in place for a newer
 * patch release or side by side with a data migration for a new major version or bitness.
 * GetUpgradeParams finds the installed server, asks GetVersionToInstall for the target version and
 * installer, and fills an UpgradeParams that Process then consumes. Process resets the server
 * account password, installs the new server on a temporary port, migrates data, moves the new
 * server onto the original port and points the replication configuration at it. It then checks
 * each replication listener and only then removes the old installation. Shared state is the static
 * UpgradeDb.log, which GetUpgradeParams creates and later methods use without a null check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using TemplateObjet;
using NetworkLayer.Utilitaires;
using RepClient;
using RepClient.RepMessaging;
using System.Diagnostics;
using logger;


namespace upgrade_db
{
    /// <summary>
    /// Stateless apart from the shared log, so one instance can serve both the planning call and
    /// the Process call.
    /// </summary>
    public class DatabaseUpgrader
    {
        public DatabaseUpgrader()
        {

        }

        /// <summary>
        /// Builds the upgrade plan from the installations found on disk, or from the single
        /// directory in UpgradeArgs.PgPath when that is non-empty. Only the case of exactly one
        /// detected installation fills CurrentPgPath and NewPgPath; with zero or several, those
        /// keep whatever UpgradeParams starts with.
        /// </summary>
        public UpgradeParams GetUpgradeParams(UpgradeDbArgs UpgradeArgs)
        {
            // Created lazily because every later step, including Process, logs through this static
            // without checking it, so this call must come first or the log must be set elsewhere.
            if (UpgradeDb.log == null) UpgradeDb.log = new LogsUp();

            UpgradeParams UpgradeParams = new UpgradeParams();

            // An explicit path replaces auto-detection entirely, so a wrong PgPath yields no
            // installation rather than falling back to a disk scan.
            List<string> SqlBaseDirs = UpgradeArgs.PgPath != "" ? new List<string> { UpgradeArgs.PgPath } : _DetectPgSql();
            Dictionary<string, Version> Installations = new Dictionary<string, Version>(SqlBaseDirs.Count);
            foreach (String _BaseDir in SqlBaseDirs)
            {
                string BaseDir = _BaseDir;
                // Normalises to a trailing separator so the "bin" and "data" concatenations below
                // and in Process form valid paths.
                if (!BaseDir.EndsWith("" + Path.DirectorySeparatorChar)) BaseDir += Path.DirectorySeparatorChar;
                // A null version means the directory is not a usable installation and it is
                // skipped, so stray folders under the PostgreSQL roots are ignored.
                Version CurrentVersion = PostgreSqlUtils.ReadVersionFromBaseDir(BaseDir);
                if (CurrentVersion != null)
                {
                    // Keyed by directory, so two distinct directories holding the same version
                    // both count and push the total above one.
                    Installations.Add(BaseDir, CurrentVersion);

                    bool is64b = Is64BitsExe(BaseDir + "bin" + Path.DirectorySeparatorChar + "postgres.exe");
                    UpgradeDb.log.Log(String.Format("Version {0} détectée {1}", CurrentVersion, (is64b ? "x64" : "x32")));
                }
            }
            UpgradeDb.log.Log(String.Format("Detection de {0} version(s) installée(s)", Installations.Count));

            // Decides NewVersion, and possibly SetupPath, before the comparison below, which reads
            // NewVersion.
            GetVersionToInstall(UpgradeParams);

            if (Installations.Count == 1)
            {
                String CurrentPostgreSqlPath = Installations.Keys.First();
                Version CurrentPgVersion = Installations[CurrentPostgreSqlPath];

                // Compares only major.minor.patch, so a requested 9.6.3 accepts an installed
                // 9.6.3.x but rejects 9.6.4.
                if (UpgradeArgs.ToUpgradeVersion != null && CurrentPgVersion.ToString(3) != UpgradeArgs.ToUpgradeVersion.ToString(3))
                {
                    throw new ArgumentException("La version de PostgreSQL trouvée ne corresponds pas à celle demandée !");
                }
                UpgradeParams.CurrentPgPath = CurrentPostgreSqlPath;

                bool isx64 = Is64BitsExe(CurrentPostgreSqlPath + "bin" + Path.DirectorySeparatorChar + "postgres.exe");
                // Same major.minor and same bitness means a patch upgrade in the existing
                // directory. Example: installed 9.6.2 x64 with target 9.6.5 x64 gives
                // IsMinorInstall with NewPgPath equal to CurrentPgPath.
                if (CurrentPgVersion.ToString(2) == UpgradeParams.NewVersion.ToString(2) && UpgradeParams.Getx64() == isx64)
                {
                    if (CurrentPgVersion >= UpgradeParams.NewVersion)
                    {
                        // Reached when the installed patch level is already at or above the
                        // target, so there is nothing to upgrade; the exception type is what
                        // callers receive in that case.
                        throw new ArgumentNullException();
                    }
                    else
                    {
                        UpgradeParams.IsMinorInstall = true;
                        UpgradeParams.NewPgPath = CurrentPostgreSqlPath;
                    }
                }
                else
                {
                    // Side-by-side target named after the new major.minor. Example: current
                    // C:\Program Files\PostgreSQL\9.3\ with target 9.6.2 gives C:\Program
                    // Files\PostgreSQL\9.6.
                    UpgradeParams.NewPgPath = Path.GetPathRoot(CurrentPostgreSqlPath) + "Program Files" + Path.DirectorySeparatorChar + "PostgreSQL" + Path.DirectorySeparatorChar + UpgradeParams.NewVersion.ToString(2);
                    if (!isx64)
                    {
                        // A 32-bit server already sitting in the folder the new version would use
                        // (same major.minor, other bitness) would collide with the new install, so
                        // the new one goes under PostgreSQLx64 instead.
                        if (CurrentPostgreSqlPath.TrimEnd(Path.DirectorySeparatorChar) == (Path.GetPathRoot(CurrentPostgreSqlPath) + "Program Files" + Path.DirectorySeparatorChar + "PostgreSQL" + Path.DirectorySeparatorChar + UpgradeParams.NewVersion.ToString(2)))
                        {
                            UpgradeParams.NewPgPath = Path.GetPathRoot(CurrentPostgreSqlPath) + "Program Files" + Path.DirectorySeparatorChar + "PostgreSQLx64" + Path.DirectorySeparatorChar + UpgradeParams.NewVersion.ToString(2);
                        }
                    }
                }
            }
            // CurrentPgPath is only normalised when set; NewPgPath always gets a trailing
            // separator so Process can append "data" and "bin" directly.
            if (UpgradeParams.CurrentPgPath != "" && !UpgradeParams.CurrentPgPath.EndsWith("" + Path.DirectorySeparatorChar)) UpgradeParams.CurrentPgPath += Path.DirectorySeparatorChar;
            if (!UpgradeParams.NewPgPath.EndsWith("" + Path.DirectorySeparatorChar)) UpgradeParams.NewPgPath += Path.DirectorySeparatorChar;

            return UpgradeParams;
        }

        /// <summary>
        /// Reads the executable header to tell 64-bit from 32-bit builds, for both Windows PE and
        /// ELF binaries. Any other machine type or format throws ArgumentException, and a missing
        /// file throws from File.Open.
        /// </summary>
        public static bool Is64BitsExe(string ExePath)
        {
            // Sous Unix le binaire n'a pas d'extension .exe
            if (!File.Exists(ExePath) && File.Exists(Path.ChangeExtension(ExePath, null))) ExePath = Path.ChangeExtension(ExePath, null);
            using (FileStream fs = File.Open(ExePath, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // 0x5A4D is "MZ" read little-endian from the first two bytes.
                    if (br.ReadUInt16() == 0x5A4D)       //check the MZ signature
                    {
                        fs.Position = 0x3C;          //seek to e_lfanew.
                        uint peOffset = br.ReadUInt32();    //read e_lfanew field - Offset to the PE header.

                        // The 4 skipped bytes are the "PE\0\0" signature; the next two bytes are
                        // the COFF Machine field.
                        fs.Position = peOffset + 4;          //seek to the start of the PE header and skip PE signature (4 bytes)

                        ushort machineType = br.ReadUInt16();    //read the machine type.
                        if (machineType == 0x8664)  //machine type is AMD64
                        {
                            return true;
                        }
                        else if (machineType == 0x014C) //machine type is Intel x86 (I386)
                        {
                            return false;
                        }
                        else
                        {
                            throw new ArgumentException();
                        }
                    }
                    else
                    {
                        fs.Position = 0;
                        // 0x464C457F is the ELF magic (0x7F 'E' 'L' 'F') read little-endian; the
                        // byte right after it is EI_CLASS.
                        if (br.ReadUInt32() == 0x464C457F) //ELF signature, EI_CLASS 2 is 64 bits
                            return br.ReadByte() == 2;
                        throw new ArgumentException();
                    }
                }
            }
        }

        /// <summary>
        /// Lance le processus de mise à jour PostgreSQL selon les paramètres donnés
        /// </summary>
        /// <param name="upgradeArgs">Paramètres du processus</param>
        /// <param name="upgradeParams">Paramètres de la mise à jour</param>
        public void Process(UpgradeDbArgs upgradeArgs, UpgradeParams upgradeParams)
        {
            // Expects upgradeParams as produced by GetUpgradeParams with CurrentPgPath set; every
            // later path is built by appending to it.
            UpgradeDb.log.Log(String.Format("Service de base de données à mettre à jour : {0}", upgradeParams.CurrentPgPath));

            // WMI must be running because the service lookups below query Win32_Service through
            // ManagementObjectSearcher.
            _SetServiceAuto("winmgmt");
            ServiceUtils_Interne.StartService("winmgmt");

            // At least one replication service must be registered, since the whole procedure
            // stops, restarts and finally checks these services.
            List<ServiceInfos> ListRepServ = _GetRepService();
            if (ListRepServ.Count == 0)
            {
                throw new Exception("Service de réplication introuvable !");
            }

            Dictionary<string, RepConfigsCollection> AllRepConf = new Dictionary<string, RepConfigsCollection>();
            // Collects every replication config file found under etc\polaris on any drive; files
            // that fail to deserialize are skipped silently, but at least one must load.
            foreach (string drive in System.IO.Directory.GetLogicalDrives())
            {
                string RepConfDir = drive + "etc\\polaris\\";
                if (Directory.Exists(RepConfDir))
                {
                    foreach (string RepConfigFile in Directory.GetFiles(RepConfDir, "repdconf*.xml"))
                    {
                        try
                        {
                            AllRepConf.Add(RepConfigFile, TemplateObjet.SerializableXml<RepConfigsCollection>.LoadFromXmlFile(RepConfigFile));
                        }
                        catch { }
                    }
                }
            }

            if (AllRepConf.Count == 0) throw new Exception("Impossible de déterminer la configuration du service de réplication !");

            // Measured before any change and passed to DataMigrator, in addition to sizing the
            // free-space check.
            long CurrentStorageLen = _GetDirectorySize(upgradeParams.CurrentPgPath);
            if (!upgradeParams.IsMinorInstall)
            {
                UpgradeDb.log.LogInLine("Vérification de l'espace requis : ", true);
                // A side-by-side upgrade needs 1.5 times the current installation size free on the
                // same drive. Example: a 2 GB installation needs 3 GB free. An unready or
                // unmatched drive yields -1 and always fails this check.
                if (_GetTotalFreeSpace(Path.GetPathRoot(upgradeParams.CurrentPgPath)) < CurrentStorageLen * 1.5) throw new ArgumentException("Espace disque insuffisant pour effectuer la migration !");
                UpgradeDb.log.Log("OK");
            }

            UpgradeDb.log.LogInLine("Vérification de la configuration actuelle : ", true);
            string CurrentConfFile = upgradeParams.CurrentPgPath + "data" + Path.DirectorySeparatorChar + "postgresql.conf";
            if (!File.Exists(CurrentConfFile)) throw new ArgumentException("Impossible de lire la configuration du service actuel '" + CurrentConfFile + "'");
            string CurrentPort = _ReadPortFromConfigFile(CurrentConfFile);
            int CurrentPortI;
            // The port must be present and numeric because the temporary port is derived from it
            // as an integer.
            if (CurrentPort == null || CurrentPort == string.Empty || !Int32.TryParse(CurrentPort, out CurrentPortI)) throw new ArgumentException("Impossible de lire le port du service actuel !");

            ServiceInfos Owner = _GetPostgreSQLServiceWithPath(upgradeParams.CurrentPgPath);
            if (Owner == null) throw new ArgumentException("Impossible de trouver le service associé au serveur de base de données !");
            UpgradeDb.log.Log("OK");

            // One fresh password is shared by the Windows service account, both services and the
            // postgres role, so later local connections can authenticate with a value known only
            // to this run.
            string PostgresPassword = _CreateRandomPassword(10);
            // The second argument is what gets logged, keeping the clear password out of the log.
            if (_ExexcuteCmdAsRoot("NET USER " + Owner.Owner + " " + PostgresPassword, "NET USER " + Owner.Owner + " ********") != 0) throw new InvalidOperationException("Impossible de modifier le mot de passe du compte " + Owner.Owner);

            _ExexcuteCmdAsRoot(String.Format("sc config {0} password= {1}", Owner.ServiceName, PostgresPassword), String.Format("sc config {0} password= ********", Owner.ServiceName));
            // The role password is set on the running current server through its own port before
            // any service is stopped.
            PostgreSqlUtils.DefineRolePassword(upgradeParams.CurrentPgPath, Owner.ServiceName, CurrentPort, "postgres", PostgresPassword);

            // The new server runs beside the old one on the next port during migration. Example:
            // current 5432 gives 5433; an in-place minor upgrade keeps 5432.
            string tmpPort = (upgradeParams.CurrentPgPath == upgradeParams.NewPgPath ? CurrentPortI.ToString() : (CurrentPortI + 1).ToString());
            if (upgradeParams.HaveToInstall)
            {
                // An empty SetupPath means GetVersionToInstall found no usable local installer, so
                // it is downloaded now and marked for deletion afterwards.
                if (upgradeParams.SetupPath == "")
                {
                    InstallerInfos ii = _DownloadPgSql(upgradeParams);
                    upgradeParams.SetupPath = ii.FileName;
                    upgradeParams.DeleteSetupAfter = true;
                }


                //Lancement de l'installation de la dernière version
                UpgradeDb.log.LogInLine("Arrêt du service de réplication : ", true);
                // Replication is stopped before installation so it does not use the database while
                // the server is replaced.
                ServiceUtils_Interne.StopService(ListRepServ);
                UpgradeDb.log.Log("OK");

                bool alreadyDone = false;
                string newConf = upgradeParams.NewPgPath + "data" + Path.DirectorySeparatorChar + "postgresql.conf";
                // A config already present in a different target directory means an earlier run
                // installed the new version there; the installer may then keep that instance's
                // previous port.
                if (Directory.Exists(upgradeParams.NewPgPath) && File.Exists(newConf) && upgradeParams.NewPgPath != upgradeParams.CurrentPgPath)
                {
                    alreadyDone = true;
                }

                UpgradeDb.log.Log("Installation de la dernière version du gestionnaire de bases de données");
                _InstallPgSql(upgradeParams.SetupPath, Owner.Owner, PostgresPassword, tmpPort, upgradeParams.NewPgPath);

                // For that earlier install, the port is rewritten to the temporary port and the
                // service restarted so migration connects where expected.
                if (alreadyDone)
                {
                    string OldPort = _ReadPortFromConfigFile(newConf);
                    if (OldPort != String.Empty && OldPort != tmpPort)
                    {
                        PostgreSqlUtils.UpdatePortFromConfig(newConf, OldPort, tmpPort);

                        var newServ = _GetPostgreSQLServiceWithPath(upgradeParams.NewPgPath);

                        ServiceUtils_Interne.StopService(newServ.ServiceName);
                        ServiceUtils_Interne.StartService(newServ.ServiceName);
                    }
                }

                // Up to three attempts with 1.5 s pauses. After a successful delete the loop runs
                // once more, finds the file gone and exits through the break.
                if (upgradeParams.DeleteSetupAfter)
                {
                    bool deleted = false;
                    int InstDelete = 0;
                    do
                    {
                        try
                        {
                            if (File.Exists(upgradeParams.SetupPath))
                            {
                                string SecureDeleteResult = _SecureDeleteFile(upgradeParams.SetupPath);
                                // _SecureDeleteFile returns an empty string on success and a
                                // message otherwise; the message is rethrown so the catch counts
                                // the attempt.
                                if (SecureDeleteResult == "")
                                {
                                    ++InstDelete;
                                    deleted = true;
                                }
                                else throw new Exception(SecureDeleteResult);
                            }
                            else break;
                        }
                        catch (Exception ex)
                        {
                            ++InstDelete;
                            if (InstDelete == 3)
                            {
                                UpgradeDb.log.Log("Erreur durant la suppression du fichier d'installation de PostgreSQL !");
                                UpgradeDb.log.Log(ex.Message);
                                break;
                            }
                            Thread.Sleep(1500);
                        }
                    } while (!deleted || InstDelete < 3);
                }
            }
            else
            {
                // Without an install, the new server must already exist at NewPgPath, and its
                // configured port becomes the working port instead of the derived one.
                string newConf = upgradeParams.NewPgPath + "data" + Path.DirectorySeparatorChar + "postgresql.conf";
                if (!File.Exists(newConf)) throw new ArgumentException("Impossible de lire la configuration du nouveau service !");
                string NewPort = _ReadPortFromConfigFile(newConf);
                if (NewPort == String.Empty) throw new ArgumentException("Impossible de lire la configuration du nouveau service !");
                tmpPort = NewPort;
            }


            // The new server's Windows service is located by its install path; it receives the
            // shared password both as service logon and as postgres role password.
            ServiceInfos TmpPgService = _GetPostgreSQLServiceWithPath(upgradeParams.NewPgPath);
            if (TmpPgService == null) throw new ArgumentException("Impossible de trouver le nouveau service de bases de données !");

            _ExexcuteCmdAsRoot(String.Format("sc config {0} password= {1}", TmpPgService.ServiceName, PostgresPassword), String.Format("sc config {0} password= ********", TmpPgService.ServiceName));
            PostgreSqlUtils.DefineRolePassword(upgradeParams.NewPgPath, TmpPgService.ServiceName, tmpPort, "postgres", PostgresPassword);

            if (!upgradeParams.IsMinorInstall)
            {
                //Migration des données
                UpgradeDb.log.Log("Migration des données");
                // Both pg_hba.conf files are opened for the migration; the nested finally blocks
                // close the new one first and the current one second, even when migration throws.
                PostgreSqlUtils.OpenPgHba(upgradeParams.CurrentPgPath + "data" + Path.DirectorySeparatorChar + "pg_hba.conf");
                try
                {
                    PostgreSqlUtils.OpenPgHba(upgradeParams.NewPgPath + "data" + Path.DirectorySeparatorChar + "pg_hba.conf");
                    try
                    {
                        DataMigrator migrator = new DataMigrator(upgradeParams.CurrentPgPath, upgradeParams.NewPgPath, CurrentPort, tmpPort, CurrentStorageLen, Owner.Owner, PostgresPassword);
                        migrator.Run();
                    }
                    finally
                    {
                        PostgreSqlUtils.ClosePgHba(upgradeParams.NewPgPath + "data" + Path.DirectorySeparatorChar + "pg_hba.conf");
                    }
                }
                finally
                {
                    PostgreSqlUtils.ClosePgHba(upgradeParams.CurrentPgPath + "data" + Path.DirectorySeparatorChar + "pg_hba.conf");
                }
            }

            // Both servers are stopped so the port swap and config edits below happen while
            // neither is running.
            ServiceUtils_Interne.StopService(TmpPgService.ServiceName);
            ServiceUtils_Interne.StopService(Owner.ServiceName);

            if (!upgradeParams.IsMinorInstall)
            {
                // The new server takes over the original port, e.g. 5433 back to 5432, so existing
                // clients keep connecting to the same port.
                PostgreSqlUtils.UpdatePortFromConfig(upgradeParams.NewPgPath + "data" + Path.DirectorySeparatorChar + "postgresql.conf", tmpPort, CurrentPort);

                PostgreSqlUtils.SyncPgHba(upgradeParams.CurrentPgPath + "data" + Path.DirectorySeparatorChar + "pg_hba.conf", upgradeParams.NewPgPath + "data" + Path.DirectorySeparatorChar + "pg_hba.conf");

                // Every loaded replication config is rewritten so its services use the new
                // installation's bin directory, then saved back to the file it came from.
                foreach (var DbConf in AllRepConf)
                {
                    foreach (var RepServ in DbConf.Value.RepServices)
                    {
                        RepServ.BddSaveUtilities = upgradeParams.NewPgPath + "bin" + Path.DirectorySeparatorChar;
                    }
                    DbConf.Value.SaveToXmlFile(DbConf.Key);
                }
            }

            UpgradeDb.log.Log("\r\nRedémarrage des services");

            // For a minor upgrade the new service is also the old one, so this restarts the
            // upgraded server in place.
            ServiceUtils_Interne.StartService(TmpPgService.ServiceName);
            ServiceUtils_Interne.StartService(ListRepServ);

            // Each replication service is probed on its listen port; any failure aborts before the
            // old installation is removed, leaving it on disk.
            foreach (var DbConf in AllRepConf.Values)
            {
                foreach (var RepServ in DbConf.RepServices)
                {
                    string CheckResult = CheckRepDbStatus(RepServ.ListenPort);
                    if (CheckResult != "") throw new Exception("La migration des données à echouée !" + CheckResult);
                }
            }

            UpgradeDb.log.Log("Les nouvelles données semblent intègres, l'ancien gestionnaire de bases de données va être supprimé");
            if (!upgradeParams.IsMinorInstall)
            {
                UpgradeDb.log.LogInLine("Préparation de la nouvelle base de données : ", true);
                // Starts the new service again before role setup, since the queries below connect
                // to it on the ports in the replication configs.
                ServiceUtils_Interne.StartService(TmpPgService.ServiceName);
                // The pg_hba.conf path is built from CurrentPgPath with or without its trailing
                // separator, and stays open only while the statements below run.
                string pg_hba = upgradeParams.CurrentPgPath;
                if (pg_hba.EndsWith("" + Path.DirectorySeparatorChar))
                {
                    pg_hba += "data" + Path.DirectorySeparatorChar + "pg_hba.conf";
                }
                else pg_hba += Path.DirectorySeparatorChar + "data" + Path.DirectorySeparatorChar + "pg_hba.conf";
                PostgreSqlUtils.OpenPgHba(pg_hba);
                try
                {
                    foreach (var DbConf in AllRepConf.Values)
                    {
                        foreach (var RepServ in DbConf.RepServices)
                        {
                            // The password is escaped by doubling single quotes; the log line is
                            // masked with the same escaped form so the replacement matches what
                            // was formatted.
                            string query = String.Format("CREATE USER {0} WITH PASSWORD '{1}'", RepServ.SQLServerURL.User, _EscapeLiteral(RepServ.SQLServerURL.Password));
                            UpgradeDb.log.Log(_MaskSecret(query, _EscapeLiteral(RepServ.SQLServerURL.Password)));
                            PostgreSqlUtils.ExecuteQuery("postgres", PostgresPassword, "127.0.0.1", RepServ.SQLServerURL.Port, "postgres", query);
                            // Si l'utilisateur existe déja, au moins changer son mot de passe
                            PostgreSqlUtils.ExecuteQuery("postgres", PostgresPassword, "127.0.0.1", RepServ.SQLServerURL.Port, "postgres", query.Replace("CREATE", "ALTER"));

                            query = String.Format("CREATE USER {0} WITH PASSWORD '{1}'", RepServ.SQLServerROURL.User, _EscapeLiteral(RepServ.SQLServerROURL.Password));
                            UpgradeDb.log.Log(_MaskSecret(query, _EscapeLiteral(RepServ.SQLServerROURL.Password)));
                            PostgreSqlUtils.ExecuteQuery("postgres", PostgresPassword, "127.0.0.1", RepServ.SQLServerROURL.Port, "postgres", query);
                            // Si l'utilisateur existe déja, au moins changer son mot de passe
                            PostgreSqlUtils.ExecuteQuery("postgres", PostgresPassword, "127.0.0.1", RepServ.SQLServerROURL.Port, "postgres", query.Replace("CREATE", "ALTER"));

                            // The grant names the database from the URL path and quotes
                            // identifiers, whereas CREATE DATABASE below uses them unquoted.
                            query = String.Format("GRANT ALL PRIVILEGES ON DATABASE \"{0}\" TO \"{1}\" WITH GRANT OPTION;", RepServ.SQLServerURL.Path, RepServ.SQLServerURL.User);
                            UpgradeDb.log.Log(query);
                            PostgreSqlUtils.ExecuteQuery("postgres", PostgresPassword, "127.0.0.1", RepServ.SQLServerROURL.Port, "postgres", query);

                            query = String.Format("CREATE DATABASE {0} OWNER {1}", RepServ.SQLServerURL.Path, RepServ.SQLServerURL.User);
                            PostgreSqlUtils.ExecuteQuery("postgres", PostgresPassword, "127.0.0.1", RepServ.SQLServerURL.Port, "postgres", query);
                            UpgradeDb.log.Log(query);
                        }
                    }
                }
                finally
                {
                    PostgreSqlUtils.ClosePgHba(pg_hba);
                }
                UpgradeDb.log.Log("OK");

                UpgradeDb.log.Log("\r\nRedémarrage du service de réplication.");
                // Started again after the role setup so replication picks up the recreated users.
                ServiceUtils_Interne.StartService(ListRepServ);

                UpgradeDb.log.Log("Suppression de l'ancien service");
                // Runs only for side-by-side upgrades; an in-place minor upgrade has no separate
                // old installation.
                UninstallPostgreSQL(upgradeParams.CurrentPgPath);
            }

            UpgradeDb.log.Log("OK");
        }

        /// <summary>
        /// Runs a command through cmd /c, waits for it and returns its exit code. LogCommand
        /// replaces Command in the log so secrets can be masked; output is redirected but never
        /// read.
        /// </summary>
        private static int _ExexcuteCmdAsRoot(string Command, string LogCommand = null)
        {
            Process process = new Process();
            UpgradeDb.log.Log("cmd /c " + (LogCommand ?? Command));
            process.StartInfo = new ProcessStartInfo("cmd", "/c " + Command);
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.Verb = "runas";
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.Start();
            process.WaitForExit();

            return process.ExitCode;
        }

        /// <summary>
        /// Sets NewVersion, preferring the newest local installer in the working directory when it
        /// is at least the recommended version. Otherwise it asks the download service which file
        /// it would serve, and leaves SetupPath for Process to fill by downloading.
        /// </summary>
        public void GetVersionToInstall(UpgradeParams Params)
        {
            string GetCurrentVersionRequest = "";
            if (Params.Getx64())
            {
                GetCurrentVersionRequest = "?get64bits=1";
            }
            else
            {
                GetCurrentVersionRequest = "?get64bits=0";
            }

            string GetInstallersRequest = string.Empty;
            // 64-bit targets only accept installer names containing "x64" before ".exe".
            if (Params.Getx64()) GetInstallersRequest = "x64*";
            List<string> Installers = new List<string>();
            Installers.AddRange(Directory.GetFiles(Directory.GetCurrentDirectory(), "postgresql-*" + GetInstallersRequest + ".exe", SearchOption.TopDirectoryOnly));
            // Natural ordering then reversal puts the highest version first, e.g. postgresql-10.1
            // ahead of postgresql-9.6 where a plain string sort would not.
            Installers.Sort(TemplateObjet.NaturalComparer.Comp);
            Installers.Reverse();

            if (Installers.Count > 0)
            {
                Version LocalVersion = GetVersionFromInstallerName(Path.GetFileName(Installers[0]));
                if (LocalVersion >= LoadResources.LoadPack.PostgreSQL_Conseillee)
                {
                    FileInfo LocalFi = new FileInfo(Installers[0]);

                    // A zero-length installer is treated as a failed earlier download: it is
                    // deleted, best effort, and the remote lookup below is used instead.
                    if (LocalFi.Length == 0)
                    {
                        try
                        {
                            LocalFi.Delete();
                        }
                        catch { }
                        Installers.Clear();
                    }
                    else
                    {
                        UpgradeDb.log.Log("La version à installer a été trouvée sur le disque");
                        Params.SetupPath = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + new FileInfo(Installers[0]).Name;
                        Params.NewVersion = LocalVersion;
                        return;
                    }
                }
            }

            // Only the file name reported by the server is used here; the actual download happens
            // later in _DownloadPgSql.
            Version t = GetVersionFromInstallerName(HttpClient.GetFileInfos("https://files.example/sgbdm.php" + GetCurrentVersionRequest).FileName);
            Params.NewVersion = t;
            UpgradeDb.log.Log("La version à installer va être téléchargée");
        }

        private static void _SetServiceAuto(string Service)
        {
            // sc requires the space after "start=".
            _ExexcuteCmdAsRoot(@"sc config """ + Service + @""" start= auto");
        }

        /// <summary>
        /// Probes the replication listener on the local host.
        /// </summary>
        private static string CheckRepDbStatus(short Port)
        {
            return CheckRepDbStatus("127.0.0.1", Port);
        }
        /// <summary>
        /// Opens a replication connection and sends "profiles"; returns an empty string when the
        /// answer is 250 OK, otherwise the answer code and error or the exception message.
        /// </summary>
        private static string CheckRepDbStatus(string Host, short Port)
        {
            UpgradeDb.log.Log("CheckRepDb " + Host + " " + Port);
            RepStream t = new RepStream();
            OpenConfig conf = new OpenConfig();
            conf.ignore_certificate = true;
            conf.register_certificate = false;

            string rep = "";
            try
            {
                t.Open(new ProgressTraitment(null, null), Host, "", "", conf, Port);
                RepMessage msg = t.Send(new ProgressTraitment(null, null), "profiles");

                if (msg.AnswerCode == RepProtocol.x250_OK)
                {
                    return "";
                }
                rep = msg.AnswerCode + " - " + msg.StrErr;
            }
            catch (Exception e)
            {
                rep = e.Message;
            }
            finally
            {
                t.Close();
            }


            // A failed probe is retried once with a new stream, and the second result is returned
            // as is.
            if (rep != "")
            {
                t = new RepStream();
                try
                {
                    t.Open(new ProgressTraitment(null, null), Host, "", "", conf, Port);
                    RepMessage msg = t.Send(new ProgressTraitment(null, null), "profiles");

                    if (msg.AnswerCode == RepProtocol.x250_OK) return "";
                    return msg.AnswerCode + " - " + msg.StrErr;
                }
                catch (Exception e)
                {
                    return e.Message;
                }
                finally
                {
                    t.Close();
                }
            }

            return rep;
        }

        /// <summary>
        /// driveName must match DriveInfo.Name exactly, e.g. "C:\" as returned by Path.GetPathRoot.
        /// Returns -1 when no ready drive matches.
        /// </summary>
        private static long _GetTotalFreeSpace(string driveName)
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (drive.IsReady && drive.Name == driveName)
                {
                    return drive.TotalFreeSpace;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads the first line that starts exactly with "port =", so commented or differently
        /// spaced lines are ignored. Example: "port = 5432\t\t# comment" gives "5432". Returns an
        /// empty string when no line matches.
        /// </summary>
        private static string _ReadPortFromConfigFile(string PathToConf)
        {
            using (StreamReader ConfigFile = new StreamReader(PathToConf))
            {
                while (ConfigFile.Peek() >= 0)
                {
                    string Line = ConfigFile.ReadLine();
                    if (Line.StartsWith("port ="))
                    {
                        string PortAndCo = Line.Substring("port =".Length);
                        int TabIndex = PortAndCo.IndexOf('\t');
                        return (TabIndex >= 0 ? PortAndCo.Substring(0, TabIndex) : PortAndCo).Trim();
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Scans all Windows services for one whose command line, with slashes turned into
        /// backslashes, runs pg_ctl.exe and contains the given path; the first match wins and null
        /// means none. The account name is kept without its first two characters, as used by NET
        /// USER and the installer.
        /// </summary>
        private static ServiceInfos _GetPostgreSQLServiceWithPath(string PostgreSqlPath)
        {
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("SELECT * FROM Win32_Service ");

            foreach (ManagementObject queryObj in searcher.Get())
            {
                if (queryObj[@"pathname"] != null)
                {
                    string PathName = queryObj[@"pathname"].ToString().Replace('/', '\\');
                    int IndexPg = PathName.IndexOf(@"pg_ctl.exe");
                    if (PathName.Contains(PostgreSqlPath) && IndexPg > 0)
                    {
                        string username = queryObj[@"startname"].ToString();
                        return new ServiceInfos(queryObj[@"name"].ToString(), username.Substring(2));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Matches the replication service by executable name, case-insensitively. Unlike the
        /// PostgreSQL lookup, the start account name is kept whole.
        /// </summary>
        private static List<ServiceInfos> _GetRepService()
        {
            List<ServiceInfos> ListCandidats = new List<ServiceInfos>();

            ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service ");
            foreach (ManagementObject qobj in searcher.Get())
            {
                if (qobj[@"pathname"] != null)
                {
                    if (qobj[@"pathname"].ToString().ToLower().Contains("polarisrepservice.exe"))
                    {
                        ListCandidats.Add(new ServiceInfos(qobj[@"name"].ToString(), qobj[@"startname"].ToString()));
                    }
                }
            }

            return ListCandidats;
        }

        /// <summary>
        /// Sums the sizes of all files under the directory recursively; files whose size cannot be
        /// read are skipped, so the total can be lower than actual.
        /// </summary>
        private static long _GetDirectorySize(string p)
        {
            string[] files = Directory.GetFiles(p, "*.*", SearchOption.AllDirectories);
            long size = 0;
            foreach (string name in files)
            {
                try
                {
                    FileInfo fi = new FileInfo(name);
                    size += fi.Length;
                }
                catch
                {
                }
            }
            return size;

        }

        /// <summary>
        /// Drops the "postgresql-" prefix and keeps the leading run of digits and dots. Example:
        /// "postgresql-9.6.3-1-windows-x64.exe" gives 9.6.3. Version.Parse throws when no such run
        /// is found.
        /// </summary>
        public static Version GetVersionFromInstallerName(string InstallerName)
        {
            return Version.Parse(new string(InstallerName.Replace("postgresql-", "")
                .TakeWhile(c => c == '.' || Char.IsDigit(c))
                .ToArray()));
        }

        /// <summary>
        /// Downloads the installer the service offers for the target bitness into the working
        /// directory. Every failure, including a missing content-length header or a version below
        /// the recommended one, is rethrown as ArgumentException with the cause in the message.
        /// </summary>
        private InstallerInfos _DownloadPgSql(UpgradeParams UpgradeParams)
        {
            bool x64 = UpgradeParams.Getx64();

            HttpClient WC = new HttpClient();

            String GetCurrentVersionRequest = "";
            if (x64)
            {
                GetCurrentVersionRequest = "?get64bits=1";
            }
            else
            {
                GetCurrentVersionRequest = "?get64bits=0";
            }

            try
            {
                using (Stream strm = WC.OpenRead("https://files.example/sgbdm.php" + GetCurrentVersionRequest))
                {
                    string FileName = string.Empty;
                    string ContentD = WC.ResponseHeaders["content-disposition"];
                    long ContentLength = long.Parse(WC.ResponseHeaders["content-length"]);
                    if (!string.IsNullOrEmpty(ContentD))
                    {
                        string lookFor = "filename=";
                        // The installer name comes from the filename parameter of
                        // Content-Disposition; without it the method reaches the final throw.
                        int index = ContentD.IndexOf(lookFor, StringComparison.CurrentCultureIgnoreCase);
                        if (index >= 0)
                            FileName = Path.GetFileName(ContentD.Substring(index + lookFor.Length));
                    }

                    if (FileName.Length > 0)
                    {
                        Version t = GetVersionFromInstallerName(FileName);
                        if (t >= LoadResources.LoadPack.PostgreSQL_Conseillee)
                        {
                            UpgradeDb.log.Log("Téléchargement de " + FileName);

                            string localFilename = Directory.GetCurrentDirectory() + Path.DirectorySeparatorChar + FileName;
                            // Data goes to a ".downloading" file that is moved to the real name
                            // only after the stream ends, so a partial file never carries the
                            // installer name.
                            string tmpFilename = localFilename + ".downloading";
                            long total = 0;
                            using (System.IO.FileStream sw = System.IO.File.OpenWrite(tmpFilename))
                            {
                                int size = 1;
                                while (size > 0)
                                {
                                    Byte[] buff = new Byte[4096];
                                    size = strm.Read(buff, 0, 4096);
                                    total += size;

                                    // Progress is bytes so far over Content-Length. Example:
                                    // 2,048,000 of 4,096,000 bytes shows 50%.
                                    int percentReceived = (int)Math.Round(((decimal)total / (decimal)ContentLength) * 100);
                                    UpgradeDb.log.LogInLine(String.Format("\rTéléchargement à {0}% terminé ", percentReceived.ToString()), false);

                                    if (size > 0) sw.Write(buff, 0, size);
                                }
                            }
                            UpgradeDb.log.Log("");
                            UpgradeDb.log.Log("Téléchargement terminé");

                            PostgreSqlUtils.FileMove(tmpFilename, localFilename);
                            return new InstallerInfos(localFilename, t.ToString(2), true, x64);
                        }
                        else throw new ArgumentNullException();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Erreur durant le téléchargement du fichier : " + ex.Message);
            }

            throw new ArgumentException("Erreur durant le téléchargement du fichier");
        }

        /// <summary>
        /// Runs the installer unattended with the shared account, password and temporary port, and
        /// throws when it cannot start or exits non-zero. The password is masked in every logged or
        /// thrown argument string.
        /// </summary>
        private static void _InstallPgSql(string InstallerPath, string PostgresAccount, string PostgresPassword, string Port, string NewPgPath)
        {
            string[] paramz = new string[] { "--unattendedmodeui minimal",
                                             "--mode unattended",
                                             "--installer-language fr",
                                             "--superaccount " + PostgresAccount,
                                             String.Format("--serviceaccount \"{0}\"",PostgresAccount),
                                             String.Format("--servicepassword \"{0}\"",PostgresPassword),
                                            "--create_shortcuts 1",
                                            String.Format("--superpassword \"{0}\"",PostgresPassword),
                                            String.Format("--serverport {0}",Port),
                                            "--locale \"French, France\"",
                                            "--install_runtimes 1"};
            StringBuilder args = new StringBuilder();
            foreach (string param in paramz)
            {
                args.Append(param); args.Append(" ");
            }

            // For the PostgreSQLx64 fallback folder, the directory is created and passed
            // explicitly as prefix and data dir so the installer uses it.
            if (NewPgPath.IndexOf("PostgreSQLx64") >= 0)
            {
                try { Directory.CreateDirectory(NewPgPath); }
                catch { }
                args.AppendFormat("--prefix \"{0}\" --datadir \"{0}\\data\"", NewPgPath.TrimEnd('\\'));
            }

            Process p = new Process();
            string errOutput = "";
            try
            {
                InstallerPath = "\"" + InstallerPath + "\"";
                UpgradeDb.log.Log("Start Process " + InstallerPath + " " + _MaskSecret(args.ToString(), PostgresPassword));
                p.StartInfo = new ProcessStartInfo(InstallerPath, args.ToString());
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.Start();
                // Stdout is drained asynchronously while stderr is read to the end before waiting,
                // so neither redirected pipe can fill up and block the installer.
                p.BeginOutputReadLine();
                errOutput = p.StandardError.ReadToEnd();
                p.WaitForExit();
            }
            catch (Exception e)
            {
                // If the installer cannot be started, the installer file is deleted before the
                // error is rethrown; a delete failure is only logged.
                try
                {
                    FileInfo fi1 = new FileInfo(InstallerPath.Trim('"'));
                    fi1.Delete();
                }
                catch (Exception e2)
                {
                    UpgradeDb.log.Log("Erreur de supression de l'archive\n" + e2.ToString());
                }
                throw new Exception(string.Format("Erreur sur {0} {1}\n", InstallerPath, _MaskSecret(args.ToString(), PostgresPassword)), e);
            }


            if (p.ExitCode != 0)
                throw new Exception("Erreur pendant l'installation de PostgreSQL ! Erreur retournée :" + p.ExitCode + " " + errOutput);
        }

        /// <summary>
        /// Lists every subdirectory of the PostgreSQL roots under Program Files, Program Files
        /// (x86) and the PostgreSQLx64 folder on each logical drive. Entries are only candidates;
        /// GetUpgradeParams keeps those with a readable version.
        /// </summary>
        private static List<String> _DetectPgSql()
        {
            List<String> BaseDirs = new List<string>();
            foreach (string drive in System.IO.Directory.GetLogicalDrives())
            {
                if (Directory.Exists(drive + "Program Files" + Path.DirectorySeparatorChar + "PostgreSQL"))
                {
                    BaseDirs.AddRange(Directory.GetDirectories(drive + "Program Files" + Path.DirectorySeparatorChar + "PostgreSQL"));
                }
                if (Directory.Exists(drive + "Program Files" + Path.DirectorySeparatorChar + "PostgreSQLx64"))
                {
                    BaseDirs.AddRange(Directory.GetDirectories(drive + "Program Files" + Path.DirectorySeparatorChar + "PostgreSQLx64"));
                }
                if (Directory.Exists(drive + "Program Files (x86)" + Path.DirectorySeparatorChar + "PostgreSQL"))
                {
                    BaseDirs.AddRange(Directory.GetDirectories(drive + "Program Files (x86)" + Path.DirectorySeparatorChar + "PostgreSQL"));
                }

            }

            return BaseDirs;
        }

        /// <summary>
        /// Deletes through cmd "del" and returns an empty string on success, or an error message
        /// when the exit code is positive or the command throws.
        /// </summary>
        private static string _SecureDeleteFile(string Path)
        {
            string rep = "";
            try
            {
                if (_ExexcuteCmdAsRoot("del \"" + Path + "\"") > 0) rep = "Erreur durant la supression du fichier : " + Path;
            }
            catch (Exception e)
            {
                rep = (e.Message);
            }
            return rep;
        }

        /// <summary>
        /// Builds a password from 60 characters (letters without l and I, plus digits). Each
        /// character index is a cryptographically random 32-bit value modulo 60.
        /// </summary>
        private static string _CreateRandomPassword(int passwordLength)
        {
            string allowedChars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ0123456789";
            char[] chars = new char[passwordLength];
            byte[] randomBytes = new byte[4];

            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < passwordLength; i++)
                {
                    rng.GetBytes(randomBytes);
                    chars[i] = allowedChars[(int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)allowedChars.Length)];
                }
            }

            return new string(chars);
        }

        /// <summary>
        /// Replaces every occurrence of Secret with asterisks; empty or null inputs return Text
        /// unchanged.
        /// </summary>
        private static string _MaskSecret(string Text, string Secret)
        {
            if (string.IsNullOrEmpty(Text) || string.IsNullOrEmpty(Secret)) return Text;
            return Text.Replace(Secret, "********");
        }

        /// <summary>
        /// Doubles single quotes for use inside an SQL string literal, e.g. a'b becomes a''b; null
        /// stays null.
        /// </summary>
        private static string _EscapeLiteral(string Value)
        {
            return Value == null ? null : Value.Replace("'", "''");
        }

        /// <summary>
        /// Runs the uninstaller for the old installation, then deletes its directory. An exception
        /// from the uninstaller is logged and still leads to the deletion, while a returned error
        /// message skips it.
        /// </summary>
        private void UninstallPostgreSQL(string PostgreSQLPath)
        {
            //Désinstallation de l'ancien Pg
            string erruninstall = "";
            try
            {
                UpgradeDb.log.LogInLine("Désinstallation de l'ancien gestionnaire de bases de données : ", true);
                erruninstall = PostgreSqlUtils.UninstallPostgreSQL(PostgreSQLPath);
            }
            catch (Exception e)
            {
                UpgradeDb.log.Log("Erreur durant la désinstallation de PostgreSQL !");
                UpgradeDb.log.Log(e.Message);
            }
            if (erruninstall == "")
            {
                //Suppression de l'ancien répertoire
                bool isDeleted = false;
                int OldPgDelete = 0;
                // Up to three delete attempts with 1.5 s pauses; after success, the next pass
                // finds the directory gone and leaves through the break.
                do
                {
                    try
                    {
                        if (Directory.Exists(PostgreSQLPath)) Directory.Delete(PostgreSQLPath, true);
                        else break;

                        isDeleted = true;
                    }
                    catch (Exception ex)
                    {
                        ++OldPgDelete;
                        if (OldPgDelete == 3)
                        {
                            UpgradeDb.log.Log("Erreur durant la suppression de l'ancien répertoire d'installation de PostgreSQL !");
                            UpgradeDb.log.Log(ex.Message);
                            break;
                        }
                        Thread.Sleep(1500);
                    }
                } while (!isDeleted || OldPgDelete < 3);
                UpgradeDb.log.Log("OK");
            }
            else UpgradeDb.log.Log(erruninstall);
        }
    }
}
