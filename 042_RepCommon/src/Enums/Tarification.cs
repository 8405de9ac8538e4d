namespace RepCommon
{
    /// <summary>
    /// Tarif d'un magasin (A à F) ou mode de calcul du prix d'un mouvement.
    /// </summary>
    public enum Tarification
    {
        A = 0,
        B = 1,
        C = 2,
        D = 3,
        E = 4,
        F = 5,
        Aucune = 6,
        AUCUNE = Aucune,
        Normal = 7,
        Constant = 8,
        Pondere = 9,
        PrixFictif = 10
    }
}
