/*
 * Asks the user for the reason a sold line is marked defective and stores it back on that line.
 * Either Appel overload first checks that the line is defective. Demande then opens a modal dialog
 * prefilled with the current reason. On OK it returns the trimmed new text; on cancel it returns
 * the reason passed in, so cancelling never clears an existing reason.
 */
using System;
using System.Windows.Forms;
using AvForm;
using GestionBase.ClassWrite;
using evroBex;
using LoadResources;

namespace Ventes.GestionVente
{
    /// <summary>
    /// Motif d'un article vendu défectueux : demandé pour une ligne défectueuse (le motif déjà saisi
    /// est proposé) ; il est imprimé avec le ticket. Rien n'est demandé pour une ligne en bon état.
    /// </summary>
    public class MessageDefectueux : VForm
    {
        /// <summary>
        /// Fills the form above the button bar. MaxLength limits typing to 250 characters, but a
        /// longer reason set through Text is still shown.
        /// </summary>
        private readonly TextBox _Motif = new TextBox { Dock = DockStyle.Fill, Multiline = true, MaxLength = 250 };

        public MessageDefectueux(string Code, string Motif)
        {
            Text = LoadPack.Translate("Motif de l'article défectueux") + " " + Code;
            Size = new System.Drawing.Size(420, 200);
            SauvePos = false;
            // A null reason is shown as an empty box.
            _Motif.Text = Motif ?? "";
            // With right-to-left flow the first control added sits at the right edge, so Annuler
            // ends up rightmost and Valider to its left.
            FlowLayoutPanel Boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            Button Annuler = new Button { Text = LoadPack.Translate("&Annuler"), DialogResult = DialogResult.Cancel };
            Button Valider = new Button { Text = LoadPack.Translate("&Valider"), DialogResult = DialogResult.OK };
            Boutons.Controls.AddRange(new Control[] { Annuler, Valider });
            Controls.Add(_Motif);
            Controls.Add(Boutons);
            // Escape triggers Annuler, which returns Cancel and keeps the previous reason.
            CancelButton = Annuler;
            FocusControl = _Motif;
        }

        /// <summary>
        /// Trimmed on read, so a reason made only of spaces comes back as an empty string.
        /// </summary>
        public string Motif { get { return _Motif.Text.Trim(); } }

        private static string Demande(Form Owner, string Code, string Motif)
        {
            // The using disposes the dialog once ShowDialog returns, after Motif has been read.
            // Any result other than OK returns the reason passed in, which may be null.
            using (MessageDefectueux Fenetre = new MessageDefectueux(Code, Motif))
                return Fenetre.ShowDialog(Owner) == DialogResult.OK ? Fenetre.Motif : Motif;
        }

        public static void Appel(MetierDebit.DetVte Detvte, Form Owner)
        {
            // A null line or a line in good condition is left untouched, and no dialog opens.
            if (Detvte != null && Detvte.Defectueux)
                Detvte.MessageDefectueux = Demande(Owner, Detvte.Code, Detvte.MessageDefectueux);
        }

        public static void Appel(TDetVte Detvte, Form Owner)
        {
            if (Detvte != null && Detvte.Defectueux)
                Detvte.MessageDefectueux = Demande(Owner, Detvte.Code, Detvte.MessageDefectueux);
        }
    }
}
