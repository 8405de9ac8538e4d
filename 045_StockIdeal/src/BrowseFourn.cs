/*
 * Shows suppliers in an in-memory list browser, filling each row from one supplier once the
 * constructor has hooked the per-row callback.
 */
using System.Collections.Generic;
using Browse;
using Listes;
using norteRo.StockMini;
using System.Windows.Forms;
using Parametre;


namespace StockIdeal
{
    public class BrowseFourn : BrowseMem<Fournisseur>
	{

		public BrowseFourn()
		{
			this.AppelLigneParLigne += this.BrowseFour_AppelLigneParLigne;
		}

        private void BrowseFour_AppelLigneParLigne(List<Fournisseur> Liste, Fournisseur DonneeDansListe, BListViewItem Ligne)
        {
            Ligne.data[0].donnee = DonneeDansListe.Nom;
            // The slot at index Columns.Count, one past the last visible column, holds the
            // supplier object itself, and the first column's checkbox mirrors Actif.
            Ligne.data[this.Columns.Count].donnee = DonneeDansListe;
            Ligne.data[0].Check = (DonneeDansListe.Actif ? CheckState.Checked : CheckState.Unchecked);
        }
	}
}
