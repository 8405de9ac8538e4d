namespace Mailing
{
    partial class BlockMailing
    {
        /// <summary> 
        /// Variable nécessaire au concepteur.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private MelnoBex.VTabControl vTabControlMethods;
        private MelnoBex.VTabPage vTabPageSMS;
        private MelnoBex.VTabPage vTabPageExport;
        private SaisieSMS saisieSMS1;
        private SaisieExport saisieExport1;
        private BrowseStat browseStat1;
        private MelnoBex.VTabPage vTabPagemobile;
        private SaisieMessageMobile saisieMessageMobile1;

        /// <summary> 
        /// Nettoyage des ressources utilisées.
        /// </summary>
        /// <param name="disposing">true si les ressources managées doivent être supprimées ; sinon, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur de composants

        /// <summary> 
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas 
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            this.vTabControlMethods = new MelnoBex.VTabControl();
            this.vTabPageSMS = new MelnoBex.VTabPage();
            this.vTabPageExport = new MelnoBex.VTabPage();
            this.saisieSMS1 = new SaisieSMS();
            this.saisieExport1 = new SaisieExport();
            this.browseStat1 = new BrowseStat();
            this.vTabPagemobile = new MelnoBex.VTabPage();
            this.saisieMessageMobile1 = new SaisieMessageMobile();
            this.vTabControlMethods.SuspendLayout();
            this.vTabPageSMS.SuspendLayout();
            this.vTabPageExport.SuspendLayout();
            this.vTabPagemobile.SuspendLayout();
            this.SuspendLayout();
            // 
            // vTabControlMethods
            // 
            this.vTabControlMethods.Controls.Add(this.vTabPageSMS);
            this.vTabControlMethods.Controls.Add(this.vTabPageExport);
            this.vTabControlMethods.Controls.Add(this.vTabPagemobile);
            this.vTabControlMethods.Dock = System.Windows.Forms.DockStyle.Fill;
            this.vTabControlMethods.Location = new System.Drawing.Point(305, 0);
            this.vTabControlMethods.Name = "vTabControlMethods";
            this.vTabControlMethods.SelectedIndex = 0;
            this.vTabControlMethods.Size = new System.Drawing.Size(494, 511);
            this.vTabControlMethods.TabIndex = 1;
            // 
            // vTabPageSMS
            // 
            this.vTabPageSMS.Controls.Add(this.saisieSMS1);
            this.vTabPageSMS.Location = new System.Drawing.Point(4, 22);
            this.vTabPageSMS.Name = "vTabPageSMS";
            this.vTabPageSMS.Size = new System.Drawing.Size(486, 485);
            this.vTabPageSMS.TabIndex = 0;
            this.vTabPageSMS.Text = "SMS";
            // 
            // vTabPageExport
            // 
            this.vTabPageExport.Controls.Add(this.saisieExport1);
            this.vTabPageExport.Location = new System.Drawing.Point(4, 22);
            this.vTabPageExport.Name = "vTabPageExport";
            this.vTabPageExport.Size = new System.Drawing.Size(486, 485);
            this.vTabPageExport.TabIndex = 1;
            this.vTabPageExport.Text = "Export";
            // 
            // saisieSMS1
            // 
            this.saisieSMS1.BackColor = System.Drawing.SystemColors.Control;
            this.saisieSMS1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.saisieSMS1.Location = new System.Drawing.Point(0, 0);
            this.saisieSMS1.Name = "saisieSMS1";
            this.saisieSMS1.Size = new System.Drawing.Size(486, 485);
            this.saisieSMS1.TabIndex = 0;
            // 
            // saisieExport1
            // 
            this.saisieExport1.BackColor = System.Drawing.SystemColors.Control;
            this.saisieExport1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.saisieExport1.Location = new System.Drawing.Point(0, 0);
            this.saisieExport1.Name = "saisieExport1";
            this.saisieExport1.Size = new System.Drawing.Size(486, 485);
            this.saisieExport1.TabIndex = 0;
            // 
            // browseStat1
            // 
            this.browseStat1.BackColor_ligne1 = System.Drawing.Color.FromArgb(((int)(((byte)(220)))), ((int)(((byte)(232)))), ((int)(((byte)(255)))));
            this.browseStat1.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            this.browseStat1.BClone = null;
            this.browseStat1.BCreer = null;
            this.browseStat1.BModifier = null;
            this.browseStat1.BSelect = null;
            this.browseStat1.BSupprimer = null;
            this.browseStat1.ColorDisable = System.Drawing.SystemColors.GrayText;
            this.browseStat1.ColorFondTotal = System.Drawing.SystemColors.Window;
            this.browseStat1.ColorGrille = System.Drawing.Color.LightGray;
            this.browseStat1.ColorPreSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(233)))), ((int)(((byte)(242)))), ((int)(((byte)(250)))));
            this.browseStat1.ColorSelectContour = System.Drawing.SystemColors.Highlight;
            this.browseStat1.ColorSelectFond = System.Drawing.Color.FromArgb(((int)(((byte)(189)))), ((int)(((byte)(219)))), ((int)(((byte)(248)))));
            this.browseStat1.ColorTotal = System.Drawing.SystemColors.WindowText;
            this.browseStat1.Dock = System.Windows.Forms.DockStyle.Left;
            this.browseStat1.FenetrePop = false;
            this.browseStat1.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            this.browseStat1.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            this.browseStat1.Location = new System.Drawing.Point(0, 0);
            this.browseStat1.Metro = false;
            this.browseStat1.Name = "browseStat1";
            this.browseStat1.SelectNiveauTree = 0;
            this.browseStat1.Size = new System.Drawing.Size(305, 511);
            this.browseStat1.TabIndex = 0;
            this.browseStat1.TailleHeader = 20;
            this.browseStat1.Tailleligne = 18;
            this.browseStat1.TailleSupHeader = 20;
            this.browseStat1.Text = "browseStat1";
            this.browseStat1.TreeColumn = null;
            this.browseStat1.TypeFormSaisie = "";
            //
            // vTabPagemobile
            //
            this.vTabPagemobile.Controls.Add(this.saisieMessageMobile1);
            this.vTabPagemobile.Location = new System.Drawing.Point(4, 22);
            this.vTabPagemobile.Name = "vTabPagemobile";
            this.vTabPagemobile.Size = new System.Drawing.Size(486, 485);
            this.vTabPagemobile.TabIndex = 2;
            this.vTabPagemobile.Text = "Application mobile";

            // 
            // saisieMessageMobile1
            // 
            this.saisieMessageMobile1.BackColor = System.Drawing.SystemColors.Control;
            this.saisieMessageMobile1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.saisieMessageMobile1.Location = new System.Drawing.Point(0, 0);
            this.saisieMessageMobile1.Name = "saisieMessageMobile1";
            this.saisieMessageMobile1.Size = new System.Drawing.Size(486, 485);
            this.saisieMessageMobile1.TabIndex = 0;
            // 
            // BlockMailing
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.vTabControlMethods);
            this.Controls.Add(this.browseStat1);
            this.Name = "BlockMailing";
            this.Size = new System.Drawing.Size(799, 511);
            this.vTabControlMethods.ResumeLayout(false);
            this.vTabPageSMS.ResumeLayout(false);
            this.vTabPageExport.ResumeLayout(false);
            this.vTabPagemobile.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
