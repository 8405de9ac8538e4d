using System;
using AvSaisie;
using LoadResources;
using MelnoBex;
using AvControl;

namespace GestionVteBis.Cartepaiement
{
    public partial class EntrePass : AvForm.VForm
    {
        public string _Pass = "";
        
        public EntrePass()
            : this("")
        {

        }
        public EntrePass(string Pass)
        {
            InitializeComponent();
            _Pass = Pass;
        }

        private void vAnnuler_Click(object sender, EventArgs e)
        {
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
            Close();
        }

        private void vOk_Click(object sender, EventArgs e)
        {
            // The text box lowercases what is typed, so only a password stored in lowercase can
            // match.
            if (_Pass == vTextBox1.Text)
            {
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            }
            else
            {
                // A wrong password leaves the dialog open for another try, and takes back the OK
                // that the Valider button gave the form before this handler ran.
                DialogResult = System.Windows.Forms.DialogResult.None;
                System.Windows.Forms.MessageBox.Show(this, LoadPack.Translate("Le mot de passe n'est pas correct"), LoadPack.Translate("Erreur de saisie"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
    }
}
