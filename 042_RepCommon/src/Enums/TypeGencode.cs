namespace RepCommon
{
    /// <summary>
    /// Type d'un gencod d'article (colonne code.type).
    /// </summary>
    public enum TypeGencode
    {
        EAN13 = 0,
        EAN8DorvoRix = 9
    }
}
