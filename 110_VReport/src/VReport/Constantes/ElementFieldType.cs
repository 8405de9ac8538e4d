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
        /// <summary>Date ramenée à sa quinzaine.</summary>
        DateQuinzaine = 6,
        /// <summary>Heure au format ISO (HH:mm:ss).</summary>
        TimeISO = 7,
        /// <summary>Identifiant d'une séquence de photos.</summary>
        Photo = 8,
        /// <summary>Champ technique, jamais affiché.</summary>
        System = 9,
    }
}
