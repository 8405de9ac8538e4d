/*
 * Base for receipt-roll printouts. It provides line helpers that lay text out to the PoliceB band
 * width set in ParamIDirect: a dated dashed header, a 4-space indented line, a label-and-amount
 * line, and a dash bar under the amount column.
 */
using System;
using Port;
using RepGestionBase;
using logger;
using TemplateObjet.API;

namespace ImpressionDirect.BandeCaisse
{
    public abstract class BCaisseEpson : CodePos
    {
        

        public void DebutActionBandeB()
        {
           
                WriteLn(string.Format("--{0}", System.DateTime.Now).PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurBande.PoliceB, '-'));
            
        }

        public void WriteDecaleBandeCaisseB(string libelle)
        {
          
                WriteLn(string.Format("{0}{1}", "".PadRight(4), FormatString.PadRight(libelle, ParamIDirect.OptionIDirect.InformationEpson.LargeurBande.PoliceB - 4)));
        }

        public void WriteSommeBandeCaisseB(string libelle, decimal Montant)
        {
            
                // The label gets the width minus 11, followed by a space and the amount
                // right-aligned in 10 characters. With a width of 42 this gives 31 + 1 + 10
                // characters.
                WriteLn(string.Format("{0} {1}", FormatString.PadRight(libelle, ParamIDirect.OptionIDirect.InformationEpson.LargeurBande.PoliceB - 10 - 1), FormatString.PadLeft(string.Format("{0:f}", Montant), 10)));
            
        }
        public void BarTotalisationBandeCaisseB()
        {
          
                WriteLn(string.Format("{0} {1}", "".PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurBande.PoliceB - 10 - 1), "".PadLeft(10, '-')));
            
        }
    }
}
