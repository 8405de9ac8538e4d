/*
 * Shared layout helpers for font-B and font-A receipt lines, built on CodePos.WriteLn and the
 * ticket widths in ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket. Amount lines put a
 * label field on the left and a 12-column amount field on the right, so successive totals line up
 * in one column that BarTotalisationTiketB can underline. Amounts are formatted with _SSomme and
 * _NumberFormatInfo, which a subclass fills before printing. The nested cTva and CompTva hold
 * per-rate tax totals and sort them by rate.
 */
using System;

using TemplateObjet.API;
using Port;
using LoadResources;


namespace ImpressionDirect.Ticket
{
    #region Classe TEpson

    /// <summary>
    /// Permet d'ecrire des classes génériques   comme les entetes de tickets
    /// </summary>
    public class TEpson : CodePos
    {
        #region Attribut
        /// <summary>
        /// Left unset here; subclasses assign a cloned culture format with their currency symbol
        /// before any amount is written.
        /// </summary>
        protected System.Globalization.NumberFormatInfo _NumberFormatInfo;

        protected string _SSomme = "{0:c}";
        protected string _Symbole = "";

        #endregion

        #region Méthode

        #region public void WriteSommeTiketB(string libelle, decimal Montant)

        /// <summary>
        /// The label field is PoliceB - 13 and the amount field is 12, plus one space between them:
        /// with PoliceB = 42 that gives 29 + 1 + 12 = 42 columns.
        /// </summary>
        public void WriteSommeTiketB(string libelle, decimal Montant)
        {
            WriteLn(string.Format("{0} {1}",
                FormatString.PadRight(libelle,
                        ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 10 - 3),
                FormatString.PadLeft(string.Format(this._NumberFormatInfo, _SSomme, Montant), 12)));
        }
        #endregion

        #region public void WriteSommeTiketA(string libelle, decimal Montant)

        public void WriteSommeTiketA(string libelle, decimal Montant)
        {
            WriteLn(string.Format("{0} {1}",
                FormatString.PadRight(libelle,
                ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceA - 10 - 3),
                FormatString.PadLeft(string.Format(this._NumberFormatInfo, _SSomme, Montant), 12)));
        }
        #endregion

        #region public void WriteSommeTiketBX2(string libelle, decimal Montant)

        /// <summary>
        /// For double-width text the width is halved first, by integer division: PoliceB = 42 gives
        /// 21 - 13 = 8 label columns, and 8 + 1 + 12 = 21.
        /// </summary>
        public void WriteSommeTiketBX2(string libelle, decimal Montant)
        {
            WriteLn(string.Format("{0} {1}",
                FormatString.PadRight(libelle,
                        (ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB / 2) - 10 - 3),
                FormatString.PadLeft(string.Format(this._NumberFormatInfo, _SSomme, Montant), 12)));
        }
        #endregion
        #region public void WriteSommeTiketB(string libelle, decimal Montant, bool EnPourCentage)

        public void WriteSommeTiketB(string libelle, decimal Montant, bool EnPourCentage)
        {
            // A percentage uses a 10-column field and a label two columns wider (PoliceB - 11),
            // keeping the same total width. The p format multiplies by 100, so 0.15 prints as 15
            // percent, and it uses the current culture rather than _NumberFormatInfo.
            if (EnPourCentage)
            {
                WriteLn(string.Format("{0} {1}",
                    FormatString.PadRight(libelle,
                            ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 10 - 1),
                    FormatString.PadLeft(string.Format("{0:p}", Montant), 10)));
            }
            else
            {
                WriteLn(string.Format("{0} {1}",
                    FormatString.PadRight(libelle,
                            ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 10 - 3),
                    FormatString.PadLeft(string.Format(this._NumberFormatInfo, _SSomme, Montant), 12)));
            }
        }
        #endregion

        #region public void BarTotalisationTiketB()

        public void BarTotalisationTiketB()
        {
            // The blank label field has the same width as in WriteSommeTiketB, so the 12 dashes
            // sit exactly under the amount column.
            WriteLn(string.Format("{0} {1}",
                "".PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 10 - 3),
                "".PadLeft(12, '-')));
        }
        #endregion

        #region public void WriteDecaleTiketB(string libelle)
        public void WriteDecaleTiketB(string libelle)
        {
            WriteLn(string.Format("{0}{1}",
                // Decalage de 4 lettres
                "".PadRight(4),
                FormatString.PadRight(libelle, ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB - 4)));
        }
        #endregion

        #region public void SeparateurTiketB()
        public void SeparateurTiketB()
        {
            WriteLn("".PadRight(ParamIDirect.OptionIDirect.InformationEpson.LargeurTicket.PoliceB, '-'));
        }
        #endregion

        #endregion

        #region Classes

        protected class cTva
        {
            public decimal Taux;
            public decimal HT;
            public decimal TTC;

            public cTva(decimal Taux)
            {
                this.Taux = Taux;
            }
        }

        protected class CompTva : System.Collections.Generic.IComparer<cTva>
        {
            #region IComparer<cTva> Members

            /// <summary>
            /// Sorts ascending by Taux; a null argument throws NullReferenceException.
            /// </summary>
            public int Compare(cTva x, cTva y)
            {
                return x.Taux.CompareTo(y.Taux);
            }
            #endregion
        }
        #endregion
    }
    #endregion
}
