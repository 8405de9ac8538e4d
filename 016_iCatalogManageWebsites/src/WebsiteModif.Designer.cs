namespace iCatalog.ManageWebsites
{
	partial class WebsiteModif
	{
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel;
		private System.Windows.Forms.Label labelDomainName;
		private MelnoBex.VTextBox vTextBoxDomainName;
		private System.Windows.Forms.Label labelPAYBOX_HMAC;
		private MelnoBex.VTextBox vTextBoxPAYBOX_HMAC;
		private System.Windows.Forms.Label labelPrestaShopId;
		private AvTextBox.AvRechFile avRechFilePrestaShopId;
		private System.Windows.Forms.Button buttonConvertToPrestaShop;

		private void InitializeComponent()
		{
			this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this.labelDomainName = new System.Windows.Forms.Label();
			this.vTextBoxDomainName = new MelnoBex.VTextBox();
			this.labelPAYBOX_HMAC = new System.Windows.Forms.Label();
			this.vTextBoxPAYBOX_HMAC = new MelnoBex.VTextBox();
			this.labelPrestaShopId = new System.Windows.Forms.Label();
			this.avRechFilePrestaShopId = new AvTextBox.AvRechFile();
			this.buttonConvertToPrestaShop = new System.Windows.Forms.Button();
			this.tableLayoutPanel.SuspendLayout();
			this.SuspendLayout();
			this.tableLayoutPanel.ColumnCount = 2;
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 160F));
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel.Controls.Add(this.labelDomainName, 0, 0);
			this.tableLayoutPanel.Controls.Add(this.vTextBoxDomainName, 1, 0);
			this.tableLayoutPanel.Controls.Add(this.labelPAYBOX_HMAC, 0, 1);
			this.tableLayoutPanel.Controls.Add(this.vTextBoxPAYBOX_HMAC, 1, 1);
			this.tableLayoutPanel.Controls.Add(this.labelPrestaShopId, 0, 2);
			this.tableLayoutPanel.Controls.Add(this.avRechFilePrestaShopId, 1, 2);
			this.tableLayoutPanel.Controls.Add(this.buttonConvertToPrestaShop, 1, 3);
			this.labelDomainName.Text = "Nom de domaine";
			this.labelDomainName.AutoSize = true;
			this.vTextBoxDomainName.Dock = System.Windows.Forms.DockStyle.Fill;
			this.labelPAYBOX_HMAC.Text = "Clé HMAC Paybox";
			this.labelPAYBOX_HMAC.AutoSize = true;
			this.vTextBoxPAYBOX_HMAC.Dock = System.Windows.Forms.DockStyle.Fill;
			this.vTextBoxPAYBOX_HMAC.TextChanged += new System.EventHandler(this.vTextBoxPAYBOX_HMAC_TextChanged);
			this.labelPrestaShopId.Text = "Site PrestaShop";
			this.labelPrestaShopId.AutoSize = true;
			this.avRechFilePrestaShopId.Dock = System.Windows.Forms.DockStyle.Fill;
			this.avRechFilePrestaShopId.TableToUse = AvTextBox.AvRechFile.table.SiteInternet;
			this.avRechFilePrestaShopId.AvValidated += new System.EventHandler(this.avRechFilePrestaShopId_AvValidated);
			this.buttonConvertToPrestaShop.Text = "Convertir les adresses vers PrestaShop";
			this.buttonConvertToPrestaShop.AutoSize = true;
			this.buttonConvertToPrestaShop.Enabled = false;
			this.buttonConvertToPrestaShop.Click += new System.EventHandler(this.buttonConvertToPrestaShop_Click);
			this.Controls.Add(this.tableLayoutPanel);
			this.ClientSize = new System.Drawing.Size(520, 200);
			this.Text = "Site internet";
			this.tableLayoutPanel.ResumeLayout(false);
			this.tableLayoutPanel.PerformLayout();
			this.ResumeLayout(false);
		}
	}
}
