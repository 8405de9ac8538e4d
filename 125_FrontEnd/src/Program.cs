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
    /// Démarrage du programme : réglages (frontend.exe.config : chaîne de connexion « Magasin » de la base, réglages
    /// du poste sous le nom de leur paramètre, dont le service de réplication et la connexion automatique ; host,
    /// port, user, pass et les arguments nom=valeur les remplacent), connexion à la base et au service (ConnexionPoste),
    /// utilisateur et licence de la session, plug-ins, fenêtre principale, surveillance du lien.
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
            ConnexionPoste Lien;
            try
            {
                ProgressTraitment Connexion = new ProgressTraitment(null, "Connexion");
                IDbConnection Base = SGBDM.ListeConnexions.GetConnection(Connexion);
                SGBDM.ListeConnexions.Delock(Base);
                PluginManager.DefaultManager.SetParamsList(ParamsSet.Global);
                Lien = new ConnexionPoste(Reglages);
                Lien.Ouvrir(Connexion);

                ParamsValues Utilisateur = Lien.Poste;
                Utilisateur.Username = SGBDM.Replicateur.CurrentUser.Login;
                Utilisateur.No_Profil = SGBDM.Replicateur.CurrentUser.No_Profil.ToString();
                Utilisateur.No_Magasin = SGBDM.Replicateur.CurrentService.NoMagasin;
                Utilisateur.Licence = SGBDM.Replicateur.CurrentLicence;
                Parametre.CurrentUser.Connect(Utilisateur);
                PluginManager.CurrentLicence = SGBDM.Replicateur.CurrentLicence;
                PluginManager.CurrentRights = SGBDM.Replicateur.CurrentRights;
                PluginManager.DefaultManager.ApplyParams(Utilisateur);
            }
            catch (Exception Except)
            {
                Console.Error.WriteLine(Except);
                MessageBox.Show(Except.Message, "Connexion", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            FenetrePrincipale Fenetre = new FenetrePrincipale();
            Lien.Surveiller();
            Application.Run(Fenetre);
            ImpressionDirect.Afficheur.GestionAfficheur.AfficheurEnCours.Arrete();
            SGBDM.Replicateur.Close();
            return 0;
        }
    }
}
