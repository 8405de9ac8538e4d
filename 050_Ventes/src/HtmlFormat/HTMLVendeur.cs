/*
 * Renders the debit's salesperson as a one-row HTML table with a labelled header cell. Both
 * Generation overloads take code, last name and first name from their own salesperson type and
 * hand them to one private builder. A null salesperson gives an empty list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using GestionBase.ClassWrite;
using evroBex;
using TemplateObjet;

namespace Ventes.HtmlFormat
{
    /// <summary>
    /// Une ligne : le vendeur (caissier) du débit, son code puis son nom et prénom.
    /// </summary>
    class HTMLVendeur
    {
        /// <summary>
        /// The member's Description gives the header text, and its name gives the ids th_vendeur
        /// and vendeur.
        /// </summary>
        private enum eVendeur
        {
            [Description("Vendeur")]
            Vendeur,
        }

        public List<string> Generation(MetierDebit.Vendeur Vendeur)
        {
            if (Vendeur == null) return new List<string>();
            return Generation(Vendeur.Code_Vendeur, Vendeur.Nom, Vendeur.Prenom);
        }

        [System.Obsolete]
        public List<string> Generation(LVendeur Vendeur)
        {
            if (Vendeur == null) return new List<string>();
            return Generation(Vendeur.Code_Vendeur, Vendeur.Nom, Vendeur.Prenom);
        }

        private List<string> Generation(int Code, string Nom, string Prenom)
        {
            MiniHtmlWriter oHtml = new MiniHtmlWriter();
            oHtml.Table();
            oHtml.Tr();
            oHtml.Th("th_" + eVendeur.Vendeur);
            oHtml.AddBody(EnumDescription.ReturnDescription(eVendeur.Vendeur));
            oHtml.ThFin();
            oHtml.Td(eVendeur.Vendeur.ToString());
            // Formats "code - name firstname", then trims and encodes it. Null names format as
            // empty, so code 12 with no first name gives "12 - NAME" with no trailing space.
            oHtml.AddBody(System.Net.WebUtility.HtmlEncode(string.Format("{0} - {1} {2}", Code, Nom, Prenom).Trim()));
            oHtml.TdFin();
            oHtml.TrFin();
            oHtml.TableFin();
            return oHtml.GenerationBody();
        }
    }
}
