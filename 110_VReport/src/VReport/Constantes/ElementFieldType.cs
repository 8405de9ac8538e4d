namespace VReport.Constantes
{
    /// <summary>
    /// Type d'un champ d'édition : il décide de la mise en forme de ses valeurs.
    /// </summary>
    public enum ElementFieldType
    {
        ftDef = 0,
        Text = 0,
        ftCurrency = 1,
        Money = 1,
        Code = 2,
        Date = 3,
        DateTime = 4,
        Time = 5,
    }
}
