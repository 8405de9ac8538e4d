/*
 * Shows the candidate cards for an ambiguous card code with type, holder and expiry date, and
 * marks the cards that expired before the sale date. Valider or a double-click on a row closes the
 * form with OK and then raises EventSelect with the chosen card; Annuler closes without raising
 * it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AvForm;
using GestionBase.ClassWrite;
using LoadResources;

namespace Ventes.GestionVente
{
    /// <summary>
    /// Choix d'une carte quand le code lu en désigne plusieurs : type de carte, titulaire, date de
    /// validité (périmée à la date de vente : signalée). La carte choisie est rendue par EventSelect.
    /// </summary>
    public class AmbiguiteCarte : VForm
    {
        public class EventArgsCarte : EventArgs
        {
            public readonly LCarte Parametre;
            public EventArgsCarte(LCarte Parametre) { this.Parametre = Parametre; }
        }

        public event EventHandler<EventArgsCarte> EventSelect;

        private readonly ListView _Liste = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };

        public AmbiguiteCarte(List<LCarte> Cartes, DateTime DateVte)
        {
            Text = LoadPack.Translate("Choix de la carte");
            Size = new Size(520, 300);
            StartPosition = FormStartPosition.CenterParent;
            foreach (string Colonne in new[] { "Carte", "Titulaire", "Validité" })
                _Liste.Columns.Add(LoadPack.Translate(Colonne), 160);
            foreach (LCarte Carte in Cartes)
            {
                // DateTime.MinValue means no expiry date; otherwise only the date parts are
                // compared, so a card valid until the sale day itself is not marked.
                bool Perimee = Carte.Date_Validite > DateTime.MinValue && Carte.Date_Validite.Date < DateVte.Date;
                // The holder stays blank when there is no member or its ReadOk check fails.
                string Titulaire = Carte.Membre != null && Carte.Membre.ReadOk() ? (Carte.Membre.Nom + " " + Carte.Membre.Prenom).Trim() : "";
                ListViewItem Ligne = new ListViewItem(new[] { Carte.TypeCarte.Libelle, Titulaire,
                    Carte.Date_Validite > DateTime.MinValue ? Carte.Date_Validite.ToString("d") + (Perimee ? " " + LoadPack.Translate("(périmée)") : "") : "" });
                Ligne.Tag = Carte;
                _Liste.Items.Add(Ligne);
            }
            // The first card is preselected, so Valider works without a click.
            if (_Liste.Items.Count > 0) _Liste.Items[0].Selected = true;
            FlowLayoutPanel Boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            Button Annuler = new Button { Text = LoadPack.Translate("Annuler"), DialogResult = DialogResult.Cancel };
            Button Valider = new Button { Text = LoadPack.Translate("Valider") };
            Valider.Click += (sender, e) => Choisir();
            Boutons.Controls.Add(Annuler);
            Boutons.Controls.Add(Valider);
            Controls.Add(_Liste);
            Controls.Add(Boutons);
            CancelButton = Annuler;
            _Liste.DoubleClick += (sender, e) => Choisir();
        }

        private void Choisir()
        {
            // With nothing selected, Valider and double-click do nothing and the form stays open.
            if (_Liste.SelectedItems.Count == 0) return;
            LCarte Carte = (LCarte)_Liste.SelectedItems[0].Tag;
            DialogResult = DialogResult.OK;
            Close();
            // The event is raised after Close has been called, carrying the card taken from the
            // row's Tag.
            if (EventSelect != null) EventSelect(this, new EventArgsCarte(Carte));
        }
    }
}
