/*
 * Builds the HTML table of the vouchers held by MetierDebit, plus the CSS rules its cells use.
 * AddCSS must be added to the page styles for the amount alignment and strike-through to show.
 * Generation takes the sale date and number format from the sale day and writes one row per
 * voucher. It returns only the body lines, to be appended to another writer's body.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using evroBex;
using TemplateObjet;

namespace Ventes.HtmlFormat
{
    /// <summary>
    /// Les bons du client encore utilisables : code, type, montant et date de validité ; un bon
    /// périmé à la date de la vente est signalé (classe "perime").
    /// </summary>
    partial class HTMLBons
    {
        public void AddCSS(List<string> CSS)
        {
            CSS.Add(".bon {text-align: right;}");
            CSS.Add(".perime {text-decoration: line-through;}");
        }

        public List<string> Generation(MetierDebit MetierDebit)
        {
            // No debit, no voucher list or an empty one gives an empty list, so no empty table is
            // added.
            if (MetierDebit == null || MetierDebit.LBons == null || MetierDebit.LBons.Count == 0) return new List<string>();
            DateTime DateVte = MetierDebit.MetierJourneeVente.GetEntVteDateVte();
            NumberFormatInfo Format = MetierDebit.MetierJourneeVente.GetNumberFormatInfo();
            MiniHtmlWriter oHtml = new MiniHtmlWriter();
            oHtml.Table();
            foreach (MetierDebit.OBon Bon in MetierDebit.LBons)
            {
                // A voucher is expired only when its date is strictly before the sale date, so one
                // valid on the sale day itself is not struck out.
                bool Perime = Bon.Date_Validite < DateVte;
                oHtml.Tr();
                oHtml.TdClass(Perime ? "perime" : "code");
                oHtml.AddBody(System.Net.WebUtility.HtmlEncode(TemplateObjet.API.FormatString.FormatageCodeBarre(Bon.Code)));
                oHtml.TdFin();
                oHtml.Td();
                oHtml.AddBody(EnumDescription.ReturnDescription(Bon.TypeBon));
                oHtml.TdFin();
                oHtml.TdClass("bon");
                oHtml.AddBody(string.Format(Format, "{0:c}", Bon.Montant));
                oHtml.TdFin();
                oHtml.Td();
                // Only MaxValue leaves the date cell empty.
                oHtml.AddBody(Bon.Date_Validite == DateTime.MaxValue ? "" : Bon.Date_Validite.ToString("d"));
                oHtml.TdFin();
                oHtml.TrFin();
            }
            oHtml.TableFin();
            return oHtml.GenerationBody();
        }
    }
}
