namespace Velvovel
{
    partial class WebVelvovel
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.vWebBrowser1 = new MelnoBex.VWebBrowser();
            this.SuspendLayout();
            // 
            // vWebBrowser1
            // 
            this.vWebBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.vWebBrowser1.Location = new System.Drawing.Point(0, 0);
            this.vWebBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
            this.vWebBrowser1.Name = "vWebBrowser1";
            this.vWebBrowser1.Size = new System.Drawing.Size(816, 471);
            this.vWebBrowser1.TabIndex = 0;
            this.vToolTip.SetToolTip(this.vWebBrowser1, "");
            // 
            // WebVelvovel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(816, 471);
            this.Controls.Add(this.vWebBrowser1);
            this.Name = "WebVelvovel";
            this.Text = "MarketPlace Velvovel";
            this.vToolTip.SetToolTip(this, "");
            this.Load += new System.EventHandler(this.WebVelvovel_Load);
            this.ResumeLayout(false);

        }
        #endregion

        private MelnoBex.VWebBrowser vWebBrowser1;
    }
}
