namespace RepCommon
{
    /// <summary>
    /// Nature d'une ligne de journal applicatif (colonne type de lignelogapplicatif) : Data, une ligne de données.
    /// </summary>
    public enum TypeItemLog
    {
        Data = 0
    }
}
