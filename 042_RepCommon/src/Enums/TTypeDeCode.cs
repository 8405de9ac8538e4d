namespace RepCommon
{
    /// <summary>
    /// Type d'un code barres (colonne code.type). Articles : 0 (référence interne), 1 (EAN13), 2 (UPC sans clé),
    /// 9 et 10 ; cartes de fidélité : 3, 4 et 8 ; bons : 5 ; cartes prépayées : 11 (GS1-128) ; vendeurs : 12.
    /// </summary>
    public enum TTypeDeCode
    {
        EAN13_RefInterne = 0,
        ARTICLE = 1,
        EAN13 = ARTICLE,
        Ean13 = ARTICLE,
        SupUCC = 2,
        CarteFidelite = 3,
        CodeBarres_Cartes = 4,
        CodeBarre = 5,
        Bon = CodeBarre,
        CodeBarres_Bon = CodeBarre,
        CodeBarres_Membre = 6,
        EAN133_BarcodeType1 = 7,
        CodeBar_SuperCodeCarteUniquement = 8,
        EAN128_Extend = 10,
        GS1_128 = 11,
        Vendeur = 12
    }
}
