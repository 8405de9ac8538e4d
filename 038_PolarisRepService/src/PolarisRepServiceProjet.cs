/*
 * Installs and runs a service that starts one replication daemon. The installer registers it under
 * the LocalSystem account with automatic start and an event log named after the product. At run
 * time, Main reads an optional conf= argument. OnStart loads the XML configuration, picks the
 * first active service entry and starts the daemon on its own thread. OnStop asks that daemon to
 * close and keeps extending the stop timeout until it has finished, so the daemon field is the
 * state the two share.
 */
#region Using Directives

using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;

using NetworkLayer.Comm;
using RepClient;
using RepDaemon;
using System.IO;
using TemplateObjet;
using logger;

#endregion

namespace PolarisRepService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// The log name is built from the product name; for example, a product named X gives "X
        /// (Réplication)".
        /// </summary>
        public static string LogName = LoadResources.LoadPack.StringFormat("{0} (Réplication)", LoadResources.LoadPack.ProductName);

        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller serviceInstaller;
        #region Constructeur et destructeur

        public ProjectInstaller()
        {
            // InitializeComponent must run first: it creates the installers and sets fixed
            // defaults, which the lines below overwrite with product-specific text.
            this.InitializeComponent();

            this.eventLogInstaller.Log = LogName;

            this.serviceInstaller.Description = LoadResources.LoadPack.StringFormat(
                "Ce service assure la transmission des données de l'application {0} " +
                "à travers le réseau et assure ainsi la distribution des informations en temps données à chaud.",
                LoadResources.LoadPack.ProductName);
            this.serviceInstaller.DisplayName = LoadResources.LoadPack.StringFormat("Service de réplication {0}", LoadResources.LoadPack.ProductName);
            // DisplayName and ServiceName receive the same string, so the installed service is
            // identified by this product-specific name.
            this.serviceInstaller.ServiceName = LoadResources.LoadPack.StringFormat("Service de réplication {0}", LoadResources.LoadPack.ProductName);
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #endregion

        #region Code généré par le Concepteur de composants

        private System.Diagnostics.EventLogInstaller eventLogInstaller;
        /// <summary>
        /// Variable nécessaire au Concepteur.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// The installers are added in this order, and the Installers collection runs them in that
        /// order.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            this.eventLogInstaller = new System.Diagnostics.EventLogInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.Description = "Ce service assure la transmission des données de l\'application à travers le résea" +
                "u et assure ainsi la distribution des informations en temps données à chaud.";
            this.serviceInstaller.DisplayName = "Service de réplication";
            this.serviceInstaller.ServiceName = "Service de réplication";
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // eventLogInstaller
            // 
            this.eventLogInstaller.CategoryCount = 0;
            this.eventLogInstaller.CategoryResourceFile = null;
            this.eventLogInstaller.Log = "Polaris";
            this.eventLogInstaller.MessageResourceFile = null;
            this.eventLogInstaller.ParameterResourceFile = null;
            this.eventLogInstaller.Source = "Service";
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller,
            this.eventLogInstaller});
        }

        #endregion

    }


    public class MyService : System.ServiceProcess.ServiceBase
    {
        public System.ServiceProcess.ServiceController serviceController;
        /// <summary>
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.Container components = null;
        static void Main(string[] args)
        {
            if (args != null)
            {
                foreach (string arg in args)
                {
                    // The prefix is matched case-insensitively, but the value keeps its case; if
                    // several conf= arguments are given, the last one wins. For example,
                    // "CONF=C:\r.xml" sets the file to "C:\r.xml".
                    if (arg.ToLower().StartsWith("conf="))
                        _ConfigurationFile = arg.Substring("conf=".Length);
                }
            }
            // The Ctrl+C handler calls OnStop, so the daemon still gets an orderly close when
            // running on the console.
            if (Type.GetType("Mono.Runtime") != null && !Environment.GetCommandLineArgs()[0].EndsWith("mono-service.exe"))
            { // Sous mono sans mono-service : au premier plan, jusqu'à Ctrl+C
                MyService Foreground = new MyService();
                Foreground.OnStart(args);
                Console.CancelKeyPress += delegate { Foreground.OnStop(); };
                Thread.Sleep(Timeout.Infinite);
            }
            ServiceBase.Run(new MyService());
        }

        RepDaemon.RepDaemon _Service;

        public MyService()
        {
            InitializeComponent();
        }

        ~MyService()
        {
        }

        #region Code généré par le Concepteur de composants
        /// <summary>
        /// The service controller is created only outside Mono; under Mono the field stays null.
        /// </summary>
        private void InitializeComponent()
        {
            if (Type.GetType("Mono.Runtime") == null) // Mono n'a pas de contrôleur de services
            {
                this.serviceController = new System.ServiceProcess.ServiceController();
                this.serviceController.ServiceName = "PolaREP";
            }

            this.CanShutdown = true;
            this.ServiceName = "Service de réplication Polaris";

        }

        /// <summary>
        /// This is the default configuration path, used when no conf= argument overrides it in
        /// Main.
        /// </summary>
        static string _ConfigurationFile = RepDaemon.RepDaemon._ConfPath + "repdconf.xml";

        /// <summary>
        /// Nettoyage des ressources utilisées.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        protected override void OnStart(string[] args)
        {
            // This asks the service manager for up to 300000 ms, which is five minutes, of
            // start-up time.
            try { RequestAdditionalTime(300000); } catch (NotImplementedException) { } // Mono n'a pas de gestionnaire de services à prévenir

            RepDaemon.RepDaemon._ExecutingMethod = RepClient.Utilitaires.UpdateParams.ExecutingMethod.Service;

            string configFileName = _ConfigurationFile;
            try
            {

                // An empty path or a missing file throws; the outer catch only logs it, so OnStart
                // returns with no daemon and the service keeps running idle.
                if (configFileName == "" || !File.Exists(configFileName))
                {
                    throw new Exception("Configuration introuvable");
                }
                RepConfigsCollection configs = SerializableXml<RepConfigsCollection>.LoadFromXmlFileWithError(configFileName);


                RepConfig[] serviceConfigs = configs.RepServices;

                RepConfig serviceConfigToStart = null;
                // Only the first entry with Active set is used; any later active entries are
                // ignored.
                foreach (RepConfig serviceConfig in serviceConfigs)
                {
                    if (serviceConfig.Active)
                    {
                        serviceConfigToStart = serviceConfig;
                        break;
                    }
                }


                if (serviceConfigToStart == null)
                {
                    throw new Exception("Aucun service de réplication n'a été paramétré");
                }


                // The daemon is built and started on a separate thread so OnStart returns
                // promptly; if Start returns false or throws, the service stops itself.
                new Thread((ThreadStart)delegate
                {
                    try
                    {
                        _Service = new RepDaemon.RepDaemon(configFileName, serviceConfigToStart);

                        if (!((VNWDaemon)_Service).Start())
                            this.Stop();
                    }
                    catch (Exception ex)
                    {
                        logger.ULog.AppLog.Error(ex);
                        this.Stop();
                    }
                }).Start();
            }
            catch (Exception ex)
            {
                logger.ULog.AppLog.Error(ex);
            }
        }

        /// <summary>
        /// Demande d'arrêt
        /// </summary>
        protected override void OnStop()
        {
            // If no daemon was created, there is nothing to wait for and the stop completes at
            // once.
            if (_Service != null)
            {
                int additionalTime = 60000;// 60 secs
                try
                {
                    RequestAdditionalTime(additionalTime);
                }
                catch
                {
                }

                // This schedules the daemon's close with a progress object that has no logger and
                // no text.
                _Service.PlanifyClose(new ProgressTraitment((logger.ULog)null, (string)null), 1);

                // The loop polls once a second. On each miss the requested extra time grows by
                // 1000 ms; for example, after three misses it asks for 63000 ms.
                while (!_Service.WaitForStop(1000))
                {
                    additionalTime += 1000;
                    try
                    {
                        RequestAdditionalTime(additionalTime);

                    }
                    catch
                    {
                    }
                }

                // Clearing the field makes a repeated OnStop call do nothing.
                _Service = null;

            }
        }
        #endregion
    }
}
