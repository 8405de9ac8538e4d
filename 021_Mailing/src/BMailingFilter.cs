/*
 * Shows a list of mailing filters as a single-column list view with the header "Filtres utilisés".
 * Each row's one cell holds the filter's ToString text.
 */
using Listes;
using norteRo.Metier.Client;
using RepGestionBase;
using System.Collections.Generic;
using System.Drawing;

namespace Mailing
{
    class BMailingFilter : BrowseMem<MetierMailing.MailingFilter>
    {
        private BColumnHeader bColumnHeader1;

        public BMailingFilter()
        {
            this.bColumnHeader1 = new BColumnHeader();
            base.Columns.AddRange(new BColumnHeader[] {
                this.bColumnHeader1});
            // Automatic sorting is switched off for the only column, so rows stay in the order of
            // the list passed in.
            this.bColumnHeader1.AutoTrie = false;
            this.bColumnHeader1.ColFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.bColumnHeader1.ColForeColor = Color.Black;
            this.bColumnHeader1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.bColumnHeader1.ForeColor = System.Drawing.SystemColors.ControlText;
            this.bColumnHeader1.FormatChamp = RepCommon.ColumnCasing.CamelCase;
            this.bColumnHeader1.IconPackImg = null;
            this.bColumnHeader1.InfoToolTip = "Filtres utilisés pour le calcul du mailing";
            // Links the header back to this control, after it has been added to Columns above.
            this.bColumnHeader1.ListView = this;
            this.bColumnHeader1.MargeColumn = new System.Drawing.Rectangle(0, 0, 0, 0);
            this.bColumnHeader1.SFont = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.bColumnHeader1.Text = "Filtres utilisés";
            this.bColumnHeader1.Width = 180;

            // Runs once for each row as the list is generated. The only column is index 0, so
            // data[0] is the single cell filled, with the filter's ToString.
            AppelLigneParLigne +=
                (List<MetierMailing.MailingFilter> Liste, MetierMailing.MailingFilter DonneeDansListe, BListViewItem Ligne) =>
                {
                    Ligne.data[0].donnee = DonneeDansListe.ToString();
                };
        }
    }
}
