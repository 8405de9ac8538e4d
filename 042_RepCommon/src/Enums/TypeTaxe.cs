namespace RepCommon
{
    /// <summary>
    /// Type de taxe (colonne taxe.type) : la taxe 1 est la TVA normale, la 2 la TVA réduite (restauration) ; HT/TTC.
    /// </summary>
    public enum TypeTaxe
    {
        Tva_0 = 0,
        TVA = Tva_0,
        Normale = Tva_0,
        Type_HT = Tva_0,
        Tva_1 = 1,
        TVA2 = Tva_1,
        Restauration = Tva_1,
        Type_TTC = Tva_1
    }
}
