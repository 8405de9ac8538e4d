namespace RepCommon
{
    /// <summary>
    /// Type de client : bits 1 à 4 (masque 30) de familleclient.flag.
    /// </summary>
    public enum TypeClient
    {
        Aucun = 0,
        fmPhysique = 2,
        Physique = 2,
        fmMorale = 4,
        Morale = 4
    }
}
