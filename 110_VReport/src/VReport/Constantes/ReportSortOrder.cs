/*
 * Sort direction; each direction has two names sharing one value.
 */
namespace VReport.Constantes
{
    public enum ReportSortOrder
    {
        soAscent = 0,
        Ascending = 0,
        soDescent = 1,
        Descending = 1
    }
}
