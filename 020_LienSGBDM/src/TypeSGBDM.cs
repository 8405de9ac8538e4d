namespace LienSGBDM
{
    /// <summary>
    /// Types de SGBD pris en charge
    /// </summary>
    public enum TypeSGBDM
    {
        /// <summary>
        /// The explicit values fix each engine's number, so existing entries must keep them.
        /// </summary>
        SqlServer = 0,
        Oracle10 = 1,
        MySQL5 = 2,
        PostgreSql8 = 3
    }
}
