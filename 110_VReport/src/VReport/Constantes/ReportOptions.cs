using System;

namespace VReport.Constantes
{
    /// <summary>
    /// Options d'un rapport (VReport.Options). groupPage : une page par ligne du premier niveau ;
    /// SubGroupLevels : les lignes des niveaux suivants sont décalées sous leur parent ;
    /// NoWatermarkIfEmptyReport / NoChecksumIfEmptyReport : pas de filigrane « aucune donnée » /
    /// pas d'empreinte en pied de page quand le rapport est vide. Les autres options disent au
    /// poste quels filtres proposer (retours, filtres d'autres utilisateurs) et si une page HTML
    /// est publiée pour un rapport vide.
    /// </summary>
    [Flags]
    public enum ReportOptions
    {
        None = 0,
        groupPage = 1,
        NoWatermarkIfEmptyReport = 2,
        SubGroupLevels = 4,
        CanFilterRetours = 8,
        NoChecksumIfEmptyReport = 16,
        OtherUserFilters = 32,
        NoHtmlPageIfEmptyReport = 64,
    }
}
