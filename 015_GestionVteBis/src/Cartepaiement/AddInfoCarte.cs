/*
 * Collects the extra data needed to sell a prepaid card, asking only for what the card's options
 * require. The constructor adds one label-and-input row per enabled option and moves a running
 * offset down, so the buttons and window height follow the rows actually shown. On Valider the
 * checks run in order and stop at the first failure. When all checks pass, a shallow copy of the
 * given record gets only the requested fields and is exposed as Ret, while the passed record is
 * not assigned to.
 */
using System;
using System.Windows.Forms;
using GestionBase.ClassWrite;
using LoadResources;
using torbeZo;

namespace GestionVteBis.Cartepaiement
{
    /// <summary>
    /// Complète la vente d'une carte pré-payée : acheteur, date de départ, mot de passe et code barre, chacun demandé
    /// seulement si les options de la carte le veulent. Validée, Ret porte les données saisies.
    /// </summary>
    public class AddInfoCarte : AvForm.VForm
    {
        private readonly OptionCP _Option;
        private readonly DonneeCarteInterne _Enr;
        private readonly DateTime _DateVte;
        /// <summary>
        /// Stays null until validation succeeds, so a cancelled dialog leaves Ret null.
        /// </summary>
        private DonneeCarteInterne _Ret;
        private readonly TextBox vMembre = new TextBox();
        private readonly DateTimePicker vDateDeb = new DateTimePicker();
        private readonly TextBox vPass = new TextBox();
        private readonly TextBox vCode = new TextBox();
        private readonly Button vOk = new Button();
        private readonly Button vAnnuler = new Button();

        public DonneeCarteInterne Ret
        {
            get { return _Ret; }
        }

        public AddInfoCarte(OptionCP Option, DonneeCarteInterne Enr, DateTime DateVte)
        {
            _Option = Option;
            _Enr = Enr;
            _DateVte = DateVte;
            Text = LoadPack.Translate("Carte pré-payée");
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            // Top of the next row; each shown row adds 28 pixels. With all four options on, the
            // buttons sit at 12+112+8=132 and the client height is 12+112+45=169.
            int y = 12;
            _Ligne(Option.LierAvecAcheteur, "N° du client", vMembre, Enr.No_Membre, ref y);
            vDateDeb.Format = DateTimePickerFormat.Short;
            // The stored start date is used only if it is later than the picker's minimum, because
            // an unset DateTime.MinValue would be refused by DateTimePicker; otherwise the sale
            // date is shown.
            vDateDeb.Value = Enr.DateDeb > DateTimePicker.MinimumDateTime ? Enr.DateDeb : DateVte;
            _Ligne(Option.DemanderDateDeb, "Date de départ", vDateDeb, null, ref y);
            vPass.PasswordChar = '*';
            // The password is lower-cased as it is typed.
            vPass.CharacterCasing = CharacterCasing.Lower;
            _Ligne(Option.DemanderLePW, "Mot de passe de la carte", vPass, Enr.MotDePasse, ref y);
            _Ligne(Option.ForceBarre, "Code barre", vCode, Enr.Code, ref y);
            vOk.Text = LoadPack.Translate("&Valider");
            vOk.SetBounds(150, y + 8, 80, 25);
            vOk.Click += vOk_Click;
            vAnnuler.Text = LoadPack.Translate("&Annuler");
            vAnnuler.SetBounds(236, y + 8, 80, 25);
            vAnnuler.DialogResult = DialogResult.Cancel;
            vAnnuler.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(vOk);
            Controls.Add(vAnnuler);
            AcceptButton = vOk;
            CancelButton = vAnnuler;
            ClientSize = new System.Drawing.Size(330, y + 45);
        }

        private void _Ligne(bool Visible, string Libelle, Control Saisie, string Valeur, ref int y)
        {
            // A hidden row adds no control and leaves y unchanged.
            if (!Visible) return;
            Label L = new Label();
            L.Text = LoadPack.Translate(Libelle);
            L.SetBounds(12, y + 3, 135, 20);
            Saisie.SetBounds(150, y, 166, 20);
            // A null Valeur keeps the value already set on the control, as with the date picker
            // above.
            if (Valeur != null) Saisie.Text = Valeur;
            Controls.Add(L);
            Controls.Add(Saisie);
            y += 28;
        }

        /// <summary>
        /// Chaque donnée demandée doit être saisie ; la date de départ ne peut précéder la vente.
        /// </summary>
        private void vOk_Click(object sender, EventArgs e)
        {
            string Erreur = null;
            // Only the first failing check is reported.
            if (_Option.LierAvecAcheteur && vMembre.Text.Trim() == "") Erreur = "Le client doit être indiqué";
            else if (_Option.DemanderDateDeb && vDateDeb.Value.Date < _DateVte.Date) Erreur = "La date de départ ne peut précéder la date de vente";
            else if (_Option.DemanderLePW && vPass.Text == "") Erreur = "Le mot de passe doit être indiqué";
            else if (_Option.ForceBarre && vCode.Text.Trim() == "") Erreur = "Le code barre doit être indiqué";
            if (Erreur != null)
            {
                MessageBox.Show(this, LoadPack.Translate(Erreur), LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // MemberwiseClone is protected, so it is called through reflection; the copy keeps
            // every field that was not asked for.
            DonneeCarteInterne R = (DonneeCarteInterne)_Enr.GetType().GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(_Enr, null);
            if (_Option.LierAvecAcheteur) R.No_Membre = vMembre.Text.Trim();
            if (_Option.DemanderDateDeb) R.DateDeb = vDateDeb.Value.Date;
            if (_Option.DemanderLePW) R.MotDePasse = vPass.Text;
            if (_Option.ForceBarre) R.Code = vCode.Text.Trim();
            _Ret = R;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
