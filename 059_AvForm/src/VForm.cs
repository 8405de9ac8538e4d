using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using MelnoBex;
using PlugIns;
using PlugIns.Addons;

namespace AvForm
{
    /// <summary>
    /// Fenêtre de base des écrans : ouverture possédée par une autre fenêtre, réactivation du
    /// propriétaire à la fermeture (ApresParentReactive), position mémorisée, bulles d'aide,
    /// extensions de plug-ins.
    /// </summary>
    public class VForm : Form
    {
        protected VTooltip vToolTip;
        private IContainer vFormComponents;
        private object[] _LoadedAddons = new object[0];
        private bool _AddonsConstruits;
        private bool _Kill;

        /// <summary>
        /// Levé après la fermeture, une fois le propriétaire réactivé.
        /// </summary>
        public event EventHandler ApresParentReactive;

        /// <summary>
        /// Levé à la demande de fermeture (pas lors d'un Kill) : e.Cancel l'empêche.
        /// </summary>
        public event FormClosingEventHandler ControlFermeture;

        public VForm()
        {
            vFormComponents = new Container();
            vToolTip = new VTooltip();
            vFormComponents.Add(vToolTip);
            SauvePos = true;
            AutoVisible = true;
            StartPosition = FormStartPosition.CenterParent;
        }

        /// <summary>
        /// Mémorise position et taille de la fenêtre d'une ouverture à l'autre.
        /// </summary>
        [DefaultValue(true)]
        public bool SauvePos { get; set; }

        /// <summary>
        /// Faux : ShowOwned charge la fenêtre sans l'afficher.
        /// </summary>
        [DefaultValue(true)]
        public bool AutoVisible { get; set; }

        /// <summary>
        /// Contrôle qui prend le focus quand la fenêtre est affichée.
        /// </summary>
        [Browsable(false)]
        public Control FocusControl { get; set; }

        /// <summary>
        /// Extensions construites par ConstructPluginsAddons.
        /// </summary>
        [Browsable(false)]
        public object[] LoadedAddons
        {
            get { return _LoadedAddons; }
        }

        /// <summary>
        /// Crée une fois les extensions déclarées par les plug-ins pour ce type de fenêtre.
        /// </summary>
        public void ConstructPluginsAddons()
        {
            if (_AddonsConstruits)
                return;
            _AddonsConstruits = true;
            List<object> res = new List<object>();
            foreach (PluginEntry e in PluginManager.DefaultManager.GetEntriesByType(typeof(PluginFormAddon), PluginManager.CurrentLicence, PluginManager.CurrentRights))
                if (((PluginFormAddon)e).TargetForm.IsInstanceOfType(this))
                    res.Add(e.Launch(this));
            _LoadedAddons = res.ToArray();
        }

        /// <summary>
        /// Passe le focus au contrôle suivant dans l'ordre de tabulation (comme la touche Tab).
        /// </summary>
        public bool ProcessTabKey()
        {
            return ProcessTabKey(true);
        }

        /// <summary>
        /// Affiche la fenêtre pour son propriétaire : fille MDI si le propriétaire est un conteneur MDI.
        /// </summary>
        public void ShowOwned(Form Proprietaire)
        {
            Owner = Proprietaire;
            ShowOwned();
        }

        public void ShowOwned()
        {
            if (Owner != null && Owner.IsMdiContainer)
            {
                Form owner = Owner;
                Owner = null;
                MdiParent = owner;
            }
            if (AutoVisible)
                Show();
            else
            {
                CreateControl();
                OnLoad(EventArgs.Empty);
            }
        }

        /// <summary>
        /// Ferme la fenêtre sans demander (ControlFermeture n'est pas levé) et la libère.
        /// </summary>
        public void Kill()
        {
            _Kill = true;
            Close();
            if (!IsDisposed)
                Dispose();
        }

        private string CleRegistre
        {
            get { return "Software\\ZALVAREN Informatique\\Fenetres\\" + GetType().FullName; }
        }

        protected override void OnLoad(EventArgs e)
        {
            WindowsManager.Manager.Register(this);
            if (SauvePos && !DesignMode)
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CleRegistre))
                {
                    if (k != null)
                    {
                        Rectangle r = new Rectangle((int)k.GetValue("X", Left), (int)k.GetValue("Y", Top),
                            (int)k.GetValue("Width", Width), (int)k.GetValue("Height", Height));
                        // Position gardée seulement si elle reste visible sur un écran.
                        if (Screen.AllScreens.Length > 0 && Array.Exists(Screen.AllScreens, s => s.WorkingArea.IntersectsWith(r)))
                        {
                            StartPosition = FormStartPosition.Manual;
                            Bounds = FormBorderStyle == FormBorderStyle.Sizable || FormBorderStyle == FormBorderStyle.SizableToolWindow
                                ? r : new Rectangle(r.Location, Size);
                        }
                    }
                }
            }
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (FocusControl != null && FocusControl.CanFocus)
                FocusControl.Focus();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!_Kill && ControlFermeture != null)
                ControlFermeture(this, e);
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (SauvePos && !DesignMode && WindowState == FormWindowState.Normal)
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(CleRegistre))
                {
                    k.SetValue("X", Left);
                    k.SetValue("Y", Top);
                    k.SetValue("Width", Width);
                    k.SetValue("Height", Height);
                }
            }
            WindowsManager.Manager.Unregister(this);
            base.OnFormClosed(e);
            Form parent = Owner ?? MdiParent;
            if (parent != null && !parent.IsDisposed)
                parent.Activate();
            if (ApresParentReactive != null)
                ApresParentReactive(this, EventArgs.Empty);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && vFormComponents != null)
            {
                vFormComponents.Dispose();
                vFormComponents = null;
            }
            base.Dispose(disposing);
        }
    }
}
