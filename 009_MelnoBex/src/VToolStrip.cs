using System;
using System.Windows.Forms;
using TemplateObjet;
using Parametre;

namespace MelnoBex
{
    /// <summary>
    /// Wraper du ToolStrip
    /// </summary>
    public class VToolStrip : ToolStrip, IUpdateIU
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public VToolStrip()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Mise à jour des couleurs de l'IU
        /// </summary>
        /// <param name="UserConfort">Preferences utilisateur</param>
        public virtual void UpdateIU(TemplateObjet.UserConfort UserConfort)
        {
            if (Params.DesignMode)
                return;
            BackColor = CurrentUser.Params.Theme.ParamsCouleurfond1;
            ForeColor = CurrentUser.Params.Theme.ParamsCouleurText;
            VUserControl.IUpDateIUControl(this, UserConfort);
        }

        /// <summary>
        /// Initialisation des composants (cree par le designer)
        /// </summary>
        private void InitializeComponent()
        {
            this.ParentChanged += new EventHandler(VToolStrip_ParentChanged);
        }

        /// <summary>
        /// Evenement lance lorsque le parent du controle change
        /// </summary>
        /// <param name="sender">Objet generant l'evenement</param>
        /// <param name="e">donnnées relatives a l'evenement</param>
        private void VToolStrip_ParentChanged(object sender, EventArgs e)
        {
            // The theme is applied as soon as the strip is placed in a form that supplies user
            // preferences; when it has no such form nothing changes until UpdateIU is called
            // explicitly.
            IUserConfort it = FindForm() as IUserConfort;
            if (it != null)
            {
                UpdateIU(it.UserConfort);
            }
        }
    }
}
