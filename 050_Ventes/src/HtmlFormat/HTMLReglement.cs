/*
 * Renders the customer's account entries as an HTML table of date, label and amount. Both public
 * overloads copy each entry into an object array, then pass the arrays to the private Generation
 * along with a currency format. Ancre maps each entry's payment behaviour to an anchor id. Only
 * the first row with a given id carries the anchor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using evroBex;
using RepCommon;
using C = RepCommon.ComportementReglement;

namespace Ventes.HtmlFormat
{
    /// <summary>
    /// Les comptes du client (avoirs, crédits, acomptes, arrhes, chèques différés) : une ligne par
    /// écriture, date, libellé et montant. La première ligne de chaque type porte l'ancre visée par
    /// les alertes (#idcredit, #idchdif...).
    /// </summary>
    class HTMLReglement
    {
        public void AddCSS(List<string> CSS)
        {
            CSS.Add(".montant {text-align: right;}");
        }

        public List<string> Generation(MetierDebit MetierDebit)
        {
            List<object[]> Lignes = new List<object[]>();
            if (MetierDebit == null || MetierDebit.Comptes == null) return new List<string>();
            foreach (MetierDebit.EnCompte Compte in MetierDebit.Comptes)
                Lignes.Add(new object[] { Compte.Date_Vte, Compte.Libelle, Compte.Rg, Compte.ComportementReglement, Compte.Date_dif });
            return Generation(Lignes, MetierDebit.MetierJourneeVente.GetNumberFormatInfo());
        }

        [Obsolete]
        public List<string> Generation(OComptes OComptes, InfoVente InfoVente)
        {
            List<object[]> Lignes = new List<object[]>();
            if (OComptes == null) return new List<string>();
            foreach (OCompte Compte in OComptes)
                Lignes.Add(new object[] { Compte.Date_Vte, Compte.Libelle, Compte.Rg, Compte.ComportementReglement, Compte.Date_dif });
            // The culture format is cloned so the sale's currency symbol is set on a copy only.
            NumberFormatInfo Format = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
            Format.CurrencySymbol = InfoVente.SymboleMonetaire;
            return Generation(Lignes, Format);
        }

        /// <summary>
        /// The TYPE_REGLEMENT mask is tested first, so an entry of one of the four types gets that
        /// anchor even if its DATE_DIF flag is set. Only otherwise does DATE_DIF give idchdif.
        /// Anything else gets no anchor.
        /// </summary>
        private static string Ancre(C Comportement)
        {
            if ((Comportement & C.TYPE_REGLEMENT) == C.AVOIR) return "idavoir";
            if ((Comportement & C.TYPE_REGLEMENT) == C.CREDIT) return "idcredit";
            if ((Comportement & C.TYPE_REGLEMENT) == C.COMPTANT) return "idacompte";
            if ((Comportement & C.TYPE_REGLEMENT) == C.BRUT) return "idarrhes";
            if ((Comportement & C.DATE_DIF) == C.DATE_DIF) return "idchdif";
            return "";
        }

        private List<string> Generation(List<object[]> Lignes, NumberFormatInfo Format)
        {
            if (Lignes.Count == 0) return new List<string>();
            // Remembers the anchors already written. HashSet.Add returns false for a second entry
            // of the same type, so each anchor appears once, on its first row.
            HashSet<string> Ancres = new HashSet<string>();
            MiniHtmlWriter oHtml = new MiniHtmlWriter();
            oHtml.Table();
            foreach (object[] Ligne in Lignes)
            {
                string Id = Ancre((C)Ligne[3]);
                oHtml.Tr();
                oHtml.Td();
                // For example, with two credit rows the first date cell starts with the idcredit
                // anchor and the second holds only its date.
                oHtml.AddBody((Id != "" && Ancres.Add(Id) ? "<a name=\"" + Id + "\"></a>" : "") + ((DateTime)Ligne[0]).ToString("d"));
                oHtml.TdFin();
                oHtml.Td();
                // Deferred cheques also show their deferral date in parentheses after the encoded
                // label. Convert.ToString turns a null label into an empty string.
                oHtml.AddBody(System.Net.WebUtility.HtmlEncode(Convert.ToString(Ligne[1])) + (Id == "idchdif" ? " (" + ((DateTime)Ligne[4]).ToString("d") + ")" : ""));
                oHtml.TdFin();
                oHtml.TdClass("montant");
                // The amount is formatted as currency with the format passed in, and right-aligned
                // by the montant rule in AddCSS.
                oHtml.AddBody(string.Format(Format, "{0:c}", Ligne[2]));
                oHtml.TdFin();
                oHtml.TrFin();
            }
            oHtml.TableFin();
            return oHtml.GenerationBody();
        }
    }
}
