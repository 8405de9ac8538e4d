using System.Collections.Generic;

namespace CustomReports.Data
{
    /// <summary>Données d'une édition (pour un identifiant, ou pour tous) : l'en-tête et chaque groupe.</summary>
    public class CustomReportData
    {
        public CustomReportDataGroup Headers = new CustomReportDataGroup();
        public readonly List<CustomReportDataGroup> Groups = new List<CustomReportDataGroup>();
    }
}
