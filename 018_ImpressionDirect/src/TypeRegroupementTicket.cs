namespace ImpressionDirect
{
    /// <summary>
    /// Regroupement des lignes du ticket.
    /// </summary>
    public enum TypeRegroupementTicket
    {
        Aucun = 0,
        AucuneRegroupement = 0,
        Marque = 1,
        RFS = 2,
    }
}
