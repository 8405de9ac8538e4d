/*
 * Runs a staged file update on an installed program, then restarts the program or hands off to
 * another updater run. Main decodes UpdateParams from an argument or an args file. In FrontEnd
 * mode it coordinates with other instances through a named memory-mapped file, shows a
 * FrontEndUpdate form and runs _DoUpdate on a worker thread; in other modes it runs _DoUpdate
 * directly. _DoUpdate waits for the target process or service to stop, backs up each file it will
 * replace and copies the staged files with MD5 checks. It then either reverts from the backups, or
 * confirms them and purges unlisted DLLs. Logs sends progress text to the form when one exists,
 * and otherwise to the console and a log file.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;
using System.Threading;
using RepClient.Utilitaires;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.ServiceProcess;
using System.IO.MemoryMappedFiles;

namespace update
{
    /// <summary>
    /// Stateless MD5 helpers. Each overload creates its own provider, so calls share no state.
    /// </summary>
    public class Md5Hash
    {
        public static byte[] Hash(byte[] data)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            return md5.ComputeHash(data);
        }

        public static byte[] Hash(byte[] data, int Length)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            return md5.ComputeHash(data, 0, Length);
        }

        public static byte[] Hash(Stream Flux)
        {
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            return md5.ComputeHash(Flux);
        }

        public static byte[] Hash(string Filename)
        {
            // FileShare.ReadWrite lets the hash be taken while another process still has the file
            // open for writing.
            Stream Flux = File.Open(Filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                return md5.ComputeHash(Flux);
            }
            finally
            {
                Flux.Close();
            }
        }

        /// <summary>
        /// Renders each byte as two lowercase hex digits. With Separated the pairs are joined by
        /// dashes, so {0x0A, 0xFF} gives "0a-ff"; otherwise it gives "0aff".
        /// </summary>
        public static string FormatHash(byte[] Hash, bool Separated)
        {
            if (Separated)
            {
                string Result = "";
                foreach (byte b in Hash)
                    Result = Result + "-" + string.Format("{0:x2}", b);
                // Drops the leading dash that the loop puts before the first pair.
                return Result.Substring(1);
            }
            else
            {
                string Result = "";
                foreach (byte b in Hash)
                    Result += string.Format("{0:x2}", b);
                return Result;
            }
        }

        public static string HexaHash(byte[] data)
        {
            return FormatHash(Hash(data), false);
        }

        public static string HexaHash(byte[] data, int Len)
        {
            return FormatHash(Hash(data, Len), false);
        }

        public static string SeparatedHexaHash(byte[] data)
        {
            return FormatHash(Hash(data), true);
        }
    }

    static class Program
    {
        /// <summary>
        /// Decoded once in Main and read by _DoUpdate. _DoUpdate replaces its Patches list with the
        /// remaining patches before any handoff.
        /// </summary>
        public static UpdateParams Params;
        /// <summary>
        /// Non-null only in FrontEnd mode while the form is open. Logs and the progress update test
        /// it to choose the form over the console and file.
        /// </summary>
        public static FrontEndUpdate feUpdate = null;
        /// <summary>
        /// Set by StopUpdate and returned by Main as the process exit code.
        /// </summary>
        public static int ReturnValue = 0;
        /// <summary>
        /// _DoUpdate blocks on this before doing anything. The non-FrontEnd path in Main sets it
        /// just before calling _DoUpdate.
        /// </summary>
        public readonly static AutoResetEvent GeneralSignal = new AutoResetEvent(false);
        /// <summary>
        /// Kept in a static field so the named map stays open for the whole run.
        /// </summary>
        public static MemoryMappedFile MemoryMappedFile = null;

        /// <summary>
        /// Returns the 14-digit last path segment, or an empty string when the name does not end in
        /// "/" plus exactly 14 digits. Split with capture groups also yields the groups:
        /// "dir/12345678901234" splits to {"", "dir", "12345678901234", ""}, so index 2 holds the
        /// digits.
        /// </summary>
        public static string GrabTag(string Filename)
        {
            Regex r = new Regex("^(.*)/([0-9]{14})$", RegexOptions.IgnoreCase);
            if (r.IsMatch(Filename))
                return r.Split(Filename)[2];
            return "";
        }

        /// <summary>
        /// Moves the existing target file aside as its .update-backup-point, replacing any older
        /// backup point. Filename is relative and is joined to ToPath by plain concatenation, so it
        /// carries its own leading separator. Returns true only when all five attempts failed, and
        /// each failure waits 15 seconds.
        /// </summary>
        private static bool BackupFile(string Filename, string ToPath)
        {
            string Path = "";
            // This gives the directory part of Filename without its trailing separator. For
            // "\sub\x.dll" (length 10, name length 5) it is "\sub". For "\x.dll" it is empty, and
            // no directory is created.
            int l = System.IO.Path.GetFileName(Filename).Length;
            if (Filename.Length > l)
                Path = Filename.Substring(0, Filename.Length - l - 1);
            if (Path != "")
            {
                Path = ToPath + Path;
                if (!Directory.Exists(Path))
                    Directory.CreateDirectory(Path);
            }

            bool Recommencer = true;
            int TentativeNumber = 0;
            while (Recommencer && TentativeNumber < 5)
            {
                TentativeNumber++;
                Recommencer = false;
                Logs(String.Format("Copie de sauvegarde de «{0}» / Tentative n°{1}", ToPath + Filename, TentativeNumber), false);
                try
                {
                    // A file that does not yet exist in the target gets no backup point and counts
                    // as success.
                    if (File.Exists(ToPath + Filename))
                    {
                        File.Delete(ToPath + Filename + ".update-backup-point");
                        File.Move(ToPath + Filename, ToPath + Filename + ".update-backup-point");
                    }
                    Logs("OK!");
                }
                catch (Exception e)
                {
                    Logs("ERR : " + e.Message);
                    Recommencer = true;
                    Logs("Attente libération ressources...");
                    Thread.Sleep(15000);
                }
            }
            return Recommencer;
        }

        /// <summary>
        /// Copies the backup point back over the target. Files that had no backup point are left as
        /// they are. Errors are logged, not thrown, so one failure does not keep the other files
        /// from being reverted.
        /// </summary>
        private static void RevertFile(string Filename, string ToPath)
        {
            Logs(String.Format("Reversion de «{0}»...", ToPath + Filename), false);
            try
            {
                if (File.Exists(ToPath + Filename + ".update-backup-point"))
                    File.Copy(ToPath + Filename + ".update-backup-point", ToPath + Filename, true);
                Logs("OK!");
            }
            catch (Exception e)
            {
                Logs("ERR : " + e.Message);
            }
        }

        /// <summary>
        /// Deletes the backup point once the new file is accepted. Errors are only logged.
        /// </summary>
        private static void ConfirmFile(string Filename, string ToPath)
        {
            Logs(String.Format("Confirmation de «{0}»...", ToPath + Filename), false);
            try
            {
                if (File.Exists(ToPath + Filename + ".update-backup-point"))
                    File.Delete(ToPath + Filename + ".update-backup-point");
                Logs("OK!");
            }
            catch (Exception e)
            {
                Logs("ERR : " + e.Message);
            }
        }

        /// <summary>
        /// Copies one staged file into ToPath, then hashes the source and the copy and treats a
        /// mismatch as a failed attempt. Like BackupFile, it returns true only when all five
        /// attempts failed, here with a one-second pause between them.
        /// </summary>
        private static bool UpdateFile(string Filename, string FromPath, string ToPath)
        {
            string Path = "";
            string Nom = System.IO.Path.GetFileName(Filename);
            // On Unix, files named mono.* are skipped and reported as success, so they never
            // trigger a revert.
            if (Environment.OSVersion.Platform == PlatformID.Unix &&
                Nom.ToLower().StartsWith("mono."))
                    return false;
            int l = Nom.Length;
            if (Filename.Length > l)
                Path = Filename.Substring(0, Filename.Length - l - 1);
            if (Path != "")
            {
                Path = ToPath + Path;
                if (!Directory.Exists(Path))
                    Directory.CreateDirectory(Path);
            }

            bool Recommencer = true;
            int TentativeNumber = 0;
            while (Recommencer && TentativeNumber < 5)
            {
                TentativeNumber++;
                Recommencer = false;
                Logs(String.Format("Copie de «{0}» vers «{1}»... / Tentative n°{2}",
                    FromPath + Filename, ToPath + Filename, TentativeNumber), false);
                try
                {
                    string OldMD5 = Md5Hash.FormatHash(Md5Hash.Hash(FromPath + Filename), false);
                    File.Copy(FromPath + Filename, ToPath + Filename, true);
                    if (Md5Hash.FormatHash(Md5Hash.Hash(ToPath + Filename), false) != OldMD5)
                        throw new Exception("La copie a échouée, MD5 non correct !!");
                    Logs("OK!");
                }
                catch (Exception e)
                {
                    Logs("ERR : " + e.Message);
                    Recommencer = true;
                    Thread.Sleep(1000);
                }
            }
            return Recommencer;
        }

        private static string GetLogFileName()
        {
            string Result = "";
            // On Unix the log goes under /var/log; on other platforms it sits in the current
            // working directory.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Result = "/var/log/" + System.IO.Path.DirectorySeparatorChar.ToString() + "update-polaris.log";
            else
                Result = "." + Path.DirectorySeparatorChar.ToString() + "update-polaris.txt";
            return Result;
        }

        /// <summary>
        /// Empties the log file once it exceeds 1,048,576 bytes. Any error, including a missing log
        /// file, is swallowed here.
        /// </summary>
        private static void PurgeLogs()
        {
            try
            {
                string Nom = GetLogFileName();
                bool ReplaceLogFile = false;

                Stream F = File.OpenRead(Nom);
                try
                {
                    if (F.Length > 1048576)//1Mo
                        ReplaceLogFile = true;
                }
                finally { F.Close(); }

                if (ReplaceLogFile)
                    File.Open(Nom, FileMode.Create).Close();
            }
            catch { }
        }

        private static void Logs(string Txt)
        { Logs(Txt, true); }

        /// <summary>
        /// While a form is open, the text only replaces the form's Step and is neither printed nor
        /// written to the file.
        /// </summary>
        private static void Logs(string Txt, bool EndLine)
        {
            if (feUpdate != null)
            {
                feUpdate.Step = Txt;
                return;
            }
            // The file is reopened in append mode for each call, and failures are ignored.
            try
            {
                StreamWriter F = new StreamWriter(GetLogFileName(), true);
                try
                {
                    // When EndLine is false, Console.Write is used so that a following "OK!" or
                    // "ERR" call completes the same console line. The file still gets each call on
                    // its own timestamped line.
                    if (EndLine)
                        Console.WriteLine(Txt);
                    else
                        Console.Write(Txt);
                    F.WriteLine(DateTime.Now.ToString() + " - " + Txt);
                }
                finally
                {
                    F.Flush();
                    F.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try { Application.EnableVisualStyles(); }
            catch { }

            try { Application.SetCompatibleTextRenderingDefault(false); }
            catch { }

            try
            {
                // Two forms are accepted. "argfile <path>" reads the encoded parameters from the
                // first line of a file; any other first argument is the encoded parameters
                // themselves. A missing argument or a bad payload lands in the catch and exits
                // with -1.
                if (args[0] == "argfile")
                    Params = UpdateParams.ReadFromArgsFile(args[1]);
                else
                    Params = UpdateParams.GetFrom(args[0]);
            }
            catch (Exception e)
            {
                Logs("Erreur à l'ouverture des paramètres de mise à jour : " + e.Message);
                return -1;
            }

            // Only FrontEnd runs use the named shared map, which keeps a single windowed updater
            // running.
            if (Params.ExeMode == UpdateParams.ExecutingMethod.FrontEnd)
            {
                #region Contrôle concurentiel en cas d'appels multiples de l'application
                try
                {
                    // OpenExisting throws FileNotFoundException when no map of that name exists
                    // yet. The catch handles that by creating a 1024-byte map.
                    MemoryMappedFile = MemoryMappedFile.OpenExisting("update_db_vega");
                
                    byte Demand = 0;
                    using (MemoryMappedViewAccessor V = MemoryMappedFile.CreateViewAccessor())
                        V.Read(1, out Demand);

                    if (Demand == 2) // L'update est déjà en cours
                        return -1; // on sort

                    using (MemoryMappedViewAccessor V = MemoryMappedFile.CreateViewAccessor())
                    {
                        byte OKToExecute = 1;
                        // Writes 1 into byte 0, then waits three seconds and checks byte 1 again,
                        // so a 2 written during that window also ends this run.
                        V.Write(0, ref OKToExecute);
                    }

                    #region Attente de la disparition concurentiels
                    Thread.Sleep(3000);
                    #endregion

                    Demand = 0;
                    using (MemoryMappedViewAccessor V = MemoryMappedFile.CreateViewAccessor())
                        V.Read(1, out Demand);

                    if (Demand == 2) // L'update est déjà en cours
                        return -1; // on sort

                }
                catch (FileNotFoundException)
                {
                    MemoryMappedFile = MemoryMappedFile.CreateOrOpen("update_db_vega", 1024, MemoryMappedFileAccess.ReadWrite);
                }
                #endregion

                #region On se déclare comme étant l'updater
                // Both flag bytes are reset to 0 once the checks pass, whether the map was opened
                // or just created.
                using (MemoryMappedViewAccessor V = MemoryMappedFile.CreateViewAccessor())
                {
                    byte UpdateIsHere = 0;
                    V.Write(0, ref UpdateIsHere);
                    V.Write(1, ref UpdateIsHere);
                }
                #endregion

                feUpdate = new FrontEndUpdate();
                // The update runs on a worker thread while the UI thread stays in Application.Run
                // until StopUpdate closes the form; Main then returns ReturnValue.
                new Thread(_DoUpdate).Start();

                Application.Run(feUpdate);
            }
            else
            {
                // Console and Service modes have no form: release the signal and run the update on
                // the main thread.
                GeneralSignal.Set();
                _DoUpdate();
            }
            return ReturnValue;
        }

        /// <summary>
        /// Stores the exit code. In FrontEnd mode it closes the form through BeginInvoke because it
        /// is called from the worker thread, and closing the form ends Application.Run in Main.
        /// </summary>
        private static void StopUpdate(int ReturnCode)
        {
            ReturnValue = ReturnCode;
            if (feUpdate != null)
                feUpdate.BeginInvoke((ThreadStart)delegate { feUpdate.Close(); feUpdate = null; });
        }

        /// <summary>
        /// Runs the whole update. Patches[0] is the staging directory to deploy and is removed from
        /// the list, so later patches stay queued for a chained updater. Any exception is logged,
        /// sets exit code -1 and returns, and the finally block still deletes the staging
        /// directory.
        /// </summary>
        private static void _DoUpdate()
        {
            GeneralSignal.WaitOne();
            try { PurgeLogs(); }
            catch { }

            Logs("---");
            Logs("Mise à jour du " + DateTime.Now.ToString());
            string Sauvegarder = "";
            try
            {
                Sauvegarder = Params.Patches[0];
                List<string> _NeuPatch = new List<string>();
                for (int i = 1; i < Params.Patches.Count; i++)
                {
                    _NeuPatch.Add(Params.Patches[i]);
                }
                Params.Patches = _NeuPatch;

                Process ToCloseProcess = null;
                try
                {
                    Logs("Attente de la fermeture de l'application...");
                    // GetProcessById throws when the process has already ended. That leaves
                    // ToCloseProcess null, so all waiting is skipped.
                    ToCloseProcess = Process.GetProcessById(Params.ProcessId);
                }
                catch {}

                if (ToCloseProcess != null)
                {
                    Logs("Fermeture du programme à mettre à jour...");

                    // Service mode requests a stop, then polls in 10-second waits, re-requesting
                    // the stop each round, for at most 10 minutes. After that it waits up to 10
                    // more minutes (600000 ms) for the process itself to exit.
                    if (Params.ExeMode == UpdateParams.ExecutingMethod.Service)
                    {
                        Logs(String.Format("Attente de la fermeture du service existant {0}...", Params.ServiceName));
                        ServiceController gr = new ServiceController(Params.ServiceName);
                        try { gr.Stop(); }
                        catch (Exception e) { Logs("WRN : " + e.Message); }
                        DateTime StopBegin = DateTime.Now;
                        while (true)
                        {
                            if ((DateTime.Now - StopBegin).TotalMinutes > 10)
                                throw new Exception("Impossible d'arrêter le service !");
                            try { gr.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 10)); }
                            catch (Exception e) { Logs("WRN : " + e.Message); }

                            gr.Refresh();
                            if (gr.Status == ServiceControllerStatus.Stopped)
                            {
                                try { gr.Close(); break; }
                                catch { break; }
                            }

                            try { gr.Stop(); }
                            catch (Exception e) { Logs("WRN : " + e.Message); }
                        }

                        Logs("Service arrêté...");
                        Logs("Attente libération ressources...");
                        if (!ToCloseProcess.WaitForExit(600000))
                            throw new System.TimeoutException();
                    }
                    else
                    {
                        Logs("Attente libération ressources...");

                        // On Unix it only sleeps 20 seconds. On Windows it waits 10 seconds, then
                        // asks the main window to close and allows 15 minutes (900000 ms) before
                        // giving up with a timeout.
                        if (Environment.OSVersion.Platform == PlatformID.Unix)
                            Thread.Sleep(20000);
                        else
                        if (!ToCloseProcess.WaitForExit(10000))
                        {
                            try { ToCloseProcess.CloseMainWindow(); }
                            catch { }
                            if (!ToCloseProcess.WaitForExit(900000))
                                throw new System.TimeoutException();
                        }
                    }
                    // An extra 10-second pause after the exit, before any file is touched.
                    Thread.Sleep(10000);

                    #region On force la terminaison des threads qui découleraient du processus terminé
                    try
                    {
                        foreach (System.Threading.Thread aborder in ToCloseProcess.Threads)
                        {
                            try
                            {
                                aborder.Abort();
                                aborder.Join();
                            }
                            catch { }
                        }
                    }
                    catch { }
                    #endregion
                }

                // A top-level var directory in the staging area is not deployed to WorkingDir. For
                // Console or Service runs with a config file, its contents are copied into every
                // ZonePath listed there. The directory is then deleted in every case.
                string[] Vars = Directory.GetDirectories(Sauvegarder, "var", SearchOption.TopDirectoryOnly);
                if (Vars.Length == 1)
                {
                    if (Params.ConfFile != null && Params.ConfFile != "" && Params.ExeMode != UpdateParams.ExecutingMethod.FrontEnd)
                    {
                        foreach (string repd_zone_path in GetRepConfigVars(Params.ConfFile))
                        {
                            string RepdZone = repd_zone_path;
                            if (!RepdZone.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                RepdZone += System.IO.Path.DirectorySeparatorChar.ToString();

                            foreach (string OneFile in Directory.GetFiles(Vars[0], "*.*", SearchOption.AllDirectories))
                            {
                                // Each file is mapped by swapping the var prefix for the zone.
                                // With Vars[0] "/tmp/p/var" and zone "/data/z/",
                                // "/tmp/p/var/a/b.txt" goes to "/data/z/a/b.txt".
                                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(OneFile.Replace(Vars[0], RepdZone)));
                                File.Copy(OneFile, OneFile.Replace(Vars[0], RepdZone), true);
                            }
                        }
                    }

                    Directory.Delete(Vars[0], true);
                }

                List<string> FichiersAReporter = new List<string>();
                // These are absolute staged paths. Stripping the Sauvegarder prefix gives the
                // relative name used under WorkingDir.
                FichiersAReporter.AddRange(Directory.GetFiles(Sauvegarder, "*.*", SearchOption.AllDirectories));

                Logs("Création point de restauration...");

                // ReLPlace becomes true on the first backup or copy failure, and it then selects
                // the revert branch.
                bool ReLPlace = false;
                foreach (string A in FichiersAReporter)
                {
                    // Backup stops at the first failure, before any file is replaced.
                    if (BackupFile(A.Replace(Sauvegarder, ""), Params.WorkingDir))
                    {
                        ReLPlace = true;
                        break;
                    }
                }

                if (!ReLPlace)
                {
                    Logs("Remplacement des fichiers...");
                    int pos = 0;
                    // Replacement continues past a failed file, so every staged file is attempted
                    // before reverting.
                    foreach (string A in FichiersAReporter)
                    {
                        if (feUpdate != null)
                            feUpdate.Progress = (pos * 100) / FichiersAReporter.Count;
                        if (UpdateFile(A.Replace(Sauvegarder, ""), Sauvegarder, Params.WorkingDir))
                            ReLPlace = true;
                        pos++;
                    }
                }
                
                if (ReLPlace)
                {
                    Logs("Echec de la mise à jour, procédure de restauration enclenchée...");
                    // Restores every staged name from its backup point, including files that were
                    // copied successfully.
                    foreach (string A in FichiersAReporter)
                    {
                        RevertFile(A.Replace(Sauvegarder, ""), Params.WorkingDir);
                    }
                }
                else
                {
                    #region DLL purge
                    Logs("Purge du DLL...");

                    // Holds the lower-cased file names of all staged files, without their folders.
                    HashSet<string> UsedDLLNamesInCurrentDir = new HashSet<string>();

                    foreach (string A in FichiersAReporter)
                    {
                        FileInfo NeufichInfo = new FileInfo(A);
                        if (!UsedDLLNamesInCurrentDir.Contains(NeufichInfo.Name.ToLower()))
                            UsedDLLNamesInCurrentDir.Add(NeufichInfo.Name.ToLower());
                    }

                    // Deletes any DLL anywhere under WorkingDir whose name, ignoring case and
                    // folder, matches no staged file. Deletion errors are logged and skipped.
                    foreach (string CurrentDllFiles in Directory.GetFiles(Params.WorkingDir, "*.dll", SearchOption.AllDirectories))
                    {
                        FileInfo curF = new FileInfo(CurrentDllFiles);
                        if (!UsedDLLNamesInCurrentDir.Contains(curF.Name.ToLower()))
                        {
                            Logs(String.Format("Confirmation de «{0}»...", CurrentDllFiles), false);
                            try
                            {
                                if (File.Exists(CurrentDllFiles))
                                    File.Delete(CurrentDllFiles);
                                Logs("OK!");
                            }
                            catch (Exception e)
                            {
                                Logs("ERR : " + e.Message);
                            }
                        }
                    }
                    #endregion

                    Logs("Purge du point de restauration...");
                    // Backup points are removed only on success. On failure they stay beside the
                    // restored files.
                    foreach (string A in FichiersAReporter)
                    {
                        ConfirmFile(A.Replace(Sauvegarder, ""), Params.WorkingDir);
                    }
                }

                // Deletes two fixed file names relative to the current directory, whatever the
                // outcome.
                SuppressionFile();

                // If no queued patches are left, or the update failed, restart the target.
                // Otherwise launch another updater for the next patch.
                if (_NeuPatch.Count < 1 || ReLPlace)
                {
                    switch (Params.ExeMode)
                    {
                        case UpdateParams.ExecutingMethod.FrontEnd:
                        case UpdateParams.ExecutingMethod.Console:
                            ProcessStartInfo psi = new ProcessStartInfo();
                            psi.FileName = Params.ExeFullFile;
                            // On Unix the executable is prefixed with "mono " and, when relative,
                            // joined to WorkingDir. _StartProcess later turns that prefix into a
                            // mono invocation.
                            if (Environment.OSVersion.Platform == PlatformID.Unix)
                                if (psi.FileName.StartsWith("/"))
                                    psi.FileName = "mono " + psi.FileName;
                                else
                                    psi.FileName = "mono " + Params.WorkingDir + psi.FileName;

                            // FrontEnd restarts get connection arguments only when Host is set.
                            // Console restarts get the config path only when ConfFile is
                            // non-empty.
                            if (Params.ExeMode == UpdateParams.ExecutingMethod.FrontEnd && Params.Host != "")
                                psi.Arguments = String.Format("\"host={0}\" port={1} \"user={2}\" \"pass={3}\"", Params.Host, Params.Port, Params.User, Params.Password);


                            if (Params.ExeMode == UpdateParams.ExecutingMethod.Console && Params.ConfFile != "")
                                psi.Arguments = String.Format("\"conf={0}\"", Params.ConfFile);

                            Logs(String.Format("Lancement «{0}»...", psi.FileName));
                            _StartProcess(psi);
                            break;
                        case UpdateParams.ExecutingMethod.Service:
                            try
                            {
                                Logs("Lancement du service...");
                                ServiceController gr = new ServiceController(Params.ServiceName);
                                gr.Start();
                                gr.Close();
                            }
                            catch (Exception e)
                            {
                                // A failed service start is logged but does not change the exit
                                // code.
                                Logs("ERR : " + Params.ServiceName + " : " + e.ToString());
                            }
                            break;
                    }

                    Logs("Lancement effectué !");
                }
                else
                {
                    Logs("Renvoi UPDATE.EXE pour autre mise à jour...");

                    string FIC = "update.exe";

                    // Prefers update.exe inside the next patch directory and falls back to the one
                    // in WorkingDir.
                    string update = _NeuPatch[0] + "/" + FIC;
                    if (!File.Exists(update))
                        update = Params.WorkingDir + FIC;

                    ProcessStartInfo psi = new ProcessStartInfo();
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                        update = "mono " + update;
                    psi.FileName = update;
                    // Params.Patches no longer holds the consumed patch, so the next updater takes
                    // the following one as its staging directory. The temp args file path is
                    // passed in the argfile form that Main accepts.
                    try { psi.Arguments = "argfile \"" + Params.SaveIntoArgsFile() + "\""; }
                    catch (Exception e) { throw new Exception("Erreur à la compilation des paramètres de mise à jour", e); }
                    _StartProcess(psi);
                }

            }
            catch (Exception e)
            {
                Logs("ERR : " + e.Message);
                StopUpdate(-1);
                return;
            }
            finally
            {
                #region Delete all tmp repertory
                try
                {
                    // This runs on success and on failure. Sauvegarder is still empty if reading
                    // Patches[0] threw.
                    if (Sauvegarder != "")
                        Directory.Delete(Sauvegarder, true);
                }
                catch { }
                #endregion
            }

            StopUpdate(0);
        }

        /// <summary>
        /// Sous Unix le nom du programme est préfixé de "mono " : mono est alors lancé avec le
        /// programme en premier argument.
        /// </summary>
        private static void _StartProcess(ProcessStartInfo psi)
        {
            if (psi.FileName.StartsWith("mono "))
            {
                // For "mono /opt/app/x.exe" with arguments "conf=c", FileName becomes mono and
                // Arguments becomes the quoted path followed by conf=c. Substring(5) drops the
                // "mono " prefix.
                psi.Arguments = "\"" + psi.FileName.Substring(5) + "\" " + psi.Arguments;
                psi.FileName = "mono";
            }
            Process.Start(psi);
        }

        private static void SuppressionFile()
        {
            try { File.Delete("tpe.dll"); }
            catch { }
            try { File.Delete("upgrade_db.exe.Config"); }
            catch { }
        }

        /// <summary>
        /// Collects the text of each ZonePath element in the XML file. A missing file yields an
        /// empty array, and a read or parse error returns the values gathered up to that point.
        /// </summary>
        public static string[] GetRepConfigVars(string repdconffile)
        {
            List<string> vars = new List<string>();
            if (File.Exists(repdconffile))
            {
                try
                {
                    using (Stream rfile = File.Open(repdconffile, FileMode.Open))
                    using (XmlReader xr = XmlReader.Create(rfile))
                    {
                        while (xr.ReadToFollowing("ZonePath"))
                        {
                            // Read moves from the start tag to its content, whose Value is the
                            // path text.
                            xr.Read();
                            vars.Add(xr.Value);
                        }
                    }
                }
                catch { }
            }
            return vars.ToArray();
        }
    }
}
