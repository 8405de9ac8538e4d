namespace VReport.Constantes
{
    public enum ReportSortOrder
    {
        soAscent,
        soDescent
    }
}
