namespace RepCommon
{
    /// <summary>
    /// Type d'une vente (colonne ligvte.typevente).
    /// </summary>
    public enum TTypeVente
    {
        Vente = 0,
        VENTE = Vente,
        Normal = Vente,
        Standard = Vente,
        Avoir = 1,
        Fermee = 2,
        Vente_N_Type = 3
    }
}
