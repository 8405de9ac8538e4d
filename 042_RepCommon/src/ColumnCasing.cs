namespace RepCommon
{
    /// <summary>
    /// Écriture des valeurs d'une colonne de liste.
    /// </summary>
    public enum ColumnCasing
    {
        /// <summary>La valeur telle quelle.</summary>
        All = 0,
        /// <summary>Capitales.</summary>
        EN_MAJUSCULE = 1,
        UPPER_CASE = 1,
        /// <summary>Chaque mot avec une majuscule.</summary>
        CamelCase = 2,
        /// <summary>Libellé : première lettre en majuscule, le reste en minuscules.</summary>
        Style = 3,
        /// <summary>Libellé lu en base (comme Style).</summary>
        DBStyle = 3,
        /// <summary>Nombre entier.</summary>
        Entier = 4,
        /// <summary>Nombre décimal, au nombre de décimales de l'utilisateur.</summary>
        Decimalcomma = 5,
        /// <summary>Montant, au nombre de décimales de l'utilisateur.</summary>
        MONETAIRE = 6,
        /// <summary>Quantité métrique : jusqu'à 4 décimales, sans zéros inutiles.</summary>
        StringMetrique = 7
    }
}
