namespace RepCommon
{
    /// <summary>
    /// Conditions SQL sur la colonne type de la table code, selon ce que le code désigne
    /// (valeurs de TTypeDeCode) ; Alias est l'alias de la table code dans la requête.
    /// </summary>
    public static class ConditionCode
    {
        private static string Where(string Alias, params TTypeDeCode[] Types)
        {
            string[] Valeurs = new string[Types.Length];
            for (int i = 0; i < Types.Length; i++) Valeurs[i] = ((int)Types[i]).ToString();
            return string.Format("{0}.type IN({1})", Alias, string.Join(",", Valeurs));
        }

        /// <summary>Codes d'article (EAN13, UCC, GS1-128 et ses extensions)</summary>
        public static string RetourWhereArticle(string Alias)
        {
            return Where(Alias, TTypeDeCode.ARTICLE, TTypeDeCode.SupUCC, TTypeDeCode.GS1_128, TTypeDeCode.EAN128_Extend, TTypeDeCode.EAN133_BarcodeType1);
        }

        /// <summary>Codes barres de bons (et des codes internes)</summary>
        public static string RetourWhereBon(string Alias)
        {
            return Where(Alias, TTypeDeCode.CodeBarres_Bon);
        }

        /// <summary>Codes de vendeurs : codes barres internes</summary>
        public static string RetourWhereVendeur(string Alias)
        {
            return Where(Alias, TTypeDeCode.CodeBarre);
        }

        /// <summary>Codes de clients : cartes de fidélité, cartes membres, cartes prépayées</summary>
        public static string RetourWhereClient(string Alias)
        {
            return Where(Alias, TTypeDeCode.CarteFidelite, TTypeDeCode.CodeBarres_Membre, TTypeDeCode.CodeBar_SuperCodeCarteUniquement, TTypeDeCode.CartePrePayee);
        }

        /// <summary>Cartes internes (prépayées) seulement</summary>
        public static string RetourWhereCarteInterne(string Alias)
        {
            return Where(Alias, TTypeDeCode.CartePrePayee);
        }
    }
}
