using System;
using System.Windows.Forms;

namespace LienSGBDM
{
    /// <summary>
    /// Fenêtre affichant une page de l'interface web du service de réplication (session de l'utilisateur connecté).
    /// ShowOwned l'ouvre sur une fenêtre qu'elle bloque jusqu'à sa fermeture ; ApresParentReactive est levé quand
    /// cette fenêtre est rendue à l'utilisateur.
    /// </summary>
    public class WebViewer : Form
    {
        public readonly ParamWebIU Param;
        private readonly WebBrowser _Navigateur = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };

        public event EventHandler ApresParentReactive;

        public WebViewer(ParamWebIU Param)
        {
            this.Param = Param;
            Text = LoadResources.LoadPack.Translate(Param.Titre);
            Width = 900;
            Height = 600;
            Controls.Add(_Navigateur);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _Navigateur.Navigate(SGBDM.Replicateur.CreateURI(Param.CheminEtRequete));
        }

        public void ShowOwned(Form Parent)
        {
            Owner = Parent;
            Parent.Enabled = false;
            FormClosed += (s, e) =>
            {
                Parent.Enabled = true;
                Parent.Activate();
                if (ApresParentReactive != null) ApresParentReactive(this, EventArgs.Empty);
            };
            Show(Parent);
        }
    }
}
