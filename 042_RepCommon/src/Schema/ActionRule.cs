namespace RepCommon
{
    /// <summary>
    /// Action d'une clé étrangère quand la ligne visée est supprimée (pg_constraint.confdeltype : a, r, c, n, d).
    /// </summary>
    public enum ActionRule
    {
        NoAction = 0,
        Restrict = 1,
        Cascade = 2,
        SetNull = 3,
        SetDefault = 4
    }
}
