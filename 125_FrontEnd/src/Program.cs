using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Reflection;
using System.Windows.Forms;
using LienSGBDM;
using PlugIns;
using RepClient;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace FrontEnd
{
    /// <summary>
    /// Démarrage du programme : réglages (frontend.exe.config : chaîne de connexion « Magasin » de la base, adresse
    /// et identifiants du service de réplication host, port, user, pass ; les arguments host=… port=… user=… pass=…
    /// les remplacent), connexion à la base et au service, utilisateur et licence de la session, plug-ins, fenêtre
    /// principale.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static int Main(string[] args)
        {
            // Les types nommés par leur assemblage d'origine (« Ventes.StandardVentes,Ventes ») sont dans la bibliothèque.
            Assembly Bibliotheque = typeof(PluginManager).Assembly;
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object Source, ResolveEventArgs e)
            {
                string Nom = new AssemblyName(e.Name).Name;
                return Array.Exists(Bibliotheque.GetTypes(), t => t.Namespace == Nom || (t.Namespace ?? "").StartsWith(Nom + ".")) ? Bibliotheque : null;
            };
            Application.EnableVisualStyles();
            NameValueCollection Reglages = new NameValueCollection(ConfigurationManager.AppSettings);
            foreach (string a in args)
                if (a.IndexOf('=') > 0)
                    Reglages[a.Substring(0, a.IndexOf('='))] = a.Substring(a.IndexOf('=') + 1);
            try
            {
                ProgressTraitment Connexion = new ProgressTraitment(null, "Connexion");
                IDbConnection Base = SGBDM.ListeConnexions.GetConnection(Connexion);
                SGBDM.ListeConnexions.Delock(Base);
                SGBDM.Replicateur.Open(Connexion, Reglages["host"], Reglages["user"] ?? "", Reglages["pass"] ?? "", new OpenConfig(), Convert.ToInt32(Reglages["port"] ?? "0"));

                ParamsValues Utilisateur = new ParamsValues
                {
                    Username = SGBDM.Replicateur.CurrentUser.Login,
                    No_Profil = SGBDM.Replicateur.CurrentUser.No_Profil.ToString(),
                    No_Magasin = SGBDM.Replicateur.CurrentService.NoMagasin,
                    Licence = SGBDM.Replicateur.CurrentLicence
                };
                Parametre.CurrentUser.Connect(Utilisateur);
                PluginManager.CurrentLicence = SGBDM.Replicateur.CurrentLicence;
                PluginManager.CurrentRights = SGBDM.Replicateur.CurrentRights;
                PluginManager.DefaultManager.SetParamsList(ParamsSet.Global);
                // Les réglages du poste déclarés par les plug-ins (ports, TPE...) sont pris des réglages du programme.
                foreach (string Cle in Reglages)
                    if (ParamsSet.Global[Cle] != null && ParamsSet.Global[Cle].Location == ParamLocation.Poste)
                        Utilisateur.SetValue(Cle, Reglages[Cle]);
                PluginManager.DefaultManager.ApplyParams(Utilisateur);
            }
            catch (Exception Except)
            {
                Console.Error.WriteLine(Except);
                MessageBox.Show(Except.Message, "Connexion", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            Application.Run(new FenetrePrincipale());
            ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.Arrete();
            SGBDM.Replicateur.Close();
            return 0;
        }
    }
}
