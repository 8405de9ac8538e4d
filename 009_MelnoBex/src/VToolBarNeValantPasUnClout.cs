using System.Windows.Forms;
using TemplateObjet;
using Parametre;

namespace MelnoBex
{
    /// <summary>
    /// Le wraper du ToolBar qui ne vaut pas un clout
    /// </summary>
    public class VToolBarNeValantPasUnClout : ToolBar, IUpdateIU
    {
        /// <summary>
        /// The drop-down button width is kept as a sum of two parts, 10 + 2 = 12 pixels.
        /// </summary>
        internal const int __TailleDropDownButton = 10 + 2;

        /// <summary>
        /// Constructeur
        /// </summary>
        public VToolBarNeValantPasUnClout()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialisation des composants (cree par le designer)
        /// </summary>
        private void InitializeComponent()
        {}

        #region Fonctions de gestion d'IU
        public virtual void UpdateIU(TemplateObjet.UserConfort UserConfort)
        {
            if (Params.DesignMode)
                return;
            // Parent is read without a null check, so this must only be called once the toolbar is
            // in a container.
            BackColor = Parent.BackColor;
            ForeColor = Parametre.CurrentUser.Params.Theme.ParamsCouleurText;
            // Children are updated after this control's own colours are set.
            VUserControl.IUpDateIUControl(this, UserConfort);
        }
        #endregion
    }
}
