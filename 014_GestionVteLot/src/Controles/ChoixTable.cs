using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GestionVte.Lot
{
    /// <summary>
    /// Choix d'une ligne d'une table (Table, libellé Champ) : Choix est sa clé ("" sans choix). La liste est lue en
    /// base à la première ouverture ; un choix posé d'avance y est ajouté. DataValidated suit un choix de
    /// l'utilisateur ou OnDataChanged.
    /// </summary>
    public class ChoixTable : ComboBox
    {
        private class Ligne
        {
            public string Cle, Libelle;
            public override string ToString() { return Libelle; }
        }

        public string Table { get; set; } = "";
        public string Champ { get; set; } = "libelle";
        public event EventHandler DataValidated;
        private bool _Lu;

        public ChoixTable()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
        }

        public string Choix
        {
            get { Ligne l = SelectedItem as Ligne; return l == null ? "" : l.Cle; }
            set
            {
                if (string.IsNullOrEmpty(value) || value == "%nil%") { SelectedIndex = -1; return; }
                foreach (Ligne l in Items)
                    if (l.Cle == value) { SelectedItem = l; return; }
                SelectedIndex = Items.Add(new Ligne { Cle = value, Libelle = value });
            }
        }

        protected override void OnDropDown(EventArgs e)
        {
            if (!_Lu && Table != "")
            {
                _Lu = true;
                string choix = Choix;
                List<Ligne> lignes = new List<Ligne>();
                LectureLot.Lire(null, string.Format("SELECT no_{0}, {1} FROM {0} ORDER BY 2", Table, Champ), d =>
                    lignes.Add(new Ligne { Cle = LectureLot.Texte(d, 0), Libelle = LectureLot.Texte(d, 1) }));
                Items.Clear();
                Items.AddRange(lignes.ToArray());
                Choix = choix;
            }
            base.OnDropDown(e);
        }

        protected override void OnSelectionChangeCommitted(EventArgs e)
        {
            base.OnSelectionChangeCommitted(e);
            OnDataChanged();
        }

        public void OnDataChanged()
        {
            if (DataValidated != null) DataValidated(this, EventArgs.Empty);
        }
    }

    /// <summary>Date facultative : IsUsed quand la case est cochée, Date le jour choisi.</summary>
    public class DateLot : DateTimePicker
    {
        public DateLot()
        {
            ShowCheckBox = true;
            Checked = false;
            Format = DateTimePickerFormat.Short;
        }

        public bool IsUsed { get { return Checked; } set { Checked = value; } }
        public DateTime Date { get { return Value.Date; } set { Value = value; } }
    }
}
