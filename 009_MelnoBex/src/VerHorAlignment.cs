namespace MelnoBex
{
    /// <summary>
    /// Disposition de deux boutons : l'un sur l'autre ou côte à côte.
    /// </summary>
    public enum VerHorAlignment
    {
        Verticale,
        Horizontale
    }
}
