/*
 * Dialog shown before a service ticket prints. It collects a message, an optional planned delivery
 * date, a number of copies and whether to add a duplicata. The constructor lays out the controls
 * at fixed positions. Init fills the title and the proposed text. The caller then reads the
 * choices through the properties and GetDuplicata, each of which returns the controls' current
 * state.
 */
using System;
using System.Windows.Forms;
using LoadResources;
using norteRo.Metier.Vente;

namespace GestionVteBis.TicketService
{
    /// <summary>
    /// Avant l'impression d'un ticket de service : le message à y porter (une ligne par ligne saisie), la date de
    /// livraison prévue si elle est cochée, le nombre d'exemplaires et s'il faut en plus un duplicata.
    /// </summary>
    public class ImpressionService : AvForm.VForm
    {
        private readonly Label vTitre = new Label();
        private readonly TextBox vMessage = new TextBox();
        private readonly CheckBox vADate = new CheckBox();
        private readonly DateTimePicker vDate = new DateTimePicker();
        private readonly NumericUpDown vCopies = new NumericUpDown();
        private readonly CheckBox vDuplicata = new CheckBox();
        private readonly Button vOk = new Button();
        private readonly Button vAnnuler = new Button();

        public ImpressionService()
        {
            Text = LoadPack.Translate("Ticket de service");
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            vTitre.SetBounds(12, 9, 360, 20);
            vMessage.Multiline = true;
            vMessage.ScrollBars = ScrollBars.Vertical;
            vMessage.SetBounds(12, 32, 360, 80);
            vADate.Text = LoadPack.Translate("Livraison prévue le");
            vADate.SetBounds(12, 121, 150, 20);
            vDate.Format = DateTimePickerFormat.Short;
            vDate.SetBounds(170, 119, 120, 20);
            // The picker starts disabled to match the unchecked box, so the two stay in step from
            // the first display.
            vDate.Enabled = false;
            // The date can only be edited while the box is ticked. Unticking it greys the date
            // again without resetting it.
            vADate.CheckedChanged += delegate { vDate.Enabled = vADate.Checked; };
            Label vLibCopies = new Label { Text = LoadPack.Translate("Exemplaires") };
            vLibCopies.SetBounds(12, 150, 150, 20);
            // The 1–99 range means NombreDeCopy never returns 0. A ticket is always printed at
            // least once.
            vCopies.Minimum = 1;
            vCopies.Maximum = 99;
            vCopies.Value = 1;
            vCopies.SetBounds(170, 148, 60, 20);
            vDuplicata.Text = LoadPack.Translate("Duplicata");
            vDuplicata.SetBounds(12, 177, 150, 20);
            vOk.Text = LoadPack.Translate("&Valider");
            // Setting DialogResult on both buttons makes a click close a modal dialog with OK or
            // Cancel. AcceptButton and CancelButton map Enter and Escape to them.
            vOk.DialogResult = DialogResult.OK;
            vOk.SetBounds(210, 208, 78, 25);
            vAnnuler.Text = LoadPack.Translate("&Annuler");
            vAnnuler.DialogResult = DialogResult.Cancel;
            vAnnuler.SetBounds(294, 208, 78, 25);
            Controls.AddRange(new Control[] { vTitre, vMessage, vADate, vDate, vLibCopies, vCopies, vDuplicata, vOk, vAnnuler });
            AcceptButton = vOk;
            CancelButton = vAnnuler;
            ClientSize = new System.Drawing.Size(384, 245);
        }

        /// <summary>
        /// Le titre du ticket de service, et son texte proposé comme message.
        /// </summary>
        public void Init(MetierTicketService MetierTicketService)
        {
            // A null business object leaves the title and message as they are.
            if (MetierTicketService == null) return;
            vTitre.Text = MetierTicketService.InfoService.Titre;
            // Each entry of TextTicket becomes one editable line of the message.
            vMessage.Lines = MetierTicketService.InfoService.TextTicket;
        }

        public string[] Message
        {
            get { return vMessage.Lines; }
        }

        /// <summary>
        /// La date de livraison prévue, null si elle n'est pas cochée.
        /// </summary>
        public DateTime? DatePrevisionnel
        {
            // Date drops the time part. A picker set to 14:30 on a given day yields that day at
            // midnight.
            get { return vADate.Checked ? vDate.Value.Date : (DateTime?)null; }
        }

        public int NombreDeCopy
        {
            get { return (int)vCopies.Value; }
        }

        public bool GetDuplicata()
        {
            return vDuplicata.Checked;
        }
    }
}
