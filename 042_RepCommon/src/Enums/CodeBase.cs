namespace RepCommon
{
    /// <summary>
    /// Genres de codes-barres des articles (colonne code.type) : l'EAN13 est le type article de TTypeDeCode,
    /// l'EAN8 prend le type 9 que TTypeDeCode laisse libre.
    /// </summary>
    public static class CodeBase
    {
        public enum EGenreCode : byte
        {
            EAN13 = TTypeDeCode.EAN13,
            EAN8 = 9
        }
    }
}
