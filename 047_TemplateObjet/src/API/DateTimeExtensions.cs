using System;

namespace TemplateObjet.API
{
    /// <summary>Calculs de dates de période (facturation périodique).</summary>
    public static class DateTimeExtensions
    {
        /// <summary>Dernier jour DoW strictement avant la date (à minuit) : une semaine déjà close.</summary>
        public static DateTime GetPrevDateForDay(this DateTime Date, DayOfWeek DoW)
        {
            int ecart = ((int)Date.DayOfWeek - (int)DoW + 7) % 7;
            return Date.Date.AddDays(-(ecart == 0 ? 7 : ecart));
        }

        /// <summary>Premier jour du mois de la date, à minuit.</summary>
        public static DateTime FirstDayOfMonth(this DateTime Date)
        {
            return new DateTime(Date.Year, Date.Month, 1, 0, 0, 0, Date.Kind);
        }
    }
}
