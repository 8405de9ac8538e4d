using System;
using System.Windows.Forms;
using System.Drawing;
using TemplateObjet;

namespace MelnoBex
{
    /// <summary>
    /// Wraper du userControl
    /// </summary>
    public class VUserControl : UserControl, IUpdateIU
    {
        protected UserConfort UserConfort = null;

        /// <summary>
        /// Construceur
        /// </summary>
        public VUserControl()
        {
            SetStyle(ControlStyles.ContainerControl | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, false);
            InitializeComponent();
        }

        /// <summary>
        /// Initialisation des composants (cree par le designer)
        /// </summary>
        private void InitializeComponent()
        {
            this.BackColor = SystemColors.Control;
            this.DoubleBuffered = true;
            ParentChanged += new EventHandler(VUserControl_ParentChanged);
        }

        /// <summary>
        /// Mise à jour de l'IU <--> couplet IUpdateIU --->signature doit correspondre <--
        /// </summary>
        /// <param name="UserConfort"></param>
        public virtual void UpdateIU(UserConfort UserConfort)
        {
            // A null preference set leaves the control unchanged, and the stored UserConfort keeps
            // its previous value.
            if (Parametre.Params.DesignMode || UserConfort == null)
                return;
            this.UserConfort = UserConfort;
            // The control takes its parent's background so it blends in with any container.
            if (Parent != null)
                base.BackColor = Parent.BackColor;
            IUpDateIUControl(this, UserConfort);
        }

        /// <summary>
        /// Evenement lance lorsque le parent change
        /// </summary>
        /// <param name="sender">Objet generant l'evenement</param>
        /// <param name="e">donnnées relatives a l'evenement</param>
        private void VUserControl_ParentChanged(object sender, EventArgs e)
        {
            // A transparent control is not re-themed on reparenting, because UpdateIU would
            // replace its transparent background with the parent's colour.
            if (this.BackColor != Color.Transparent
                && Parent != null)
            {
                IUserConfort it = FindForm() as IUserConfort;
                if (it != null && it.UserConfort != null)
                    UpdateIU(it.UserConfort);
            }
        }

        #region Static Fonction ( inutile mais temporise)
        /// <summary>
        /// Static fonction so as to be able to update the IUI in all controls 
        /// </summary>
        /// <param name="Control">The control whihc will be reupdated</param>
        public static void IUpDateIUControl(Control Control, UserConfort UserConfort)
        {
            // Only direct children are visited; deeper levels are reached only when a child's own
            // UpdateIU recurses.
            foreach (Control c in Control.Controls)
            {
                IUpdateIU it = c as IUpdateIU;
                if (it != null)
                    it.UpdateIU(UserConfort);
            }
        }

        /// <summary>
        /// Close the parrent toolbox if it exist
        /// </summary>
        public void CloseToolbox()
        {
            // The search stops at the first form, so a toolbox outside the containing form is
            // never hidden; it is hidden, not closed.
            for (Control parent = Parent; parent != null && !(parent is Form); parent = parent.Parent)
                if (parent.Name.StartsWith("ITOOLBOX_"))
                {
                    parent.Visible = false;
                    return;
                }
        }
        #endregion
    }
}
