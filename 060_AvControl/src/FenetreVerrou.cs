/*
 * A modal dialog that asks for an identifier and a masked password, with a red line for error
 * messages. Docked-top controls stack in reverse order of adding, so the form shows the identifier
 * label, identifier, password label, password and error from top to bottom, with the Validate and
 * Cancel buttons at the bottom.
 */
using System.Windows.Forms;
using LoadResources;

namespace AvControl
{
    /// <summary>
    /// Identification d'un responsable : identifiant et mot de passe.
    /// </summary>
    public class FenetreVerrou : Form
    {
        private readonly TextBox _Login = new TextBox { Dock = DockStyle.Top };
        private readonly TextBox _Pass = new TextBox { Dock = DockStyle.Top, UseSystemPasswordChar = true };
        private readonly Label _Erreur = new Label { Dock = DockStyle.Top, AutoSize = true, ForeColor = System.Drawing.Color.Red };

        public FenetreVerrou()
        {
            Text = LoadPack.Translate("Autorisation d'un responsable");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            Width = 320;
            Button ok = new Button { Text = LoadPack.Translate("Valider"), DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Button annule = new Button { Text = LoadPack.Translate("Annuler"), DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            Controls.Add(_Erreur);
            Controls.Add(_Pass);
            Controls.Add(new Label { Text = LoadPack.Translate("Mot de passe"), Dock = DockStyle.Top });
            Controls.Add(_Login);
            Controls.Add(new Label { Text = LoadPack.Translate("Identifiant"), Dock = DockStyle.Top });
            Controls.Add(annule);
            Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = annule;
            Height = 220;
        }

        public string Login { get { return _Login.Text.Trim(); } }
        public string MotDePasse { get { return _Pass.Text; } }
        /// <summary>
        /// Setting an error also clears the password, so each retry needs it typed again. Login is
        /// trimmed, but the password is returned exactly as typed.
        /// </summary>
        public string Erreur { set { _Erreur.Text = value; _Pass.Text = ""; } }
    }
}
