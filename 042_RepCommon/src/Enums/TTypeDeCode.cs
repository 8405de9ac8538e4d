namespace RepCommon
{
    /// <summary>
    /// Type d'un code barres (colonne code.type). Articles : 0 (référence interne), 1 (EAN13), 2 (UPC sans clé),
    /// 9 et 10 ; cartes de fidélité : 3 (ARTICLE, les codes de cartes qu'importe TacheImportClient), 4 et 8 (« '3','4','8' »
    /// de TacheFidelisa) ; bons : 5 ; cartes prépayées : 11 (GS1-128, « c.type = 11 » de la
    /// recherche d'une carte par son code), que PCode écrit sous le nom CarteFidelite ; vendeurs : 12.
    /// </summary>
    public enum TTypeDeCode
    {
        EAN13_RefInterne = 0,
        EAN13 = 1,
        Ean13 = EAN13,
        SupUCC = 2,
        ARTICLE = 3,
        CodeBarres_Cartes = 4,
        CodeBarre = 5,
        Bon = CodeBarre,
        CodeBarres_Bon = CodeBarre,
        CodeBarres_Membre = 6,
        EAN133_BarcodeType1 = 7,
        CodeBar_SuperCodeCarteUniquement = 8,
        EAN128_Extend = 10,
        GS1_128 = 11,
        CarteFidelite = GS1_128,
        Vendeur = 12
    }
}
