namespace RepCommon
{
    /// <summary>
    /// Type d'un code barres (colonne code.type).
    /// </summary>
    public enum TTypeDeCode
    {
        ARTICLE = 0,
        Ean13 = ARTICLE,
        EAN13 = ARTICLE,
        EAN13_RefInterne = ARTICLE,
        SupUCC = 1,
        CodeBarre = 2,
        Bon = CodeBarre,
        CodeBarres_Bon = CodeBarre,
        CarteFidelite = 3,
        CodeBarres_Cartes = CarteFidelite,
        CodeBarres_Membre = 4,
        GS1_128 = 5,
        EAN128_Extend = 6,
        EAN133_BarcodeType1 = 7,
        CodeBar_SuperCodeCarteUniquement = 8,
        CartePrePayee = 11
    }
}
