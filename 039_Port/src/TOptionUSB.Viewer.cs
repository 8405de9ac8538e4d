/*
 * Windows Forms dialog for choosing the USB printer name stored in a TOptionUSB's DiversUSB field.
 * On construction it lists a translated "none" entry, then the names ListeDriverUSB collects from
 * two registry trees and from USB.GetEnumNextGen. It then selects the option's saved value, or the
 * first entry if that value is not listed. Valider writes the selected string back into the
 * option; Annuler only closes the form.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using Microsoft.Win32;
using MelnoBex.Templates;
using MelnoBex;
using LoadResources;


namespace Port
{
    public class SaisieParamUSB : AvForm.VForm
    {
        /// <summary>
        /// Set only by the second constructor; vOk_Click writes the choice into it.
        /// </summary>
        private TOptionUSB _OptionUSB;
        
        private IContainer components;
        private VButtonTemplate vAnnule;
        private VButtonTemplate vOk;
        private VGroupBox vGroupBox1;
        private VComboBox vComboBox1;
        private VLabel vLabel1;

        public SaisieParamUSB()
        {
            this.InitializeComponent();
            // Index 0 is the "none" entry that the second constructor falls back to.
            this.vComboBox1.Items.Add(LoadPack.Translate("Aucun"));
            foreach (string c in ListeDriverUSB())
            {
                this.vComboBox1.Items.Add(c);
            }
        }
        public SaisieParamUSB(TOptionUSB OptionUSB)
            : this()
        {
            this._OptionUSB = OptionUSB;
            this.vComboBox1.SelectedItem = this._OptionUSB.DiversUSB;
            // If the saved string is not among the items, the selected item does not equal it and
            // index 0 is chosen. Examples are a saved printer that is no longer listed, or the
            // untranslated default "Aucun" when Translate returns different text.
            if ((string)this.vComboBox1.SelectedItem != this._OptionUSB.DiversUSB)
                this.vComboBox1.SelectedIndex = 0;
        }

        private void vAnnule_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void vOk_Click(object sender, EventArgs e)
        {
            // The only place the choice is stored. The display string goes into DiversUSB as it
            // is, including any "NEXT:" prefix or the translated "none" text.
            this._OptionUSB.DiversUSB = (string)this.vComboBox1.SelectedItem;
            this.Close();
        }

        #region DriverUSB

        /// <summary>
        /// Collects printer names in three passes with different rules: device descriptions under
        /// USBPRINT (deduplicated), device paths of USB entries whose service is usbprint and that
        /// answer as available, and available next-gen paths with a "NEXT:" prefix.
        /// </summary>
        public static List<string> ListeDriverUSB()
        {
            List<string> Liste = new List<string>();

            using (RegistryKey lmHKLM = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USBPRINT"))
            {
                if (lmHKLM != null)
                {
                    foreach (string sSubKeyName in lmHKLM.GetSubKeyNames())
                    {
                        using (RegistryKey lmsSubKeyName = lmHKLM.OpenSubKey(sSubKeyName))
                        {
                            foreach (string subKeyName in lmsSubKeyName.GetSubKeyNames())
                            {
                                using (RegistryKey lmsubKeyName = lmsSubKeyName.OpenSubKey(subKeyName))
                                {
                                    string desc = "";
                                    try
                                    {
                                        // A missing value returns the empty default. A value that
                                        // is not a string fails the cast, the exception is
                                        // swallowed, and desc stays empty.
                                        desc = (string)lmsubKeyName.GetValue("DeviceDesc", "");
                                    }

                                    catch { }

                                    // Empty descriptions are skipped and repeated ones dropped, so
                                    // two instances with the same description give one entry.
                                    if (desc != "" & Liste.IndexOf(desc) < 0)
                                    {
                                        Liste.Add(desc);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            RegistryKey lmHKLM2;
            lmHKLM2 = null;
            try {

                lmHKLM2 = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\USB");
                if (lmHKLM2 != null)
                {
                    foreach (string sSubKeyName in lmHKLM2.GetSubKeyNames())
                    {
                        using (RegistryKey lmsSubKeyName = lmHKLM2.OpenSubKey(sSubKeyName))
                        {
                            foreach (string subKeyName in lmsSubKeyName.GetSubKeyNames())
                            {
                                using (RegistryKey lmsubKeyName = lmsSubKeyName.OpenSubKey(subKeyName))
                                {
                                    string serv = "";
                                    try
                                    {
                                        serv = (string)lmsubKeyName.GetValue("Service", "");
                                    }

                                    catch { }
                                    // The second pass keeps only USB devices whose Service matches
                                    // usbprint in any letter case.
                                    if (serv.ToLower() == "usbprint")
                                    {
                                        using (RegistryKey lmsubKeyNameDeviceParameters = lmsubKeyName.OpenSubKey("Device Parameters"))
                                        {
                                            string Symbol = "";
                                            // If the Device Parameters subkey is missing, the key
                                            // is null and GetValue throws. The empty catch leaves
                                            // Symbol empty and the device is skipped.
                                            try
                                            {
                                                Symbol = (string)lmsubKeyNameDeviceParameters.GetValue("SymbolicName", "");
                                            }
                                            catch { }

                                            if (Symbol != "")
                                            {
                                                // Keeps the text up to and including the first '}',
                                                // then drops its first four characters. For example,
                                                // "ABCDxyz}tail" becomes "ABCDxyz}" and then "xyz}".
                                                Symbol = Symbol.Split(new char[] { '}' })[0] + "}";
                                                // Only paths that answer as available through the
                                                // \\.\ prefix are listed; unlike the first pass,
                                                // this one does not drop duplicates.
                                                if (OpenPort.xPort.IsPortAvailable(@"\\.\" + Symbol.Substring(4)) == OpenPort.xPort.PortStatus.available)
                                                {
                                                    Liste.Add(Symbol.Substring(4));
                                                }
                                            }

                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }

            finally
            {
                // lmHKLM2 is closed in this finally block, so it is released even when walking a
                // subkey throws; the exception itself still propagates to the caller.
                if (lmHKLM2 != null)
                {
                    lmHKLM2.Close();
                }
            }

            // Third pass: next-gen entries get a "NEXT:" prefix, so their stored names differ from
            // the plain paths of the second pass.
            foreach (USB.USBPrinNextGen c in USB.GetEnumNextGen())
            {
                if (OpenPort.xPort.IsPortAvailable(@"\\.\" + c.USBPRINT.Substring(4)) == OpenPort.xPort.PortStatus.available)
                {
                    Liste.Add("NEXT:" + c.USBPRINT.Substring(4));
                }
            }
            return Liste;
        }
        #endregion

        #region Code généré par le Concepteur Windows Form

        /// <summary>
        /// Nettoyage des ressources utilisées.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit dispose, not during finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Code généré par le Concepteur Windows Form

        /// <summary>
        /// Méthode requise pour la prise en charge du concepteur - ne modifiez pas
        /// le contenu de cette méthode avec l'éditeur de code.
        /// </summary>
        private void InitializeComponent()
        {
            vAnnule = new MelnoBex.Templates.VButtonTemplate();
            vOk = new MelnoBex.Templates.VButtonTemplate();
            vGroupBox1 = new MelnoBex.VGroupBox();
            vComboBox1 = new MelnoBex.VComboBox();
            vLabel1 = new MelnoBex.VLabel();
            vGroupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // vAnnule
            // 
            vAnnule.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            vAnnule.ButtonTemplate = VButtonTemplateType.Sexie;
            vAnnule.DialogResult = DialogResult.Cancel;
            vAnnule.IconSize = 32;
            vAnnule.Image = null;
            vAnnule.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            vAnnule.ImageFromIconPack = "Annuler";
            vAnnule.Location = new System.Drawing.Point(347, 61);
            vAnnule.MultiLineLabel = true;
            vAnnule.Name = "vAnnule";
            vAnnule.Size = new System.Drawing.Size(75, 23);
            vAnnule.TabIndex = 2;
            vAnnule.Text = "&Annuler";
            vToolTip.SetToolTip(vAnnule, "Annule la modification des données et revient aux valeurs précédentes");
            vAnnule.UseVisualStyleBackColor = true;
            vAnnule.Click += vAnnule_Click;
            // 
            // vOk
            // 
            vOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            vOk.ButtonTemplate = VButtonTemplateType.Standard;
            vOk.DialogResult = DialogResult.OK;
            vOk.IconSize = 32;
            vOk.Image = null;
            vOk.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            vOk.ImageFromIconPack = "Ok";
            vOk.Location = new System.Drawing.Point(266, 61);
            vOk.MultiLineLabel = true;
            vOk.Name = "vOk";
            vOk.Size = new System.Drawing.Size(75, 23);
            vOk.TabIndex = 1;
            vOk.Text = "&Valider";
            vToolTip.SetToolTip(vOk, "Valide les modifications et ferme la fenêtre");
            vOk.UseVisualStyleBackColor = true;
            vOk.Click += vOk_Click;
            // 
            // vGroupBox1
            // 
            vGroupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            vGroupBox1.BackColor = System.Drawing.SystemColors.Control;
            vGroupBox1.Controls.Add(vComboBox1);
            vGroupBox1.Controls.Add(vLabel1);
            vGroupBox1.Location = new System.Drawing.Point(12, 12);
            vGroupBox1.Name = "vGroupBox1";
            vGroupBox1.Size = new System.Drawing.Size(410, 43);
            vGroupBox1.TabIndex = 0;
            vGroupBox1.TabStop = false;
            vGroupBox1.Themed = true;
            vGroupBox1.ThemeName = "Default";
            vToolTip.SetToolTip(vGroupBox1, "");
            // 
            // vComboBox1
            // 
            vComboBox1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            vComboBox1.BackColor_ligne1 = System.Drawing.Color.FromArgb(220, 232, 255);
            vComboBox1.BackColor_ligne2 = System.Drawing.SystemColors.Window;
            vComboBox1.DrawMode = DrawMode.OwnerDrawFixed;
            vComboBox1.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
            vComboBox1.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
            vComboBox1.FormattingEnabled = true;
            vComboBox1.Location = new System.Drawing.Point(133, 13);
            vComboBox1.Name = "vComboBox1";
            vComboBox1.Size = new System.Drawing.Size(271, 21);
            vComboBox1.TabIndex = 1;
            vComboBox1.Themed = true;
            vComboBox1.ThemeName = "Default";
            vToolTip.SetToolTip(vComboBox1, "");
            // 
            // vLabel1
            // 
            vLabel1.AutoSize = true;
            vLabel1.BackColor = System.Drawing.SystemColors.Control;
            vLabel1.ForeColor = System.Drawing.SystemColors.WindowText;
            vLabel1.Location = new System.Drawing.Point(6, 16);
            vLabel1.Name = "vLabel1";
            vLabel1.Size = new System.Drawing.Size(58, 13);
            vLabel1.TabIndex = 0;
            vLabel1.Text = "&Pilote USB";
            vToolTip.SetToolTip(vLabel1, "");
            // 
            // SaisieParamUSB
            // 
            AcceptButton = vOk;
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = vAnnule;
            ClientSize = new System.Drawing.Size(434, 96);
            Controls.Add(vGroupBox1);
            Controls.Add(vOk);
            Controls.Add(vAnnule);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Name = "SaisieParamUSB";
            Text = "Paramétrage du port USB";
            vToolTip.SetToolTip(this, "");
            vGroupBox1.ResumeLayout(false);
            vGroupBox1.PerformLayout();
            ResumeLayout(false);

        }
        #endregion

        #endregion

    }

}
