namespace VReport.Constantes
{
    /// <summary>
    /// Calcul d'un élément sur un regroupement : None, valeur ligne à ligne ; Agregate, agrégat
    /// (SUM, COUNT...) calculé sur tout le regroupement ; MinimalAggregate, agrégat calculé sur le
    /// plus petit regroupement (la ligne de niveau).
    /// </summary>
    public enum VReportAgregatMode
    {
        None = 0,
        Agregate = 1,
        MinimalAggregate = 2,
    }
}
