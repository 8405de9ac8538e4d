/*
 * Hosts the editor for a mobile text message: a multiline box whose content is written back to the
 * mailing parameters of the `_MetierMailing` object on every change, and a combo that inserts
 * field tags at the caret by simulated keystrokes. The owner must assign `_MetierMailing` and then
 * call `SaisieMessageMobile_Load`, which fills the box once a `Traitment` completes. Sending
 * checks a right, stores the text, then saves and posts it inside a second `Traitment`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using DesignProgress;
using LienSGBDM;
using RepGestionBase;
using TemplateObjet;
using TemplateObjet.API;
using MelnoBex;
using RepMetier;
using LoadResources;
using norteRo.Metier.Client;

namespace Mailing
{
	public class SaisieMessageMobile : VUserControl
	{
		/// <summary>
		/// Must be assigned by the owner before load, typing or sending, since each of them reads
		/// its mailing parameters.
		/// </summary>
		internal MetierMailing _MetierMailing;

		private System.ComponentModel.IContainer components;
		private VTextBox vTextBoxSMS;
		private VComboBox vComboBoxBalise;
		private VLabel vLabelInsert;
		private VButton vButtonInsertBalise;
		private VButton vExportation;

		public SaisieMessageMobile()
		{
			InitializeComponent();

			this.vComboBoxBalise.Items.AddRange(ComboChampExportItem.GetAll().ToArray());
		}

		/// <summary>
		/// Counts characters outside angle-bracket pairs, e.g. "Hi &lt;b&gt;Bob&lt;/b&gt;" gives 3
		/// + 3 = 6.
		/// </summary>
		private int GetTextLengthWithoutTags()
		{
			int counter = 0;
			bool insideTag = false;

			string text = this.vTextBoxSMS.Text;
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (c == '<')
					insideTag = true;
				else if (c == '>')
					insideTag = false;
				else if (!insideTag)
					counter++;
			}

			return counter;
		}

		private void vTextBoxSMS_TextChanged(object sender, EventArgs e)
		{
			sauve();
		}

		/// <summary>
		/// Choosing an entry inserts its tag straight away; the button below inserts the same tag
		/// again.
		/// </summary>
		private void vComboBox1_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (vComboBoxBalise.SelectedItem != null)
			{
				this.vButtonInsertBalise.Enabled = true;

				ComboChampExportItem item = (ComboChampExportItem)vComboBoxBalise.SelectedItem;

				// Focus is moved first so that SendKeys types the tag at the text box caret.
				this.vTextBoxSMS.Focus();

				// The tag's '#', letters, digits and '_' are all in the allowed set of the
				// KeyPress filter, so it is not swallowed.
				SendKeys.SendWait(item.GetBalise());
			}
			else
			{
				this.vButtonInsertBalise.Enabled = false;
			}
		}

		private void vButtonInsertBalise_Click(object sender, EventArgs e)
		{
			if (this.vComboBoxBalise.SelectedIndex >= 0)
			{
				ComboChampExportItem item = (ComboChampExportItem)vComboBoxBalise.SelectedItem;

				this.vTextBoxSMS.Focus();

				SendKeys.SendWait(item.GetBalise());
			}
		}

		private void vTextBoxSMS_KeyPress(object sender, KeyPressEventArgs e)
		{
			// permet d'accepter les caractères de contrôle (sauts de lignes et autres...)
			if (!char.IsControl(e.KeyChar))
			{
				//d'après le webservice FIDELISA
				const string contenu = "@£$¥èéùìòÇ`Øø`ÅåΔ_ΦΓΛΩΠΨΣΘΞ`ÆæßÉ!\"#¤%&'()*=,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ`¿abcdefghijklmnopqrstuvwxyzäöñüà "; 
				// Setting Handled drops the keystroke; only typed characters are checked, so text
				// assigned to Lines on load is not filtered.
				if (!contenu.Contains(e.KeyChar))
					e.Handled = true;
			}
		}

		public void SaisieMessageMobile_Load()
		{
			// Skips loading until a business object is set and the control is hosted in a form,
			// which `BeginExecute` needs as owner.
			if (this._MetierMailing == null || this.FindForm() == null)
				return;

			Traitment chargement = new Traitment();
			chargement.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
			{
				ContexteFrontEnd ContexteFrontEnd = new ContexteFrontEnd(Source);
			};
			chargement.TraitmentComplete += delegate(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				this.vTextBoxSMS.Lines = FormatString.TransformIntoLines(_MetierMailing.GetMailingParams().MobileMessage);
			};
			chargement.BeginExecute(this.FindForm(), new object[] { });
		}

		private void vExportation_Click(object sender, EventArgs e)
		{
			if (!SGBDM.Replicateur.CurrentRights.ContainsAll(new IOLicence.CSTRights[] { IOLicence.CSTRights.RIGHT_MAILING_MOBILE_MESSAGE_ENVOI }))
			{
				MessageBox.Show(this.FindForm(), LoadPack.Translate("Vous n'avez pas le droit de poster des SMS/MessageMobile."), LoadPack.Translate("Droits"), MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			// Captured here so the background step sends the text as it was at click time.
			string corps = this.vTextBoxSMS.Text;

			_MetierMailing.GetMailingParams().MobileMessage = corps;

			Traitment traitement = new Traitment();
			traitement.TraitmentProc += delegate(Traitment Source, ProgressStats Stats)
			{
				ContexteFrontEnd contexte = new ContexteFrontEnd(Source);

				// Saves before posting so the stored mailing matches the message being sent.
				_MetierMailing.Sauvegarde(contexte, false);
				_MetierMailing.SetEnvoiPublicPostageFidelisa(contexte, corps);
			};
			traitement.TraitmentComplete += delegate(Traitment Source, Exception Error, ref bool ExceptionHandled)
			{
				MessageBox.Show(this.FindForm(), LoadPack.Translate("Terminé"));
			};
			traitement.BeginExecute(this.FindForm(), new object[] { });
		}

		private void sauve()
		{
			string s = this.vTextBoxSMS.Text;
			this._MetierMailing.GetMailingParams().MobileMessage = s;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.vExportation = new VButton();
			this.vButtonInsertBalise = new VButton();
			this.vLabelInsert = new VLabel();
			this.vComboBoxBalise = new VComboBox();
			this.vTextBoxSMS = new VTextBox();
			this.SuspendLayout();
			// 
			// vExportation
			// 
			this.vExportation.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
			this.vExportation.IconSize = 32;
			this.vExportation.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
			this.vExportation.ImageFromIconPack = "FlecheUp";
			this.vExportation.Location = new System.Drawing.Point(0, 405);
			this.vExportation.MultiLineLabel = true;
			this.vExportation.Name = "vExportation";
			this.vExportation.Size = new System.Drawing.Size(100, 23);
			this.vExportation.TabIndex = 6;
			this.vExportation.Text = "Envoyer";
			this.vExportation.UseVisualStyleBackColor = true;
			this.vExportation.Click += new EventHandler(this.vExportation_Click);
			// 
			// vButtonInsertBalise
			// 
			this.vButtonInsertBalise.IconSize = 32;
			this.vButtonInsertBalise.ImageFromIconPack = null;
			this.vButtonInsertBalise.Location = new System.Drawing.Point(302, 4);
			this.vButtonInsertBalise.MultiLineLabel = true;
			this.vButtonInsertBalise.Name = "vButtonInsertBalise";
			this.vButtonInsertBalise.Size = new System.Drawing.Size(63, 23);
			this.vButtonInsertBalise.TabIndex = 4;
			this.vButtonInsertBalise.Text = "Insérer";
			this.vButtonInsertBalise.UseVisualStyleBackColor = true;
			this.vButtonInsertBalise.Click += new EventHandler(this.vButtonInsertBalise_Click);
			// 
			// vLabelInsert
			// 
			this.vLabelInsert.AutoSize = true;
			this.vLabelInsert.Location = new System.Drawing.Point(-3, 10);
			this.vLabelInsert.Name = "vLabelInsert";
			this.vLabelInsert.Size = new System.Drawing.Size(90, 13);
			this.vLabelInsert.TabIndex = 3;
			this.vLabelInsert.Text = "Insérer une balise";
			// 
			// vComboBoxBalise
			// 
			this.vComboBoxBalise.BackColor_ligne1 = System.Drawing.Color.FromArgb(220, 232, 255);
			this.vComboBoxBalise.BackColor_ligne2 = System.Drawing.SystemColors.Window;
			this.vComboBoxBalise.DrawMode = DrawMode.OwnerDrawFixed;
			this.vComboBoxBalise.DropDownStyle = ComboBoxStyle.DropDownList;
			this.vComboBoxBalise.ForeColor_ligne1 = System.Drawing.SystemColors.WindowText;
			this.vComboBoxBalise.ForeColor_ligne2 = System.Drawing.SystemColors.WindowText;
			this.vComboBoxBalise.FormattingEnabled = true;
			this.vComboBoxBalise.Location = new System.Drawing.Point(93, 6);
			this.vComboBoxBalise.Name = "vComboBoxBalise";
			this.vComboBoxBalise.Size = new System.Drawing.Size(203, 21);
			this.vComboBoxBalise.Sorted = true;
			this.vComboBoxBalise.TabIndex = 2;
			this.vComboBoxBalise.SelectedIndexChanged += new EventHandler(this.vComboBox1_SelectedIndexChanged);
			// 
			// vTextBoxSMS
			// 
			this.vTextBoxSMS.AcceptsReturn = true;
			this.vTextBoxSMS.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
			this.vTextBoxSMS.ForceColor = false;
			this.vTextBoxSMS.Location = new System.Drawing.Point(0, 33);
			this.vTextBoxSMS.Multiline = true;
			this.vTextBoxSMS.Name = "vTextBoxSMS";
			this.vTextBoxSMS.Size = new System.Drawing.Size(635, 366);
			this.vTextBoxSMS.SupportTransparency = false;
			this.vTextBoxSMS.TabIndex = 0;
			this.vTextBoxSMS.TextInterieur = "";
			this.vTextBoxSMS.TextChanged += new EventHandler(this.vTextBoxSMS_TextChanged);
			this.vTextBoxSMS.KeyPress += new KeyPressEventHandler(this.vTextBoxSMS_KeyPress);
			// 
			// SaisieMessageMobile
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.vExportation);
			this.Controls.Add(this.vButtonInsertBalise);
			this.Controls.Add(this.vLabelInsert);
			this.Controls.Add(this.vComboBoxBalise);
			this.Controls.Add(this.vTextBoxSMS);
			this.Name = "SaisieMessageMobile";
			this.Size = new System.Drawing.Size(635, 428);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		public class ComboChampExportItem
		{
			public MetierMailing.ChampSMS Champ;

			public ComboChampExportItem(MetierMailing.ChampSMS Champ)
			{
				this.Champ = Champ;
			}

			public string GetBalise()
			{
				// Wraps the enum member name in '#', e.g. a member named X gives "#X#".
				return "#" + Enum.GetName(typeof(MetierMailing.ChampSMS), Champ) + "#";
			}

			public override string ToString()
			{
				// Supplies the combo's display text; the combo is sorted, so entries appear
				// ordered by description.
				return EnumDescription.ReturnDescription(Champ);
			}

			/// <summary>
			/// Builds one item per `ChampSMS` value, in enum order.
			/// </summary>
			public static List<ComboChampExportItem> GetAll()
			{
				List<ComboChampExportItem> items = new List<ComboChampExportItem>();

				foreach (MetierMailing.ChampSMS champSMS in Enum.GetValues(typeof(MetierMailing.ChampSMS)))
				{
					items.Add(new ComboChampExportItem(champSMS));
				}

				return items;
			}
		}
	}
}
