/*
 * Filters one date category by a period rather than by a value list. GetSQL turns the period's
 * computed first and last day into a half-open SQL range, and Write and Read save the period as
 * XML attributes. A relative period is stored by its kind and offset, so it is recomputed from
 * today each time the filter is read and used.
 */
using System;
using System.Globalization;
using System.Xml;
using Filters.Data;
using RepCommon;

namespace Filters.Extractor
{
    /// <summary>
    /// Filtre d'une catégorie de dates : la période Date (fin comprise, jour entier).
    /// </summary>
    public class DateFilter : Filter
    {
        public DateComplexe Date = new DateComplexe();

        public DateFilter(string Name) : base(Name)
        {
        }

        public override bool HaveActiveFilter()
        {
            return Date != null && Date.Definie;
        }

        public override void IncludeAll()
        {
            Date = new DateComplexe();
        }

        public override void ExcludeAll()
        {
            // Does the same reset as IncludeAll: an unbounded period has Definie false, so the
            // filter becomes inactive.
            Date = new DateComplexe();
        }

        public override string GetSQL(string Champ)
        {
            if (!HaveActiveFilter()) return "";
            // For a relative period these values come from today; a Mois period with Decalage -1
            // gives the first and last day of the previous month.
            DateTime Debut = Date.CalculDateDebut(), Fin = Date.CalculDateFin();
            string Sql = "";
            if (Debut > DateTime.MinValue)
                Sql = string.Format("{0} >= '{1}'", Champ, StringSQL.FormatSQLDate(Debut));
            // Comparing dates avoids calling MaxValue.AddDays(1), which would throw. The bound is
            // the next midnight, so the whole last day matches; for example, Fin on the 31st at
            // 14:00 gives < the 1st.
            if (Fin.Date < DateTime.MaxValue.Date)
                Sql += (Sql == "" ? "" : " AND ") + string.Format("{0} < '{1}'", Champ, StringSQL.FormatSQLDate(Fin.Date.AddDays(1)));
            return Sql == "" ? "" : "(" + Sql + ")";
        }

        internal override void Write(XmlElement Element)
        {
            DateComplexePeriode p = Date as DateComplexePeriode;
            if (p != null)
            {
                Element.SetAttribute("Periode", p.Periode.ToString());
                Element.SetAttribute("Decalage", p.Decalage.ToString(CultureInfo.InvariantCulture));
            }
            if (Date.Debut.HasValue) Element.SetAttribute("Debut", Date.Debut.Value.ToString("s", CultureInfo.InvariantCulture));
            if (Date.Fin.HasValue) Element.SetAttribute("Fin", Date.Fin.Value.ToString("s", CultureInfo.InvariantCulture));
        }

        internal override void Read(XmlElement Element)
        {
            // A Periode attribute marks a relative period, and Debut or Fin read after it make
            // that period absolute. An unknown period name makes Enum.Parse throw.
            if (Element.HasAttribute("Periode"))
                Date = new DateComplexePeriode
                {
                    Periode = (DateComplexePeriode.TypePeriode)Enum.Parse(typeof(DateComplexePeriode.TypePeriode), Element.GetAttribute("Periode")),
                    Decalage = Element.HasAttribute("Decalage") ? int.Parse(Element.GetAttribute("Decalage"), CultureInfo.InvariantCulture) : 0
                };
            else
                Date = new DateComplexe();
            if (Element.HasAttribute("Debut")) Date.Debut = DateTime.Parse(Element.GetAttribute("Debut"), CultureInfo.InvariantCulture);
            if (Element.HasAttribute("Fin")) Date.Fin = DateTime.Parse(Element.GetAttribute("Fin"), CultureInfo.InvariantCulture);
        }
    }
}
