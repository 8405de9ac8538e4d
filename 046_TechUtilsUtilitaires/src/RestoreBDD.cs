/*
 * Restores a gzipped SQL dump into the configured database through psql, only on the master
 * service. The form supplies the file name and the retag choice. Run makes sure the service is
 * offline, locates psql (searching the disks when the configured folder lacks it), decompresses
 * the whole file once before changing anything, drops every table and view, then streams the
 * decompressed dump into psql's standard input. Afterwards it empties two working tables,
 * optionally retags the base, records the restore date, grants SELECT to the read-only user and
 * writes the licence NUR; the outer finally closes the SQL connection.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.IO;
using System.Data;

using TemplateObjet;
using LoadResources;
using NetworkLayer.Utilitaires;
using RepClient;
using RepCommon;
using RepGestionBase;
using RepGestionSQL;
using RepDaemon.Utilitaires;

namespace TechUtils.Utilitaires
{
    public class RestoreBDD : IUtilitaires
    {
        /// <summary>
        /// Path of the gzip dump chosen in the form; Run opens it twice.
        /// </summary>
        private string _Filename = "";
        /// <summary>
        /// When true, Run calls ChangeBDDTag with the current date after the import.
        /// </summary>
        private bool _ReTagBase;

        public override string ToString()
        {
            return "Restauration de base de données";
        }
        public override Form OnUserInterfaceLaunch()
        {
            if (!Configuration.IsMasterRep)
            {
                throw new Exception("Cet utilitaire ne concerne que le service TLR. Vous semblez souhaiter l'utiliser sur un service secondaire ?!");
            }

            return new InterfaceUtiltaires.InterfaceRestauration();
        }
        public override string OnUserInterfaceLaunched(Form InterfaceUtilisateur)
        {
            InterfaceUtiltaires.InterfaceRestauration f = (InterfaceUtiltaires.InterfaceRestauration)InterfaceUtilisateur;

            _Filename = f.Filename;
            _ReTagBase = f.ReTag;

            return base.OnUserInterfaceLaunched(InterfaceUtilisateur);
        }
        /// <summary>
        /// Returns at once if RecordedPath + UtilityName exists. Otherwise it searches: on Unix
        /// /usr, then /opt, then /; on Windows CommonPlace, the executable's folder, the system
        /// drive root, then the other fixed drives. On success RecordedPath becomes the found
        /// folder plus a trailing separator; if nothing is found it throws FileNotFoundException.
        /// CommonPlace is not used on Unix.
        /// </summary>
        private void CheckOrFindUtilityTool(ref string RecordedPath, string CommonPlace, string UtilityName)
        {
            if (File.Exists(RecordedPath + UtilityName))
                return;
            string DefaultPath = "";
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {   // En unix, on cherche dans les endroits les plus répandus

                DefaultPath = LookForFile("/usr", UtilityName);
                if (DefaultPath == "")
                {
                    DefaultPath = LookForFile("/opt", UtilityName);
                    if (DefaultPath == "")
                    {
                        DefaultPath = LookForFile("/", UtilityName);
                    }
                }
            }
            else
            {
                // En windows, on cherche d'abord dans les endroits conventionels
                try
                {
                    string commonPath = CommonPlace;
                    DefaultPath = LookForFile(commonPath, UtilityName);
                }
                catch { }
                if (DefaultPath == "")
                {   // Puis dans le repertoire de l'executable serveur
                    try
                    {
                        string exeDirectory = Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + Path.DirectorySeparatorChar;
                        DefaultPath = LookForFile(exeDirectory, UtilityName);
                    }
                    catch { }
                }
                if (DefaultPath == "")
                {   // Puis à la racine du disque système
                    try
                    {
                        string systemRoot = Path.GetPathRoot(Environment.SystemDirectory);
                        // The system root is searched only when it is not also the root of the
                        // current directory.
                        if (systemRoot != Path.GetPathRoot(Environment.CurrentDirectory))
                        {
                            DefaultPath = LookForFile(systemRoot, UtilityName);
                        }
                    }
                    catch { }
                }
                if (DefaultPath == "")
                {   // Ensuite dans tous les disques internes de l'ordinateur
                    foreach (DriveInfo drive in DriveInfo.GetDrives())
                    {
                        if (drive.DriveType == DriveType.Fixed)
                        {
                            string driveRoot = drive.RootDirectory.FullName;
                            // The system drive and the current directory's drive are skipped here,
                            // and the first drive with a match ends the search.
                            if (driveRoot != Path.GetPathRoot(Environment.SystemDirectory) &&
                                driveRoot != Path.GetPathRoot(Environment.CurrentDirectory))
                            {
                                DefaultPath = LookForFile(driveRoot, UtilityName);
                                if (DefaultPath != "")
                                    break;
                            }
                        }
                    }
                }
            }

            if (DefaultPath != "")
            {
                RecordedPath = DefaultPath + Path.DirectorySeparatorChar;
            }
            else
            {
                throw new FileNotFoundException(LoadPack.StringFormat("Impossible de trouver l'utilitaire «{0}» !", UtilityName), UtilityName);
            }

        }

        /// <summary>
        /// Depth-first search: returns DirectoryName when it directly holds Filename, else the
        /// first subfolder, in GetDirectories order, that does, else "". An IO or permission error
        /// in a folder makes that branch return "" so the search goes on elsewhere. Filename is
        /// used as a search pattern, so wildcards in it are honoured.
        /// </summary>
        private string LookForFile(string DirectoryName, string Filename)
        {
            try
            {
                if (Directory.GetFiles(DirectoryName + Path.DirectorySeparatorChar, Filename).Length > 0)
                {
                    return DirectoryName;
                }
                else
                {
                    string[] dirs = Directory.GetDirectories(DirectoryName);
                    foreach (string dir in dirs)
                    {
                        string found = LookForFile(dir, Filename);
                        if (found != "")
                        {
                            return found;
                        }
                    }
                }
            }
            catch { }
            return "";
        }

        public override void Run(ProgressTraitment RestoreTraitment)
        {
            try
            {
                AssureRepIsNotOnline(RestoreTraitment);
                SqlConnexion(false);
                Log(String.Format("Restauration de la base de données «{0}» en cours...", Configuration.SQLServerURL.Path), LogType.Titre);
                // The name built here always ends in psql.exe, so on Unix this check falls through
                // to the search, which looks for psql.
                string psqlPath = Configuration.BddSaveUtilities;
                if (!psqlPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                    psqlPath += System.IO.Path.DirectorySeparatorChar;
                psqlPath += "psql.exe";

                if (!File.Exists(psqlPath))
                {
                    // BddSaveUtilities is passed by ref, so a successful search updates the
                    // configured folder that is later used to start psql.
                    CheckOrFindUtilityTool(
                            ref Configuration.BddSaveUtilities,
                            Path.GetPathRoot(Environment.SystemDirectory) + Path.DirectorySeparatorChar + "Program Files" + Path.DirectorySeparatorChar + "PostgreSQL",
                            Environment.OSVersion.Platform == PlatformID.Unix ? "psql" : "psql.exe"
                        );
                }

                Log("Restauration : décompression du fichier de sauvegarde...", LogType.Step);
                // This pass only reads the compressed file to its end and discards the bytes, so a
                // file that cannot be opened or decompressed stops the restore before any table is
                // dropped.
                using (FileStream inHandle = File.Open(_Filename, FileMode.Open))
                {
                    ICSharpCode.SharpZipLib.GZip.GZipInputStream sgzip = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(inHandle);
                    byte[] buffer = new byte[2048];
                    int size = buffer.Length;
                    while (size > 0)
                    {
                        size = sgzip.Read(buffer, 0, buffer.Length);
                    }
                }

                RepGestionSQL.SqlConnectionsPool pool = new SqlConnectionsPool();
                CancelCheck();
                Log("Restauration : suppression des tables et vues existantes...", LogType.Step);
                // Starts at 1 to enter the loop. Each pass rereads the schema and tries to drop
                // everything, because dependencies can make some drops fail until others are gone;
                // nbtour counts the tables seen, so the loop ends only on a pass that finds none.
                // Example: pass 1 sees 5 and drops 4, pass 2 sees 1 and drops it, pass 3 sees 0
                // and exits.
                int nbtour = 1;
                while (nbtour > 0)
                {
                    int nbre = 0;
                    nbtour = 0;
                    InfoTables tables = InfoTables.GetShema(SqlConnection);
                    foreach (InfoTable table in tables)
                    {
                        nbtour++;

                        string query = "DROP ";
                        if (table.TypeTable == TypeTable.Table)
                        {
                            query += "TABLE";
                        }
                        else
                        {
                            query += "VIEW";
                        }
                        query += " " + table.Table + " CASCADE";

                        IDbCommand cmd = SqlConnection.CreateCommand();
                        cmd.CommandText = query;
                        try
                        {
                            cmd.ExecuteNonQuery();
                            
                            nbre++;
                        }
                        catch
                        {
                            // Boucle sur toutes les tables jusqu'à ce qu'on n'ait plus rien a
                            // supprimer
                        }
                    }

                    // A pass that finds tables but drops none would repeat forever, so it throws
                    // instead.
                    if (nbre == 0 && tables.Count > 0)
                    {
                        throw new Exception("Erreur à la restauration : impossible de supprimer le schéma existant");
                    }
                }
                try
                {
                    CancelCheck();
                    Log("Restauration : envoi de l'utilitaire de restauration...", LogType.Step);

                    VNWURL url = Configuration.SQLServerURL;
                    string sPort = "";
                    if (url.Port > 0)
                        sPort = " -p " + url.Port;

                    // -e echoes each statement, -q quiets other output, -d and -h give database
                    // and host; -p is added only for a port above 0, so psql otherwise uses its
                    // default port.
                    string parameters = " -e -d \"" + url.Path + "\" -q -h \"" + url.Host + "\"" + sPort;
                    string command = "psql";

                    ProcessCaller process = new ProcessCaller(Configuration.BddSaveUtilities + command, parameters, ".", null, null);
                    string currentQuery = "";
                    // Both output handlers log a line containing ERREUR or ERROR unless the
                    // current query is a DROP, or an ALTER that contains DROP, whose errors are
                    // expected after the schema was emptied.
                    process.StdOutReceived += delegate(ProcessCaller Caller, string Text)
                        {
                            if (Text.IndexOf("ERREUR") >= 0 || Text.IndexOf("ERROR") >= 0)
                            {
                                string curQ = currentQuery.ToLower().Trim();
                                if (!curQ.StartsWith("drop "))
                                {
                                    if (!curQ.StartsWith("alter ") || !curQ.Contains(" drop "))
                                    {
                                        Log(LoadPack.StringFormat("Erreur sur la requête «{0}» : {1}", currentQuery, Text), LogType.Infos);
                                    }
                                }
                            }
                        };
                    process.StdErrReceived += delegate(ProcessCaller Caller, string Text)
                    {
                        if (Text.IndexOf("ERREUR") >= 0 || Text.IndexOf("ERROR") >= 0)
                        {
                            string curQ = currentQuery.ToLower().Trim();
                            if (!curQ.StartsWith("drop "))
                            {
                                if (!curQ.StartsWith("alter ") || !curQ.Contains(" drop "))
                                {
                                    Log(LoadPack.StringFormat("Erreur sur la requête «{0}» : {1}", currentQuery, Text), LogType.Infos);
                                }
                            }
                        }
                    };
                    process.OutputErrorEncoding = Encoding.Default;

                    // Spécifier l'utilisateur avec lequel on se connecte...
                    Environment.SetEnvironmentVariable("PGUSER", url.User);
                    // psql reads PGUSER and PGPASSWORD from its environment; setting them on this
                    // process before Run lets the child inherit them, so they stay off the command
                    // line.
                    Environment.SetEnvironmentVariable("PGPASSWORD", url.Password);
                    process.Run();

                        // The dump is decompressed in 65535-byte chunks written straight to psql's
                        // standard input, with a cancel check before each chunk, so only one
                        // buffer is held at a time.
                        using (FileStream dataStream = File.Open(_Filename, FileMode.Open))
                        {   // Décompression et envoi à l'utilitaire
                            ICSharpCode.SharpZipLib.GZip.GZipInputStream sgzip = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(dataStream);
                            byte[] buffer = new byte[65535];
                            int size = buffer.Length;
                            while (size > 0)
                            {
                                RestoreTraitment.CancelCheck();
                                size = sgzip.Read(buffer, 0, buffer.Length);
                                if (size > 0)
                                {
                                    process.WriteBytes(buffer, 0, size);
                                    
                                }
                            }
                        }
                        // \q tells psql to quit once the whole dump has been sent, which lets
                        // WaitForExit return.
                        process.WriteLine(@"\q");
                        
                        process.WaitForExit();
                        // A non-zero exit code from psql aborts the restore, with
                        // ContextReturnData in the message.
                        if (process.ExitCode != 0)
                        {
                            throw new Exception(String.Format("Le processus de restauration a échoué ({0})!", process.ContextReturnData));
                        }
                    
                    // Suppression des tables temporaires
                    Log("Restauration : suppression des tables temporaires contenues dans la sauvegarde fraîchement restaurée...", LogType.Step);
                    // Any error in these deletes ends the restore.
                    foreach (string t in new string[] { "maxtable", "maxcodebarre" })
                    {
                        CancelCheck();
                        IDbCommand cmd = SqlConnection.CreateCommand();
                        // 3600 * 3 gives a 10800-second (three-hour) timeout for each delete.
                        cmd.CommandTimeout = 3600 * 3;
                        cmd.CommandText = "DELETE FROM " + t;
                        cmd.ExecuteNonQuery();
                    }

                    // Réinitialisation automatique du NUR ?
                    if (_ReTagBase)
                    {
                        CancelCheck();
                        pool.ChangeBDDTag(RestoreTraitment, SqlConnection, StringSQL.FormatSQLDateTime(DateTime.Now));
                    }
                    
                    // Gravage de la date en BDD pour la dernière restauration...
                    CancelCheck();
                    // The restore date is recorded whether or not the base was retagged.
                    pool.SetInternalDataValue(RestoreTraitment, SqlConnection, SqlConnectionsPool.InternalDataTypes.LastRestore, StringSQL.FormatSQLDateTime(DateTime.Now));

                    Log("Restauration : positionnement des droits utilisateurs...", LogType.Step);
                    try
                    {
                        // The schema is read again after the import, so the grants cover the
                        // restored tables; the first failing grant aborts the restore through the
                        // wrapping exception below.
                        InfoTables tables = InfoTables.GetShema(SqlConnection);
                        string user = Configuration.SQLServerROURL.User;

                        foreach (InfoTable table in tables)
                        {
                            CancelCheck();
                            IDbCommand cmd = SqlConnection.CreateCommand();
                            // The table is formatted through its ToString, unlike the drop loop,
                            // which uses table.Table.
                            cmd.CommandText = String.Format("GRANT SELECT ON {0} TO {1}", table, user);

                                cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception e)
                    {
                        throw new Exception("Erreur à la restauration des droits pour l'utilisateur en lecture seule", e);
                    }

                    Log("Restauration : gravage du NUR dans la base...", LogType.Step);

                    // Gravage du NUR en base
                    if (LicenceEnvironment != null)
                    {
                        // Without a licence environment only a message is logged, and the restore
                        // still ends normally.
                        pool.SetInternalDataValue(RestoreTraitment, SqlConnection, SqlConnectionsPool.InternalDataTypes.NUR, LicenceEnvironment.NUR.ToString());
                    }
                    else
                    {
                        Log("Impossible de trouver le NUR, le gravage dans la base n'a pas eu lieu !", LogType.Infos);
                    }
                }
				catch(Exception e)
				{
				    throw e;
				}
                finally
                {
                }
            }
            finally
            {
                SqlDeconnexion();
            }
            // Reached only when no step threw.
            Log("Restauration terminée !", LogType.Titre);
        }
    }
}
