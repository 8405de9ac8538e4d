namespace RepCommon
{
    /// <summary>
    /// Nature d'un objet du schéma. Standard est l'autre nom de Table.
    /// </summary>
    public enum TypeTable
    {
        Table = 0,
        Standard = 0,
        Vue = 1,
        View = 1
    }
}
