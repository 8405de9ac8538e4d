namespace Factures.Facturation
{
    partial class BlockFacturationPro
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.panelFacturationSociete1 = new PanelFacturationSociete();
            this.SuspendLayout();
            // 
            // panelFacturationSociete1
            // 
            this.panelFacturationSociete1.BackColor = System.Drawing.SystemColors.Control;
            this.panelFacturationSociete1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelFacturationSociete1.Location = new System.Drawing.Point(0, 0);
            this.panelFacturationSociete1.Name = "panelFacturationSociete1";
            this.panelFacturationSociete1.Padding = new System.Windows.Forms.Padding(5, 0, 2, 0);
            this.panelFacturationSociete1.Size = new System.Drawing.Size(460, 421);
            this.panelFacturationSociete1.TabIndex = 0;
            // 
            // BlockFacturationPro
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelFacturationSociete1);
            this.Name = "BlockFacturationPro";
            this.Size = new System.Drawing.Size(460, 421);
            this.ResumeLayout(false);
        }

        private PanelFacturationSociete panelFacturationSociete1;
    }
}
