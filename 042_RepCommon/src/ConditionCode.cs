namespace RepCommon
{
    /// <summary>
    /// Conditions SQL sur le type d'un code (table code, sous l'alias donné) selon ce qu'il désigne (cf. TTypeDeCode).
    /// </summary>
    public static class ConditionCode
    {
        private static string Types(string Alias, params TTypeDeCode[] Types)
        {
            var Conditions = new string[Types.Length];
            for (int i = 0; i < Types.Length; i++) Conditions[i] = string.Format("{0}.type = {1}", Alias, (int)Types[i]);
            return "(" + string.Join(" OR ", Conditions) + ")";
        }

        /// <summary>
        /// Codes d'articles : référence interne, EAN13, UPC, gencods doublons (9) et étendus.
        /// </summary>
        public static string RetourWhereArticle(string Alias)
        {
            return string.Format("({0}.type <= {1} OR {0}.type = {2} OR {0}.type = {3})", Alias, (int)TTypeDeCode.SupUCC, (int)TypeGencode.EAN8DorvoRix, (int)TTypeDeCode.EAN128_Extend);
        }

        /// <summary>
        /// Codes de cartes de fidélité (clients) : types 3, 4 et 8, la liste « '3','4','8' » de TacheFidelisa. Un code
        /// d'une carte prépayée (cp_carte) n'en est pas un.
        /// </summary>
        public static string RetourWhereClient(string Alias)
        {
            return string.Format("({0} AND NOT EXISTS (SELECT 1 FROM cp_carte AS cpc WHERE cpc.no_code = {1}.no_code))",
                Types(Alias, TTypeDeCode.ARTICLE, TTypeDeCode.CodeBarres_Cartes, TTypeDeCode.CodeBar_SuperCodeCarteUniquement), Alias);
        }

        public static string RetourWhereBon(string Alias)
        {
            return Types(Alias, TTypeDeCode.Bon);
        }

        public static string RetourWhereVendeur(string Alias)
        {
            return Types(Alias, TTypeDeCode.Vendeur);
        }

        /// <summary>
        /// Codes de cartes prépayées (cartes internes).
        /// </summary>
        public static string RetourWhereCarteInterne(string Alias)
        {
            return Types(Alias, TTypeDeCode.GS1_128);
        }
    }
}
