namespace RepCommon
{
    /// <summary>
    /// Type d'une pièce de réapprovisionnement (colonne entmvt.flag_type).
    /// </summary>
    public enum TypeReappro
    {
        Facture = 0,
        Avoir = 1,
        Economat = 2,
        VenteExterne = 3,
        BonSortie = 4,
        QuantiteALivrer = 5,
        FactureMarchandises = 6
    }
}
