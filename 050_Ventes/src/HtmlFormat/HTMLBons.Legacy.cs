/*
 * Renders the card's vouchers as an HTML table with one row per voucher: code, type, amount and
 * validity date. The currency format is the current culture's, with the sale's currency symbol. A
 * voucher whose validity date is set and earlier than the sale date gets the struck-through class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using GestionBase.ClassWrite;
using TemplateObjet;

namespace Ventes.HtmlFormat
{
    /// <summary>Les bons du client pour l'écran de vente OVentes (OBons lus à la carte), même rendu que pour MetierDebit.</summary>
    partial class HTMLBons
    {
        public List<string> Generation(OBons Bons, InfoVente InfoVente)
        {
            if (Bons == null || Bons.Count == 0) return new List<string>();
            // The culture's format is cloned so that setting the symbol changes only this copy.
            NumberFormatInfo Format = (NumberFormatInfo)LoadResources.LoadPack.CurrentCulture.NumberFormat.Clone();
            Format.CurrencySymbol = InfoVente.SymboleMonetaire;
            MiniHtmlWriter oHtml = new MiniHtmlWriter();
            oHtml.Table();
            foreach (TBon Bon in Bons)
            {
                // MinValue means no date was set, so such a voucher is never struck out. For
                // example, a voucher valid until the 10th on a sale of the 12th is marked perime.
                bool Perime = Bon.Date_Validite > DateTime.MinValue && Bon.Date_Validite < InfoVente.Date_Vte;
                oHtml.Tr();
                oHtml.TdClass(Perime ? "perime" : "code");
                oHtml.AddBody(System.Net.WebUtility.HtmlEncode(TemplateObjet.API.FormatString.FormatageCodeBarre(Bon.Code != null ? Bon.Code.Code : "")));
                oHtml.TdFin();
                oHtml.Td();
                oHtml.AddBody(EnumDescription.ReturnDescription(Bon.Type_Bon));
                oHtml.TdFin();
                oHtml.TdClass("bon");
                oHtml.AddBody(string.Format(Format, "{0:c}", Bon.Montant));
                oHtml.TdFin();
                oHtml.Td();
                // Both MinValue and MaxValue mean no limit and leave the cell empty.
                oHtml.AddBody(Bon.Date_Validite == DateTime.MinValue || Bon.Date_Validite == DateTime.MaxValue ? "" : Bon.Date_Validite.ToString("d"));
                oHtml.TdFin();
                oHtml.TrFin();
            }
            oHtml.TableFin();
            return oHtml.GenerationBody();
        }
    }
}
