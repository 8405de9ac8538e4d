using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using AvForm;
using DesignProgress;
using GraphStat;
using LienSGBDM;
using LoadResources;
using MelnoBex;
using PlugIns;
using RepGestionBase;
using RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;

namespace FrontEnd
{
    /// <summary>
    /// Fenêtre principale du programme : son menu offre les points d'entrée des plug-ins que la licence et les
    /// droits de la session permettent (chemin « Niveau1|Niveau2|Libellé », catégorie « A/B » des tâches
    /// planifiées), et les écrans connus par leur classe de base (graphiques FilteredStatistique, éditions
    /// VReport) sous le chemin de leur espace de noms.
    /// </summary>
    public class FenetrePrincipale : VForm
    {
        public readonly VMainMenu MenuPrincipal = new VMainMenu();
        private readonly StatusBar _Etat = new StatusBar();
        /// <summary>Barre d'outils des plug-ins : le bouton MarketPlace et sa pastille (Velvovel.IVelvovelPlugin)</summary>
        public readonly VToolStrip BarreOutils = new VToolStrip { Dock = DockStyle.Top };

        public FenetrePrincipale()
            : this(PluginManager.DefaultManager.GetEntriesByType(typeof(PluginEntry), PluginManager.CurrentLicence, PluginManager.CurrentRights))
        {
        }

        public FenetrePrincipale(PluginEntry[] Entrees)
        {
            Text = LoadPack.ProductName;
            Size = new Size(1024, 700);
            StartPosition = FormStartPosition.CenterScreen;
            SauvePos = false;
            Menu = MenuPrincipal;
            foreach (PluginEntry Entree in Entrees)
            {
                PluginEntry E = Entree;
                PluginCronTache Tache = E as PluginCronTache;
                if (Tache != null)
                    Ajouter((Tache.Category == "" ? "" : Tache.Category.Replace('/', PluginEntry.Separateur) + PluginEntry.Separateur) + Tache.Title, delegate { Lancer(E); });
                else if (E is PluginMenuEntry || E is VFormPluginEntry)
                    Ajouter(E.Title, delegate { Lancer(E); });
            }
            foreach (Type Ecran in EcransParClasseDeBase())
            {
                Type T = Ecran;
                Ajouter(T.Namespace.Replace('.', PluginEntry.Separateur) + PluginEntry.Separateur + T.Name, delegate { Ouvrir(T); });
            }
            _Etat.Text = PluginManager.CurrentLicence == null || PluginManager.CurrentLicence.IsExpired
                ? LoadPack.Translate("Aucune licence valide : les modules sous licence ne sont pas proposés.")
                : LoadPack.Translate("Licence valide");
            Controls.Add(_Etat);
            // Entrée MarketPlace permise : son bouton, avec la pastille des commandes en attente, sur la barre d'outils
            Controls.Add(BarreOutils);
            BarreOutils.Visible = Array.IndexOf(Entrees, Velvovel.IVelvovelPlugin.VelvovelEntry) >= 0 && Velvovel.IVelvovelPlugin.InsertMessageBubble(this);
            WindowsManager.Manager.MainWindow = this;
        }

        /// <summary>
        /// Ajoute l'élément du chemin (niveaux séparés par « | ») : les niveaux déjà présents sont repris.
        /// </summary>
        private void Ajouter(string Chemin, EventHandler Clic)
        {
            Menu Conteneur = MenuPrincipal;
            VMenuItem Item = null;
            foreach (string Niveau in Chemin.Split(PluginEntry.Separateur))
            {
                Item = null;
                foreach (MenuItem m in Conteneur.MenuItems)
                    if (m.Text == Niveau && m is VMenuItem) Item = (VMenuItem)m;
                if (Item == null)
                {
                    Item = new VMenuItem(Niveau);
                    if (Conteneur is VMainMenu) ((VMainMenu)Conteneur).MenuItems.Add(Item);
                    else ((VMenuItem)Conteneur).MenuItems.Add(Item);
                }
                Conteneur = Item;
            }
            Item.Click += Clic;
        }

        /// <summary>
        /// Lance le point d'entrée selon son genre : la tâche planifiée s'ouvre dans sa fenêtre de réglage,
        /// les autres (VForm, IPluggable) se lancent avec cette fenêtre pour propriétaire.
        /// </summary>
        public void Lancer(PluginEntry Entree)
        {
            try
            {
                if (Entree is PluginCronTache)
                    new FenetreTache((PluginCronTache)Entree) { Owner = this }.ShowOwned();
                else
                    Entree.Launch(this);
            }
            catch (Exception Except)
            {
                MessageBox.Show(this, Except.Message, Entree.Title, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Les écrans du programme connus par leur seule classe de base : graphiques et éditions.
        /// </summary>
        public static Type[] EcransParClasseDeBase()
        {
            Type[] Types;
            try { Types = typeof(FenetrePrincipale).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException Except) { Types = Except.Types; }
            return Array.FindAll(Types, t => t != null && t.IsPublic && !t.IsAbstract && t.Namespace != null
                && (t.IsSubclassOf(typeof(FilteredStatistique)) || t.IsSubclassOf(typeof(VReport.VReport))));
        }

        /// <summary>
        /// Ouvre un graphique dans une fenêtre, ou construit une édition et ouvre son aperçu.
        /// </summary>
        private void Ouvrir(Type Ecran)
        {
            try
            {
                object Objet = Creer(Ecran);
                VReport.VReport Edition = Objet as VReport.VReport;
                if (Edition == null)
                {
                    VForm Fenetre = new VForm { Text = Ecran.Name, Owner = this, Size = new Size(900, 600) };
                    ((Control)Objet).Dock = DockStyle.Fill;
                    Fenetre.Controls.Add((Control)Objet);
                    Fenetre.ShowOwned();
                    return;
                }
                Traitment Construction = new Traitment(Edition.GetName(LoadPack.CurrentCulture));
                Edition.OnCreateTraitment(Construction);
                Construction.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
                {
                    Source.ContextReturnData = Edition.Build(SGBDM.ListeConnexions, Source, LoadPack.CurrentCulture);
                };
                Construction.TraitmentComplete += delegate(Traitment Source, Exception Error, ref bool ExceptionHandled)
                {
                    if (Error == null) VReport.VPreviewWindow.CreatePreviewBox(Source.ContextReturnData as VReport.Formaters.IPrintableFormater);
                };
                Construction.BeginExecute(this);
            }
            catch (Exception Except)
            {
                MessageBox.Show(this, Except.Message, Ecran.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Crée l'écran par son premier constructeur public : paramètres de l'utilisateur, connexions à la base,
        /// contexte du programme, les autres arguments à leur valeur par défaut.
        /// </summary>
        private static object Creer(Type Ecran)
        {
            ConstructorInfo Constructeur = Ecran.GetConstructors()[0];
            return Constructeur.Invoke(Array.ConvertAll(Constructeur.GetParameters(), p =>
                p.ParameterType == typeof(IParamsValues) ? Parametre.CurrentUser.Params
                : p.ParameterType.IsAssignableFrom(typeof(SqlConnectionsPool)) ? SGBDM.ListeConnexions
                : p.ParameterType.IsAssignableFrom(typeof(ContexteFrontEnd)) ? new ContexteFrontEnd(new ProgressTraitment(null, Ecran.Name))
                : Activator.CreateInstance(p.ParameterType)));
        }
    }
}
