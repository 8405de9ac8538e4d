/*
 * Coordinates a scheduled PostgreSQL upgrade among concurrent instances of this program through a
 * named shared memory block, then hands the work to DatabaseUpgrader. Byte 0 of the block is a
 * cancel flag that a newly started instance raises so that any instance still waiting stands down.
 * Byte 1 becomes 2 once an instance has committed to upgrading, which makes later instances exit.
 * Main parses the command line via GetUpgradeArgs, checks the parameters DatabaseUpgrader returns,
 * waits until the requested time while polling the cancel flag, claims the upgrade and calls
 * Process.
 */
using Npgsql;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;


namespace upgrade_db
{
    class UpgradeDb
    {
        
       
        /// <summary>
        /// Assigned in Main's using block and disposed when that block ends. GetUpgradeArgs writes
        /// to it, so it must not run before Main assigns it.
        /// </summary>
        public static LogsUp log;
        

        /// <summary>
        /// Block named update_db_vega. Main either opens the one another instance created or
        /// creates a 1024-byte one, and disposes it in its finally block.
        /// </summary>
        public static MemoryMappedFile MemoryMappedFile;

        /// <summary>
        /// Arguments of the form key=value become entries; a later duplicate key throws. A bare
        /// break is the break entry. Any other argument with no '=' past index 1 is taken as
        /// pgPath, the last one winning, unless pgPath= was given explicitly.
        /// </summary>
        private static Dictionary<string, string> GetArgs(string[] args)
        {

            Dictionary<string, string> dico = new Dictionary<string, string>();
            string pgpath = "";
            if (args.Length != 0)
            {

                foreach (string arg in args)
                {
                    // An index greater than 1 requires a key of at least two characters before
                    // '='. An argument such as "x=1" therefore falls through to the pgPath branch.
                    if (arg.IndexOf('=') > 1)
                    {
                        // Only the first two pieces are kept: "ab=cd=ef" yields key "ab" and value
                        // "cd".
                        var kv = arg.Split('=');
                        dico.Add(kv[0], kv[1]);
                    }
                    else if (arg == "break")
                    {
                        dico.Add(arg, "");
                    }
                    else
                    {
                        pgpath = arg;
                    }
                }

            }
            // An explicit pgPath= entry takes precedence over any bare path argument.
            if (pgpath != "" && !dico.ContainsKey("pgPath"))
            {
                dico.Add("pgPath", pgpath);

            }
            return dico;
        }


		/// <summary>
		/// Parameters
		///   pgPath = dir path
		/// By Command Line 
		///   wait-until="yyyy-mm-dd-h-m-s"
		///   break
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns> 
		public static UpgradeDbArgs GetUpgradeArgs(string[] args)
        {
            UpgradeDbArgs upgradeArgs = new UpgradeDbArgs();
            var dico= GetArgs(args);
           
            if (dico.ContainsKey("wait-until"))
            {
                // Expects six numeric fields: year, month, day, hour, minute, second. Any other
                // count leaves WaitUntil untouched here. A non-numeric field makes Convert.ToInt32
                // throw FormatException, and an out-of-range value makes the DateTime constructor
                // throw; both reach Main's general error handler.
                var dd = dico["wait-until"].Split('-');
                if (dd.Length==6)
                {
                    upgradeArgs.WaitUntil = new DateTime( Convert.ToInt32( dd[0]),Convert.ToInt32(dd[1]), Convert.ToInt32(dd[2]), Convert.ToInt32(dd[3]), Convert.ToInt32(dd[4]), Convert.ToInt32(dd[5]));

                }

            }

            if (dico.ContainsKey("break"))
            {

                upgradeArgs.Sortie = true;
            }

            if (dico.ContainsKey("pgPath"))
                upgradeArgs.PgPath = dico["pgPath"];
            // Logged even when no wait-until was given, showing whatever value UpgradeDbArgs holds
            // for WaitUntil.
            log.Log(string.Format("Heure programmée {0}",upgradeArgs.WaitUntil.ToString()));
			return upgradeArgs;
        }

        /// <summary>
        /// Returns 0 on success, on the break argument, or when no current PostgreSQL path was
        /// found. Returns -1 when another instance has claimed or cancelled the wait, or on
        /// ArgumentNullException. Returns 1 for any other error, after a keypress.
        /// </summary>
        static int Main(string[] args)
        {
            //Memory Map file shared with the other
            //upgrade processes
            try
            {
                // OpenExisting throws FileNotFoundException when no process holds the block, and
                // the catch below then creates it.
                MemoryMappedFile = MemoryMappedFile.OpenExisting("update_db_vega");
                byte b = 0;
                using (var accessor = MemoryMappedFile.CreateViewAccessor())
                {
                    accessor.Read(1, out b);
                }
                // A 2 in byte 1 means another instance has already committed to the upgrade, so
                // this one leaves at once.
                if (b == 2)
                {
                    return -1;
                }
				// wait for 3s for other process to update MappedFile
				// if another process is updating DB
                using (var accessor = MemoryMappedFile.CreateViewAccessor())
                {
                    byte i = 1;
                    // Raising the cancel flag tells an instance sitting in the wait loop to exit.
                    // The 3-second sleep outlasts that loop's one-second polling, and byte 1 is
                    // read again in case that instance claimed the upgrade meanwhile.
                    accessor.Write(0, ref i);

                }
                Thread.Sleep(3000);
                b = 0;
                using (var accessor = MemoryMappedFile.CreateViewAccessor())
                {
                    accessor.Read(1, out b);
                }

                if (b == 2)
                {
                    return -1;
                }


            }
            catch (FileNotFoundException)
            {
                MemoryMappedFile = MemoryMappedFile.CreateOrOpen("update_db_vega", 1024, MemoryMappedFileAccess.ReadWrite);
            }

            // Resets both flags so this instance starts its own wait uncancelled and unclaimed.
            using (var accessor = MemoryMappedFile.CreateViewAccessor())
            {
                byte i = 0;
                accessor.Write(0, ref i);
                accessor.Write(1, ref i);

            }
           


            try
            {
                using (log = new LogsUp())
                {

                    log.Log(string.Format("Utilitaire de migration PostgreSQL {0}", FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion));


                    try
                    {
                        DatabaseUpgrader dbUpgrader = new DatabaseUpgrader();
						// Must follow the log assignment above, because GetUpgradeArgs logs
						// through it.
						UpgradeDbArgs upgradeArgs = GetUpgradeArgs(args);

						UpgradeParams upgradeProps = dbUpgrader.GetUpgradeParams(upgradeArgs);

						// The break argument stops after parameters have been read and logged,
						// before any flag is claimed.
						if (upgradeArgs.Sortie)
                            return 0;
                        if (upgradeProps.CurrentPgPath == "")
                        {
                            log.Log("Mise à jour automatique impossible il existe plus d'une version de postgres sur la machine");

                            Thread.Sleep(10000);
                            return 0;
                        }

                        // blindage mise à jour Windows 
                        if (upgradeProps.NewVersion.ToString().IndexOf("9.1.") < 0)
                        {
                            log.Log("Mise à jour automatique ne peut mettre à jour que la version 9.1");
                            // Its message reaches the general handler, which waits for a key and
                            // returns 1.
                            throw new Exception("Attente annuler");
                        }

                        if (upgradeArgs.WaitUntil > DateTime.Now)
                        {
                            // les popup windows
                            // empecherait le déroulement de l'opération de mise à jour
                            // ils ne bloqueraient que sur cette installation, la DB serait corrompue
                            ConsoleHelper.HideConsoleWindow();

                            // Each pass checks the cancel flag, then sleeps the lesser of one
                            // second and the time left, clamped at zero. With 2500 ms left it
                            // sleeps 1000, 1000, then 500, and the check below ends the loop.
                            while (true)
                            {
                                byte b = 0;
                                using (var accessor = MemoryMappedFile.CreateViewAccessor())
                                {
                                    accessor.Read(0, out b);
                                }
                                if (b == 1)
                                    return -1;
								//arbitrary frequency waiting loop
								//1 sec ou jusqu'a la date )
								var waitTime = Math.Min(1000, (upgradeArgs.WaitUntil - DateTime.Now).TotalMilliseconds);
								Thread.Sleep((int)Math.Max(0, waitTime));

                                if ((upgradeArgs.WaitUntil - DateTime.Now).TotalMilliseconds<=0)
                                    break;
                            }
                            // Writing 2 to byte 1 claims the upgrade, so instances started later
                            // exit at their first or second check.
                            using (var accessor = MemoryMappedFile.CreateViewAccessor())
                            {
                                byte i = 2;
                                accessor.Write(1, ref i);
                            }
                            // reouvre la fenetre console
                            ConsoleHelper.ShowConsoleWindow();
                        }
                        else
                        {
                            byte b = 0;
                            using (var accessor = MemoryMappedFile.CreateViewAccessor())
                            {
                                accessor.Read(0, out b);
                            }
                            // Without a wait, a raised cancel flag goes through the error handler
                            // instead of a silent exit, so it ends with code 1.
                            if (b == 1)
                                throw new Exception("Attente annuler");
                            using (var accessor = MemoryMappedFile.CreateViewAccessor())
                            {
                                byte i = 2;
                                accessor.Write(1, ref i);

                            }

                        }
                        // Main processing occurs here
                        dbUpgrader.Process(upgradeArgs, upgradeProps);


                        // The 10-second sleep keeps the success message visible before the process
                        // exits.
                        log.Log("La migration du gestionnaire de bases de données a été réalisée avec succès !");
                        Thread.Sleep(10000);
                        return 0;
                    }
                    catch (Exception ex)
                    {

                        // Logged as nothing to do; exits with -1 without waiting for a key.
                        if (ex is ArgumentNullException)
                        {
                            log.Log("Rien à faire");
                            Thread.Sleep(3000);

                            return -1;
                        }

                        log.Log(ex.Message);

                        log.Log("Erreur :" + ex.Message);
                        log.Log(ex.InnerException != null ? ex.InnerException.ToString() : "");
                        log.Log(ex.StackTrace);
                        log.Log("Appuyez sur une touche pour quitter");

                        Console.ReadKey();

                        return 1;
                    }
                }
            }
            finally
            {
                // Runs on every path that entered this try, including the early returns inside it.
                MemoryMappedFile.Dispose();
            }
        }

        /// <summary>
        /// Shows a folder picker on a dedicated STA thread, which Windows Forms dialogs require,
        /// and blocks until the dialog closes. Returns the chosen folder with a trailing separator,
        /// or an empty string if the dialog is cancelled.
        /// </summary>
        private static string _AskForPgDirectory()
        {
            string path = string.Empty;
            var thread = new Thread(() =>
            {
                Form waitForm = new Form();
                // The invisible topmost form acts as owner so the dialog opens above other
                // windows.
                waitForm.TopMost = true;
                waitForm.Visible = false;
                var browser = new FolderBrowserDialog();
                browser.Description = "Selectionnez le repertoire d'installation de la version courante de PostgreSQL.";
                browser.ShowNewFolderButton = false;
                if (browser.ShowDialog(waitForm) == DialogResult.OK)
                {
                    path = browser.SelectedPath;
                    if (!path.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                        path += System.IO.Path.DirectorySeparatorChar;
                }

            });

            // The apartment state must be set before Start, and Join makes the captured path final
            // before it is returned.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            return path;

             
        }

    }





/// <summary>
/// Hides and restores this process's console window through Win32 calls. Main hides it before the
/// wait loop and shows it again afterwards.
/// </summary>
public static class ConsoleHelper
{
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    static extern IntPtr GetConsoleWindow();

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Standard nCmdShow values passed to ShowWindow.
    /// </summary>
    const int SW_HIDE = 0;
    const int SW_SHOW = 5;

    public static void ShowConsoleWindow()
    {
        // Récupère le handle de la fenêtre console, s'il y en a une
        IntPtr handle = GetConsoleWindow();

        // Si aucune console n'est attachée (par exemple lancé en WinEXE)
        if (handle == IntPtr.Zero)
        {
            // Crée une nouvelle console pour ce processus
            AllocConsole();
        }
        else
        {
            // Montre la console existante
            ShowWindow(handle, SW_SHOW);
        }
    }
	/// <summary>
	/// The window stays hidden until ShowConsoleWindow shows it again, or allocates a console when
	/// none is attached.
	/// </summary>
	public static void HideConsoleWindow()
	{
		IntPtr handle = GetConsoleWindow();

		ShowWindow(handle, SW_HIDE);
	}
}
}
