namespace RepMetier
{
    /// <summary>
    /// Accès d'une table ou d'une colonne d'un objet métier : ni lue ni écrite (NA), lue (Read / RO), écrite
    /// (Write, lue aussi), lue et écrite (ReadWrite / RW).
    /// </summary>
    public enum TypeRW
    {
        NA = 0,
        None = 0,
        Read = 1,
        RO = 1,
        Write = 3,
        ReadWrite = 3,
        RW = 3,
        /// <summary>Lue, et écrite seulement quand la ligne est créée (jamais mise à jour).</summary>
        Insertion = 5
    }

    /// <summary>
    /// Écriture des lignes d'une table fille : une à une (Simple), ou toutes réécrites (Multiple : les lignes
    /// existantes de la mère sont supprimées puis celles gardées réinsérées, comme pour une table de liaison).
    /// </summary>
    public enum TypeInsWrite
    {
        Simple = 0,
        Write = 0,
        Multiple = 1,
        /// <summary>Lignes insérées ou supprimées, jamais mises à jour : réécrites comme Multiple.</summary>
        InsDel = 1
    }
}
