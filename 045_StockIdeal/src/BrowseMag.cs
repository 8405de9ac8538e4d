/*
 * Shows shops in an in-memory list browser, filling each row through a per-row callback hooked in
 * the constructor. Each row shows the shop's formatted name and keeps the shop object in an extra
 * slot.
 */
using System.Collections.Generic;
using Browse;
using Listes;
using norteRo.StockMini;
using System.Windows.Forms;

namespace StockIdeal
{
	public class BrowseMag : BrowseMem<Magasin>
	{
        /// <summary>
        /// Chooses which activity flag drives the checkboxes: true uses ActifR, false (the default)
        /// uses ActifE. Set it before the rows are filled, because each row reads it when the
        /// callback runs.
        /// </summary>
        private bool _MagR;
        public bool MagR
        {
            get
            {
                return _MagR;
            }
            set
            {
                _MagR = value;
            }
        }
		public BrowseMag()
		{
			this.AppelLigneParLigne += this.BrowseMag_AppelLigneParLigne;
		}

      private void BrowseMag_AppelLigneParLigne(List<Magasin> Liste, Magasin DonneeDansListe, BListViewItem Ligne)
      {
         Ligne.data[0].donnee = DonneeDansListe.FormattedName;
         // The index Columns.Count lies past the visible columns, so this slot stores the shop
         // object with the row and is not shown.
         Ligne.data[this.Columns.Count].donnee = DonneeDansListe;
         if (_MagR)
            Ligne.data[0].Check = (DonneeDansListe.ActifR ? CheckState.Checked : CheckState.Unchecked);
         else
            Ligne.data[0].Check = (DonneeDansListe.ActifE ? CheckState.Checked : CheckState.Unchecked);
      }




	}
}
