/*
 * Registers the Velvovel settings and its menu and scheduled-task entries, and refreshes the
 * toolbar badge on a timer. SetParamsList starts a timer that runs Calcul on the main window's
 * thread. Calcul builds credentials from the current user's parameters, asks the marketplace for
 * the number of orders in progress, and posts that number through IVelvovelPlugin.VelvovelEntry.
 * Toolbar buttons added by IVelvovelPlugin show it as badge text.
 */
using System.Text;
using TemplateObjet;
using LoadResources;
using AvForm;
using TemplateObjet.ParamsControl;
using Parametre;
using PlugIns;
using IOLicence;


namespace Velvovel
{
    public class PluginParametrage : PlugIns.Plugin
    {

        public override void SetParamsList(ParamsSet Params)
        {
            Params.AddCategory(new ParamCategory("Magasins", "MarketPlaceVelvovel", 0, LoadPack.Translate("MarketPlace Velvovel")));

            string VelvovelLocation = "https://marketplace-tests.example:8443";
            // These parameter keys are the strings that Calcul and WebVelvovel_Load read back.
            // Each parameter is stored at a different ParamLocation: the server address in the
            // user base, the store key in the file base, and the login and password at the default
            // location.
            Params.AddParam(new Param("MarketPlaceVelvovel", "ParamsAdresseServeur", LoadPack.Translate("Adresse Serveur"), ParamType.CString, VelvovelLocation, ParamLocation.Userbase, LoadPack.Translate("Adresse Serveur")));
            Params.AddParam(new Param("MarketPlaceVelvovel", "ParamsKeyMagasin", LoadPack.Translate("Clé Magasin"), ParamType.CString, "", ParamLocation.Filebase, LoadPack.Translate("Clé Magasin")));
            Params.AddParam(new Param("MarketPlaceVelvovel", "ParamsLogin", LoadPack.Translate("Login admin"), ParamType.CString, "", ParamLocation.Default, LoadPack.Translate("Login admin")));
            Params.AddParam(new Param("MarketPlaceVelvovel", "ParamsPW", LoadPack.Translate("Mot de passe admin"), ParamType.CString, "", ParamLocation.Default, LoadPack.Translate("Mot de passe admin")));

            base.SetParamsList(Params);

            // Calcul
            timer = new System.Threading.Timer((s) =>
            {
                // The timer callback runs on a thread-pool thread. The first tick comes after 4000
                // ms and the rest every 180000 ms (1000*60*3). A tick that finds no main window
                // yet is skipped.
                var MainWindow = AvForm.WindowsManager.Manager.MainWindow;
                if (MainWindow == null)
                    return;

                // BeginInvoke queues Calcul on the UI thread without blocking the timer, so the
                // badge update and the button invalidation happen on the thread that owns the
                // controls.
                MainWindow.BeginInvoke(new System.Threading.ThreadStart(Calcul));
            },
                   null, 4000, 1000 * 60 * 3);
        }

        // Calcul monitoring
        static System.Threading.Timer timer;

        public override void ApplyParams(IParamsValues Options)
        {
            base.ApplyParams(Options);
        }


        protected override string GetSpecificsNeed()
        {
            return "Velvovel";
        }


        protected override int GetPriority()
        {
            return 10000;
        }

        protected override string GetName()
        {
            return "Velvovel";
        }

        protected override PlugIns.PluginEntry[] GetEntries()
        {
            string category = LoadPack.Translate("&Ventes") + "|";
            // IVelvovelPlugin.VelvovelEntry searches for an entry tied to WebVelvovel, and this
            // first entry is built with typeof(WebVelvovel).
            PlugIns.PluginEntry[] entries = new PlugIns.PluginEntry[]
		        {
				    new VFormPluginEntry("", category + LoadPack.Translate("&MarketPlace Velvovel"), "rss32", typeof(WebVelvovel), CSTRights.Plugin.Menu,CSTRights.Menu.OpenShortcut),
				    new PlugIns.PluginCronTache(LoadPack.Translate("Synchronisation MarketPlace Velvovel"), typeof(galreTo.TacheGarant), "Velvovel.ArgsGarant, Velvovel", LoadPack.Translate("Import - Export"), CSTRights.Traitement)
                }; 

            return entries;
        }

        static void Calcul()
        {
            galreTo.AdherentSync adherent = new galreTo.AdherentSync();
            adherent.URL = CurrentUser.Params.GetString("ParamsAdresseServeur");
            adherent.UserName = CurrentUser.Params.GetString("ParamsLogin");
            adherent.Password = CurrentUser.Params.GetString("ParamsPW");
            // A blank login falls back to the store key as the user name with an empty password.
            // For example, with login "" and key "K1", Calcul uses UserName "K1" and Password "".
            if (adherent.UserName == "")
            {
                adherent.UserName = CurrentUser.Params.GetString("ParamsKeyMagasin");
                adherent.Password = "";
            }


            // When neither a login nor a store key is set, nothing is posted and the badge keeps
            // its previous text.
            if (adherent.UserName != "")
            {
                try
                {
                    // If no entry opens WebVelvovel, the marketplace is not contacted at all.
                    var plugin = IVelvovelPlugin.VelvovelEntry;
                    if (plugin != null)
                    {

                        galreTo.MarketPlace interfaceVelvovel = new galreTo.MarketPlace(logger.ULog.AppLog, adherent);

                        var ci = new PlugIns.PluginEntry.CustomInfosEventArgs();
                        ci.TextInfos = "" + interfaceVelvovel.CountCommandesEnCours();
                        // A count of 0 becomes an empty badge, while a count of 5 shows "5".
                        if (ci.TextInfos == "0")
                            ci.TextInfos = "";

                        plugin.PostCustomInfos(ci);
                    }
                }
                catch
                {
                    // Any exception thrown while building the marketplace object or counting
                    // orders posts the fixed text "NC" in place of a count.
                    var plugin = IVelvovelPlugin.VelvovelEntry;
                    if (plugin != null)
                    {
                        var ci = new PlugIns.PluginEntry.CustomInfosEventArgs();
                        ci.TextInfos = "NC";
                        plugin.PostCustomInfos(ci);
                    }
                }
            }

        }
    }
}
