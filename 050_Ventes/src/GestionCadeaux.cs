/*
 * Two card dialogs turn card points into gift vouchers. GestionCadeaux lists each tier of a
 * loyalty card with its amount and the quantity already taken from Avant. The user edits the
 * quantities, and Valide checks what they cost against FPoint before filling Apres. GestionPoint
 * takes a number of points from the card balance and turns them into one voucher worth those
 * points times the card's per-point value. In both, the caller sets the public fields before the
 * form loads and reads Apres, keyed by the amount's string, after a DialogResult of OK; cancelling
 * leaves Apres as it was.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using AvForm;
using GestionBase.ClassWrite;
using LoadResources;
using torbeZo;

namespace Ventes
{
    /// <summary>
    /// Cadeaux d'une carte de fidélité (F10) : pour chaque palier de la carte, le nombre de bons
    /// (montant du palier) pris sur les points du débit (FPoint). Avant : cadeaux déjà pris ; Apres :
    /// cadeaux choisis (clé : le montant), rendus avec EnChequeCadeaux et Cadeaux à la validation.
    /// </summary>
    public class GestionCadeaux : VForm
    {
        private readonly DataGridView _Grille = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false };
        private readonly CheckBox _Cheque = new CheckBox { Text = LoadPack.Translate("En chèque cadeau"), Dock = DockStyle.Top };
        private readonly CheckBox _Cadeaux = new CheckBox { Text = LoadPack.Translate("Cadeaux seulement (sans bon)"), Dock = DockStyle.Top };
        private readonly Label _Points = new Label { Dock = DockStyle.Top, Height = 24 };

        public LCarte Carte;
        public int FPoint;
        public string No_Magasin = "";
        public string Symbole = "";
        public bool SeulementCadeaux;
        /// <summary>
        /// Avant is read by key in Remplir to prefill quantities; Apres is replaced as a whole by
        /// Valide, and only when the points suffice.
        /// </summary>
        public Dictionary<string, TLigVte.TInfoCadeaux> Avant = new Dictionary<string, TLigVte.TInfoCadeaux>();
        public Dictionary<string, TLigVte.TInfoCadeaux> Apres = new Dictionary<string, TLigVte.TInfoCadeaux>();
        public bool EnChequeCadeaux { get { return _Cheque.Checked; } set { _Cheque.Checked = value; } }
        public bool Cadeaux { get { return _Cadeaux.Checked; } set { _Cadeaux.Checked = value; } }

        public GestionCadeaux()
        {
            Text = LoadPack.Translate("Cadeaux de la carte");
            Size = new Size(460, 360);
            StartPosition = FormStartPosition.CenterParent;
            _Grille.Columns.Add("Palier", LoadPack.Translate("Points"));
            _Grille.Columns.Add("Montant", LoadPack.Translate("Montant"));
            _Grille.Columns.Add("Qte", LoadPack.Translate("Nombre"));
            // Points and amount are read-only so only the quantity column can be typed in; Valide
            // reads the tier back from column 0 and the quantity from column 2.
            _Grille.Columns[0].ReadOnly = true;
            _Grille.Columns[1].ReadOnly = true;
            FlowLayoutPanel Boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            Button Annuler = new Button { Text = LoadPack.Translate("Annuler"), DialogResult = DialogResult.Cancel };
            Button Valider = new Button { Text = LoadPack.Translate("Valider") };
            Valider.Click += (sender, e) => Valide();
            Boutons.Controls.Add(Annuler);
            Boutons.Controls.Add(Valider);
            // The Fill grid is added before the docked controls so it takes the space they leave.
            Controls.Add(_Grille);
            Controls.Add(_Cadeaux);
            Controls.Add(_Cheque);
            Controls.Add(_Points);
            Controls.Add(Boutons);
            CancelButton = Annuler;
            // Filling waits for Load so that Carte, Avant, FPoint, Symbole and SeulementCadeaux
            // set after construction are used.
            Load += (sender, e) => Remplir();
        }

        private void Remplir()
        {
            // Only a card whose type option is TFidelite has tiers; with no card or another option
            // the grid stays empty and Valide returns an empty Apres.
            TFidelite Fidelite = Carte == null ? null : Carte.TypeCarte.OptionCarte as TFidelite;
            _Points.Text = LoadPack.StringFormat("Points disponibles : {0}", FPoint);
            // When only gifts are allowed the box is forced on and disabled, so the user cannot
            // switch it off.
            _Cadeaux.Enabled = !SeulementCadeaux;
            if (SeulementCadeaux) _Cadeaux.Checked = true;
            if (Fidelite == null) return;
            for (int i = 0; i < Fidelite.Paliers.Count; i++)
            {
                // Tier i pairs with amount i; a tier without a matching amount gets 0.
                decimal Montant = i < Fidelite.ListMontant.Count ? Fidelite.ListMontant[i] : 0m;
                TLigVte.TInfoCadeaux Pris;
                // Valide builds its key with the same conversion, so a gift taken before reappears
                // on its row; amounts missing from Avant start at 0.
                int Qte = Avant.TryGetValue(Montant.ToString(), out Pris) ? Pris.Qte : 0;
                _Grille.Rows.Add(Fidelite.Paliers[i], Montant.ToString("n2") + " " + Symbole, Qte);
                // The raw decimal is kept in Tag because the displayed cell is formatted with two
                // decimals and the currency symbol.
                _Grille.Rows[_Grille.Rows.Count - 1].Tag = Montant;
            }
        }

        private void Valide()
        {
            Dictionary<string, TLigVte.TInfoCadeaux> Choix = new Dictionary<string, TLigVte.TInfoCadeaux>();
            int Points = 0;
            foreach (DataGridViewRow Ligne in _Grille.Rows)
            {
                int Qte;
                // Empty, non-numeric, zero or negative quantities leave the row out of the choice.
                if (!int.TryParse(Convert.ToString(Ligne.Cells[2].Value), out Qte) || Qte <= 0) continue;
                decimal Montant = (decimal)Ligne.Tag;
                int Palier = Convert.ToInt32(Ligne.Cells[0].Value);
                // Cost is tier times quantity summed over the rows: tiers 100 and 250 with
                // quantities 2 and 1 need 450 points.
                Points += Palier * Qte;
                // Point holds the negative tier for one unit, so Point times Qte gives the points
                // spent.
                Choix[Montant.ToString()] = new TLigVte.TInfoCadeaux { Qte = Qte, Point = -Palier, Montant = Montant, No_Article = "" };
            }
            // With 450 needed and FPoint at 400 the warning shows and the form stays open, because
            // Valider has no DialogResult of its own.
            if (Points > FPoint)
            {
                MessageBox.Show(this, LoadPack.StringFormat("Les cadeaux choisis demandent {0} points, la carte n'en a que {1}.", Points, FPoint),
                    LoadPack.Translate("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            Apres = Choix;
            DialogResult = DialogResult.OK;
            Close();
        }
    }

    /// <summary>
    /// Points d'une carte à points (F10) : les points pris sur le solde de la carte (N_Point) sont
    /// convertis en un bon (APoint par point). Apres : le bon choisi (clé : son montant).
    /// </summary>
    public class GestionPoint : VForm
    {
        private readonly NumericUpDown _APrendre = new NumericUpDown { Dock = DockStyle.Top, Maximum = int.MaxValue };
        private readonly CheckBox _Cheque = new CheckBox { Text = LoadPack.Translate("En chèque cadeau"), Dock = DockStyle.Top };
        private readonly Label _Info = new Label { Dock = DockStyle.Top, Height = 40 };
        /// <summary>
        /// Kept for the Load handler, where the debit total is only displayed and the balance is
        /// taken at the sale date.
        /// </summary>
        private readonly decimal _TotalDebit;
        private readonly DateTime _DateVte;
        private readonly TLigVte _LigVte;

        public LCarte Carte;
        public int N_Point;
        public string No_Magasin = "";
        public Dictionary<string, TLigVte.TInfoCadeaux> Avant = new Dictionary<string, TLigVte.TInfoCadeaux>();
        public Dictionary<string, TLigVte.TInfoCadeaux> Apres = new Dictionary<string, TLigVte.TInfoCadeaux>();
        public bool EnChequeCadeaux { get { return _Cheque.Checked; } set { _Cheque.Checked = value; } }

        public GestionPoint(decimal TotalDebit, DateTime DateVte, TLigVte LigVte)
        {
            _TotalDebit = TotalDebit;
            _DateVte = DateVte;
            _LigVte = LigVte;
            Text = LoadPack.Translate("Points de la carte");
            Size = new Size(380, 200);
            StartPosition = FormStartPosition.CenterParent;
            FlowLayoutPanel Boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            Button Annuler = new Button { Text = LoadPack.Translate("Annuler"), DialogResult = DialogResult.Cancel };
            Button Valider = new Button { Text = LoadPack.Translate("Valider") };
            Valider.Click += (sender, e) => Valide();
            Boutons.Controls.Add(Annuler);
            Boutons.Controls.Add(Valider);
            Controls.Add(_Cheque);
            Controls.Add(_APrendre);
            Controls.Add(_Info);
            Controls.Add(Boutons);
            CancelButton = Annuler;
            Load += (sender, e) =>
            {
                // The balance is the card's points at the sale date plus N_Point; without a card
                // it is 0.
                int Solde = Carte == null ? 0 : Carte.GetNPoint(_DateVte) + N_Point;
                // Point is stored negative, so minus Point times Qte gives back the positive
                // count; the result is capped at the up-down's Maximum.
                foreach (TLigVte.TInfoCadeaux Pris in Avant.Values) _APrendre.Value = Math.Min(_APrendre.Maximum, -Pris.Point * Pris.Qte);
                _Info.Text = LoadPack.StringFormat("Solde de la carte : {0} points\nTotal du débit : {1:n2}", Solde, _TotalDebit);
            };
        }

        private void Valide()
        {
            TPoint Option = Carte == null ? null : Carte.TypeCarte.OptionCarte as TPoint;
            int Points = (int)_APrendre.Value;
            int Solde = Carte == null ? 0 : Carte.GetNPoint(_DateVte) + N_Point;
            // With PointMin 50 and a balance of 120, 30 is refused while 0 and 80 pass; without a
            // card the balance is 0, so any positive amount is refused.
            if (Points > Solde || (Option != null && Points > 0 && Points < Option.PointMin))
            {
                MessageBox.Show(this, LoadPack.StringFormat("Points utilisables : de {0} à {1}.", Option == null ? 0 : Option.PointMin, Solde),
                    LoadPack.Translate("Attention"), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            // A new dictionary every time: choosing 0 points yields an empty Apres, which drops
            // any earlier voucher.
            Apres = new Dictionary<string, TLigVte.TInfoCadeaux>();
            if (Points > 0)
            {
                // 80 points at an APoint of 0.10 give a voucher of 8.00; without a TPoint option
                // the amount is 0.
                decimal Montant = Points * (Option == null ? 0m : Option.APoint);
                Apres[Montant.ToString()] = new TLigVte.TInfoCadeaux { Qte = 1, Point = -Points, Montant = Montant, No_Article = "" };
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
