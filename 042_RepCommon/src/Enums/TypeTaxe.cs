namespace RepCommon
{
    /// <summary>
    /// Type de taxe (colonne taxe.ordre) : 1 la taxe principale (TVA normale, taxe1 des prix), 10 la seconde (TVA réduite,
    /// restauration, taxe2), comme « ordre = 1 » et « ordre = 10 » des requêtes. Le HT et le TTC d'un prix se calculent
    /// par la même taxe principale (Tva_0 = Tva_1).
    /// </summary>
    public enum TypeTaxe
    {
        Tva_1 = 1,
        Tva_0 = Tva_1,
        TVA = Tva_1,
        Normale = Tva_1,
        Type_HT = Tva_1,
        TVA2 = 10,
        Restauration = TVA2,
        Type_TTC = TVA2
    }
}
