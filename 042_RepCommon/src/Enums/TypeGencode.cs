namespace RepCommon
{
    /// <summary>
    /// Type d'un gencod d'article (colonne code.type, cf. TTypeDeCode).
    /// </summary>
    public enum TypeGencode
    {
        EAN13 = 1,
        EAN8DorvoRix = 9
    }
}
