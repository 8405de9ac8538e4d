/*
 * SMS tab of a mailing: a multiline text kept live in the mailing's SMSMessage, a picker that
 * inserts a field tag into the text, and a send button. The owner sets _MetierMailing and calls
 * SaisieSMS_Load to show the stored text; from then on every edit writes back to the parameters.
 * Sending needs non-blank text and the mobile-message sending right. It then runs a background
 * Traitment that saves the mailing, sends the text and shows how many SMS were queued.
 */
using System;
using System.Windows.Forms;
using DesignProgress;
using LienSGBDM;
using LoadResources;
using MelnoBex;
using norteRo.Metier.Client;
using TemplateObjet;
using TemplateObjet.API;

namespace Mailing
{
    /// <summary>
    /// Onglet SMS du mailing : le texte (avec ses balises #Champ#), gardé dans les paramètres du mailing,
    /// et « Envoyer » (droit d'envoi des messages du mailing), qui enregistre le mailing puis met en file un SMS
    /// par client.
    /// </summary>
    public class SaisieSMS : VUserControl
    {
        /// <summary>
        /// Set by the owning form. Each handler does nothing while it is null.
        /// </summary>
        internal MetierMailing _MetierMailing;

        private VTextBox vTextBoxSMS;
        private VComboBox vComboBoxBalise;
        private VButton vButtonInsertBalise;
        private VButton vEnvoyer;

        public SaisieSMS()
        {
            vComboBoxBalise = new VComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new System.Drawing.Point(0, 6), Size = new System.Drawing.Size(200, 21), Name = "vComboBoxBalise" };
            // The tag list is the one used by SaisieMessageMobile, so SMS and mobile messages
            // offer the same #Champ# tags.
            vComboBoxBalise.Items.AddRange(SaisieMessageMobile.ComboChampExportItem.GetAll().ToArray());
            vButtonInsertBalise = new VButton { Text = LoadPack.Translate("Insérer"), Location = new System.Drawing.Point(206, 4), Size = new System.Drawing.Size(63, 23), Name = "vButtonInsertBalise" };
            vButtonInsertBalise.Click += delegate (object sender, EventArgs e)
            {
                if (vComboBoxBalise.SelectedItem != null)
                    vTextBoxSMS.SelectedText = ((SaisieMessageMobile.ComboChampExportItem)vComboBoxBalise.SelectedItem).GetBalise();
            };
            vTextBoxSMS = new VTextBox { Multiline = true, AcceptsReturn = true, Location = new System.Drawing.Point(0, 33), Size = new System.Drawing.Size(480, 360), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Name = "vTextBoxSMS" };
            // Runs on every change, including the text set by SaisieSMS_Load. This way SMSMessage
            // always holds what is on screen when Envoyer saves the mailing.
            vTextBoxSMS.TextChanged += delegate (object sender, EventArgs e)
            {
                if (_MetierMailing != null)
                    _MetierMailing.GetMailingParams().SMSMessage = vTextBoxSMS.Text;
            };
            vEnvoyer = new VButton { Text = LoadPack.Translate("Envoyer"), Location = new System.Drawing.Point(0, 400), Size = new System.Drawing.Size(100, 23), Anchor = AnchorStyles.Bottom | AnchorStyles.Left, Name = "vEnvoyer" };
            vEnvoyer.Click += vEnvoyer_Click;
            Controls.AddRange(new Control[] { vComboBoxBalise, vButtonInsertBalise, vTextBoxSMS, vEnvoyer });
            Name = "SaisieSMS";
            Size = new System.Drawing.Size(486, 428);
        }

        /// <summary>Montre le texte SMS du mailing.</summary>
        public void SaisieSMS_Load()
        {
            if (_MetierMailing != null)
                vTextBoxSMS.Lines = FormatString.TransformIntoLines(_MetierMailing.GetMailingParams().SMSMessage);
        }

        private void vEnvoyer_Click(object sender, EventArgs e)
        {
            // Text made only of whitespace counts as empty and sends nothing.
            if (_MetierMailing == null || vTextBoxSMS.Text.Trim() == "")
                return;
            // Même droit que l'envoi du message mobile (« poster des SMS/MessageMobile »).
            if (!SGBDM.Replicateur.CurrentRights.ContainsAll(new IOLicence.CSTRights[] { IOLicence.CSTRights.RIGHT_MAILING_MOBILE_MESSAGE_ENVOI }))
            {
                MessageBox.Show(FindForm(), LoadPack.Translate("Vous n'avez pas le droit de poster des SMS/MessageMobile."), LoadPack.Translate("Droits"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The text is read here, before BeginExecute, so the background delegate uses this
            // copy and not the control.
            string Texte = vTextBoxSMS.Text;
            int Nombre = 0;
            Traitment Envoi = new Traitment();
            Envoi.TraitmentProc += delegate (Traitment Source, ProgressStats Stats)
            {
                ContexteFrontEnd Contexte = new ContexteFrontEnd(Source);
                // The mailing is saved first, with the current SMS text already in its parameters.
                // EnvoiSMS then returns the count that the completion handler shows.
                _MetierMailing.Sauvegarde(Contexte, false);
                Nombre = _MetierMailing.EnvoiSMS(Contexte, Texte);
            };
            Envoi.TraitmentComplete += delegate (Traitment Source, Exception Error, ref bool ExceptionHandled)
            {
                // The count is shown only when neither the save nor the send raised an error.
                if (Error == null)
                    MessageBox.Show(FindForm(), LoadPack.StringFormat("{0} SMS envoyé(s)", Nombre));
            };
            Envoi.BeginExecute(FindForm(), new object[] { });
        }
    }
}
