using System;

namespace Filters.Data
{
    /// <summary>
    /// Période relative à aujourd'hui : le jour, la semaine (du lundi), le mois ou l'année en
    /// cours, décalé de Decalage périodes (-1 : la précédente). Fixer les dates la rend absolue.
    /// </summary>
    [Serializable]
    public class DateComplexePeriode : DateComplexe
    {
        public enum TypePeriode { Jour, Semaine, Mois, Annee }

        public TypePeriode Periode = TypePeriode.Jour;
        public int Decalage;

        public override bool Definie { get { return true; } }

        public override DateTime CalculDateDebut()
        {
            if (Debut.HasValue || Fin.HasValue) return base.CalculDateDebut();
            DateTime j = DateTime.Today;
            switch (Periode)
            {
                case TypePeriode.Semaine: return j.AddDays(-(((int)j.DayOfWeek + 6) % 7) + 7 * Decalage);
                case TypePeriode.Mois: return new DateTime(j.Year, j.Month, 1).AddMonths(Decalage);
                case TypePeriode.Annee: return new DateTime(j.Year + Decalage, 1, 1);
                default: return j.AddDays(Decalage);
            }
        }

        public override DateTime CalculDateFin()
        {
            if (Debut.HasValue || Fin.HasValue) return base.CalculDateFin();
            DateTime d = CalculDateDebut();
            switch (Periode)
            {
                case TypePeriode.Semaine: return d.AddDays(6);
                case TypePeriode.Mois: return d.AddMonths(1).AddDays(-1);
                case TypePeriode.Annee: return d.AddYears(1).AddDays(-1);
                default: return d;
            }
        }
    }
}
