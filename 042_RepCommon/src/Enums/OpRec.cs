namespace RepCommon
{
    /// <summary>
    /// Nature d'une réception (colonne flag de entmvt) : normale, avoir, substitution.
    /// </summary>
    public enum OpRec
    {
        Normal = 0,
        Avoir = 1,
        Substitution = 2
    }
}
