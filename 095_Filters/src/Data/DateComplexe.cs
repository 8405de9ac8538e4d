using System;

namespace Filters.Data
{
    /// <summary>
    /// Période d'un filtre de dates : bornes fixes (Debut, Fin, la fin comprise). Sans borne, la
    /// période est ouverte de ce côté ; sans aucune, elle ne filtre rien.
    /// </summary>
    [Serializable]
    public class DateComplexe
    {
        public DateTime? Debut;
        public DateTime? Fin;

        /// <summary>Vrai : la période restreint les dates.</summary>
        public virtual bool Definie { get { return Debut.HasValue || Fin.HasValue; } }

        /// <summary>Fixe les deux bornes.</summary>
        public void DefinirDates(DateTime Debut, DateTime Fin)
        {
            this.Debut = Debut;
            this.Fin = Fin;
        }

        /// <summary>Premier instant de la période (DateTime.MinValue si elle est ouverte).</summary>
        public virtual DateTime CalculDateDebut()
        {
            return Debut ?? DateTime.MinValue;
        }

        /// <summary>Dernier jour de la période (DateTime.MaxValue si elle est ouverte).</summary>
        public virtual DateTime CalculDateFin()
        {
            return Fin ?? DateTime.MaxValue;
        }
    }
}
