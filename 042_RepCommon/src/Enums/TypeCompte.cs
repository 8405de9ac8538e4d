namespace RepCommon
{
    /// <summary>
    /// Type de compte : bit 0 de familleclient.flag.
    /// </summary>
    public enum TypeCompte
    {
        Client = 0,
        Reglement = 1,
        fmCheque = 1
    }
}
