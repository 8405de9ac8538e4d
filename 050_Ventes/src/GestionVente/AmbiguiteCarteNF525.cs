/*
 * Lists the client cards found by a search with code, name, first name and expiry, marking those
 * that expired before the sale date of the day. Selecting with the button, Enter or a double-click
 * raises EventSelect with the card when the selection is valid, then closes the form in every
 * case. Annuler closes without raising the event.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using AvForm;
using evroBex;
using Listes;
using LoadResources;
using RepCommon;
using torbeZo;

namespace Ventes.GestionVente
{
    /// <summary>
    /// Choix d'une carte quand la recherche du client en trouve plusieurs : la carte choisie est
    /// rendue par EventSelect avant la fermeture ; fermer sans choix ne change rien.
    /// </summary>
    public class AmbiguiteCarteNF525 : VForm
    {
        public class EventArgsCarte : EventArgs
        {
            public readonly MetierCarteClient Parametre;
            public EventArgsCarte(MetierCarteClient Parametre) { this.Parametre = Parametre; }
        }

        public event EventHandler<EventArgsCarte> EventSelect;

        private readonly BrowseMem<MetierCarteClient> _Liste = new BrowseMem<MetierCarteClient> { Dock = DockStyle.Fill };

        public AmbiguiteCarteNF525(List<MetierCarteClient> Cartes, MetierJourneeVente MetierJourneeVente)
        {
            Text = LoadPack.Translate("Choix de la carte");
            Size = new System.Drawing.Size(560, 320);
            foreach (string Titre in new[] { "Carte", "Nom", "Prénom", "Validité" })
                _Liste.Columns.Add(new BColumnHeader { Text = LoadPack.Translate(Titre), Width = 125 });
            _Liste.AppelLigneParLigne += (Liste, Carte, Ligne) =>
            {
                List<MetierCarteClient.CodeCarte> Codes = Carte.GetCodes();
                // The first code of the card is shown when it has any; otherwise its card number
                // is shown.
                Ligne.data[0].donnee = Codes.Count > 0 ? Codes[0].Code : Convert.ToString(Carte.GetCarteClientNoCarte());
                Ligne.data[1].donnee = Carte.GetMembreNom();
                Ligne.data[2].donnee = Carte.GetMembrePrenom();
                // DateTime.MaxValue shows as a blank date; the expiry test compares full
                // date-times with the sale date, not dates only.
                DateTime Validite = Carte.GetCarteClientDateValidite();
                // Une carte échue à la date de la journée est signalée.
                Ligne.data[3].donnee = Validite == DateTime.MaxValue ? "" : Validite.ToString("d")
                    + (Validite < MetierJourneeVente.GetEntVteDateVte() ? " " + LoadPack.Translate("(échue)") : "");
                // A fifth cell, beyond the four titled columns, carries the card object itself.
                Ligne.data[4].donnee = Carte;
            };
            // The columns and the row callback are in place before the list is assigned, so each
            // row is built through that callback.
            _Liste.Liste = Cartes;
            _Liste.DoubleClick += (sender, e) => Choisir();

            FlowLayoutPanel Boutons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, FlowDirection = FlowDirection.RightToLeft };
            Button Annuler = new Button { Text = LoadPack.Translate("&Annuler"), DialogResult = DialogResult.Cancel };
            Button Choix = new Button { Text = LoadPack.Translate("&Sélectionner") };
            Choix.Click += (sender, e) => Choisir();
            Boutons.Controls.AddRange(new Control[] { Annuler, Choix });
            Controls.Add(_Liste);
            Controls.Add(Boutons);
            AcceptButton = Choix;
            CancelButton = Annuler;
            // The first card is preselected when there is one.
            if (Cartes.Count > 0) _Liste.Selected = 0;
            FocusControl = _Liste;
        }

        private void Choisir()
        {
            // The event fires only for a valid selection with a subscribed handler; Close follows
            // either way.
            if (_Liste.SelectValide() && EventSelect != null)
                EventSelect(this, new EventArgsCarte((MetierCarteClient)_Liste.ChampDeReference));
            Close();
        }
    }
}
