// Utilisé par l'écran de vente NF525 (050).
using System;
using System.Windows.Forms;
using evroBex;
using LoadResources;
using torbeZo;

namespace GestionVteBis.Cartepaiement
{
    /// <summary>
    /// AddInfoCarte de l'écran de vente NF525 : complète la carte pré-payée vendue (MetierCPCarte) :
    /// client acheteur, date de départ et code barre, chacun demandé seulement si les options de la
    /// carte le veulent. Validée (OK), la carte porte les données saisies (Context.CPContext.MetierCPCarte).
    /// </summary>
    public class AddInfoCarteNF525 : AvForm.VForm
    {
        /// <summary>
        /// Holds the card being sold, reached by callers through Context.CPContext.MetierCPCarte.
        /// </summary>
        public class CPContexte
        {
            public MetierCPCarte MetierCPCarte;
        }

        public class Contexte
        {
            public readonly CPContexte CPContext = new CPContexte();
        }

        public readonly Contexte Context = new Contexte();
        private readonly OptionCP _Option;
        private readonly DateTime _DateVte;
        private readonly TextBox vMembre = new TextBox();
        private readonly DateTimePicker vDateDeb = new DateTimePicker { Format = DateTimePickerFormat.Short };
        private readonly TextBox vCode = new TextBox();

        /// <summary>
        /// Takes the card from the payment mode and the sale date from that debit's day of sales.
        /// </summary>
        public AddInfoCarteNF525(MetierDebit.ModReg ModReg)
            : this(ModReg.MetierCPCarte, ModReg.MetierDebit.MetierJourneeVente.GetEntVteDateVte())
        {
        }

        public AddInfoCarteNF525(MetierCPCarte Carte, DateTime DateVte)
        {
            Context.CPContext.MetierCPCarte = Carte;
            _Option = Carte.MetierCPParam.OptionCP;
            // The time is dropped so the check in vOk_Click compares a date against a date.
            _DateVte = DateVte.Date;
            Text = LoadPack.Translate("Carte pré-payée");
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            int y = 12;
            // A card with no member number shows an empty box.
            long? Membre = Carte.GetCPCarteNoMembre();
            _Ligne(_Option.LierAvecAcheteur, "N° du client", vMembre, Membre == null ? "" : Membre.ToString(), ref y);
            DateTime Depart = Carte.GetCPCarteDateDepart();
            // Same rule as the other dialog: a start date not later than the picker minimum is
            // replaced by the sale date.
            vDateDeb.Value = Depart > DateTimePicker.MinimumDateTime ? Depart : DateVte;
            _Ligne(_Option.DemanderDateDeb, "Date de départ", vDateDeb, null, ref y);
            // Unlike AddInfoCarte, no password row is offered here.
            _Ligne(_Option.ForceBarre, "Code barre", vCode, Carte.GetCPCarteCode(), ref y);
            Button vOk = new Button { Text = LoadPack.Translate("&Valider") };
            vOk.SetBounds(150, y + 8, 80, 25);
            vOk.Click += vOk_Click;
            Button vAnnuler = new Button { Text = LoadPack.Translate("&Annuler"), DialogResult = DialogResult.Cancel };
            vAnnuler.SetBounds(236, y + 8, 80, 25);
            vAnnuler.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(vOk);
            Controls.Add(vAnnuler);
            AcceptButton = vOk;
            CancelButton = vAnnuler;
            ClientSize = new System.Drawing.Size(330, y + 45);
        }

        private void _Ligne(bool Visible, string Libelle, Control Saisie, string Valeur, ref int y)
        {
            if (!Visible) return;
            Label L = new Label { Text = LoadPack.Translate(Libelle) };
            L.SetBounds(12, y + 3, 135, 20);
            Saisie.SetBounds(150, y, 166, 20);
            if (Valeur != null) Saisie.Text = Valeur;
            Controls.Add(L);
            Controls.Add(Saisie);
            y += 28;
        }

        /// <summary>Vrai quand la saisie a été validée.</summary>
        public bool GetIfRecordValidated()
        {
            // OK is set only by vOk_Click after every check passes.
            return DialogResult == DialogResult.OK;
        }

        /// <summary>
        /// Chaque donnée demandée doit être saisie (le client est un numéro) ; la date de départ ne
        /// peut précéder la vente.
        /// </summary>
        private void vOk_Click(object sender, EventArgs e)
        {
            // Stays 0 when the member number is not asked for.
            long Membre = 0;
            string Erreur = null;
            // The member must parse as a whole number after trimming, so "abc" or a blank box
            // fails with the same message.
            if (_Option.LierAvecAcheteur && !long.TryParse(vMembre.Text.Trim(), out Membre)) Erreur = "Le client doit être indiqué";
            else if (_Option.DemanderDateDeb && vDateDeb.Value.Date < _DateVte) Erreur = "La date de départ ne peut précéder la date de vente";
            else if (_Option.ForceBarre && vCode.Text.Trim() == "") Erreur = "Le code barre doit être indiqué";
            if (Erreur != null)
            {
                MessageBox.Show(this, LoadPack.Translate(Erreur), LoadPack.Translate("Erreur de saisie"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // The entered values are written directly onto the card passed in; nothing is written
            // when the dialog is cancelled or a check fails.
            MetierCPCarte Carte = Context.CPContext.MetierCPCarte;
            if (_Option.LierAvecAcheteur) Carte.SetCPCarteNoMembre(Membre);
            if (_Option.DemanderDateDeb) Carte.SetCPCarteDateDepart(vDateDeb.Value.Date);
            // The trimmed code is passed to SetCodeCode.
            if (_Option.ForceBarre) Carte.SetCodeCode(vCode.Text.Trim());
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
