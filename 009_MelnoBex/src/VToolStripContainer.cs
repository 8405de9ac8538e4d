/*
 * Sets up the five tool strip panels with their designer layout at construction. Each later
 * UpdateIU call gives the container and every panel the theme background, then passes the user
 * preferences on to the controls inside each panel. In design mode the call changes nothing.
 */
using System.Windows.Forms;
using System.Drawing;
using TemplateObjet;
using Parametre;

namespace MelnoBex
{
    /// <summary>
    /// Wraper du toolstripContainer
    /// </summary>
    public class VToolStripContainer : ToolStripContainer, IUpdateIU
    {
        /// <summary>
        /// Constructeur
        /// </summary>
        public VToolStripContainer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initialisation des composants (cree par le designer).
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // BottomToolStripPanel
            // 
            this.BottomToolStripPanel.BackColor = System.Drawing.SystemColors.Control;
            this.BottomToolStripPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.BottomToolStripPanel.Location = new System.Drawing.Point(0, 175);
            this.BottomToolStripPanel.Name = "_BottomToolStripPanel";
            this.BottomToolStripPanel.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.BottomToolStripPanel.RowMargin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.BottomToolStripPanel.Size = new System.Drawing.Size(150, 0);
            // 
            // ContentPanel
            // 
            this.ContentPanel.BackColor = System.Drawing.SystemColors.Control;
            this.ContentPanel.Size = new System.Drawing.Size(150, 175);
            // 
            // LeftToolStripPanel
            // 
            this.LeftToolStripPanel.BackColor = System.Drawing.SystemColors.Control;
            this.LeftToolStripPanel.Dock = System.Windows.Forms.DockStyle.Left;
            this.LeftToolStripPanel.Location = new System.Drawing.Point(0, 0);
            this.LeftToolStripPanel.Name = "_LeftToolStripPanel";
            this.LeftToolStripPanel.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.LeftToolStripPanel.RowMargin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.LeftToolStripPanel.Size = new System.Drawing.Size(0, 175);
            // 
            // RightToolStripPanel
            // 
            this.RightToolStripPanel.BackColor = System.Drawing.SystemColors.Control;
            this.RightToolStripPanel.Dock = System.Windows.Forms.DockStyle.Right;
            this.RightToolStripPanel.Location = new System.Drawing.Point(150, 0);
            this.RightToolStripPanel.Name = "_RightToolStripPanel";
            this.RightToolStripPanel.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.RightToolStripPanel.RowMargin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.RightToolStripPanel.Size = new System.Drawing.Size(0, 175);
            // 
            // TopToolStripPanel
            // 
            this.TopToolStripPanel.BackColor = System.Drawing.SystemColors.Control;
            this.TopToolStripPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.TopToolStripPanel.Location = new System.Drawing.Point(0, 0);
            this.TopToolStripPanel.Name = "_TopToolStripPanel";
            this.TopToolStripPanel.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.TopToolStripPanel.RowMargin = new System.Windows.Forms.Padding(3, 0, 0, 0);
            this.TopToolStripPanel.Size = new System.Drawing.Size(150, 0);
        }

        /// <summary>
        /// Mise à jour de l'IU <--> couplet IUpdateIU --->signature doit correspondre <--
        /// </summary>
        /// <param name="UserConfort"></param>
        public virtual void UpdateIU(TemplateObjet.UserConfort UserConfort)
        {
            // Leaves the designer colours untouched while designing.
            if (Params.DesignMode)
                return;
            BackColor = Parametre.CurrentUser.Params.Theme.ParamsCouleurfond1;
            // Each panel is coloured separately because InitializeComponent gives every panel its
            // own explicit BackColor, which setting the container alone would not replace.
            BottomToolStripPanel.BackColor = Parametre.CurrentUser.Params.Theme.ParamsCouleurfond1;
            TopToolStripPanel.BackColor = Parametre.CurrentUser.Params.Theme.ParamsCouleurfond1;
            LeftToolStripPanel.BackColor = Parametre.CurrentUser.Params.Theme.ParamsCouleurfond1;
            RightToolStripPanel.BackColor = Parametre.CurrentUser.Params.Theme.ParamsCouleurfond1;
            ContentPanel.BackColor = Parametre.CurrentUser.Params.Theme.ParamsCouleurfond1;

            // IUpDateIUControl only reaches direct children of each panel that implement
            // IUpdateIU, so the tool strips inside the panels get updated, not the panels
            // themselves.
            VUserControl.IUpDateIUControl(this.BottomToolStripPanel, UserConfort);
            VUserControl.IUpDateIUControl(this.LeftToolStripPanel, UserConfort);
            VUserControl.IUpDateIUControl(this.TopToolStripPanel, UserConfort);
            VUserControl.IUpDateIUControl(this.RightToolStripPanel, UserConfort);
            VUserControl.IUpDateIUControl(this.ContentPanel, UserConfort);

        }
    }
}
