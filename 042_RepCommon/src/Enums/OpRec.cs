namespace RepCommon
{
    /// <summary>
    /// Nature d'une réception (colonne flag de son entête) : normale, avoir ou substitution.
    /// </summary>
    public enum OpRec
    {
        Normal = 0,
        Avoir = 1,
        Substitution = 2
    }
}
