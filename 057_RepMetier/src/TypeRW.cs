namespace RepMetier
{
    /// <summary>
    /// Accès d'une table ou d'une colonne d'un objet métier : ni lue ni écrite (NA / None), lue (Read / RO / Lecture),
    /// lue et écrite (Write / ReadWrite / RW / Ecriture / Insert), lue et écrite seulement quand la ligne est créée
    /// (Insertion).
    /// </summary>
    public enum TypeRW
    {
        NA = 0,
        None = 0,
        Read = 1,
        RO = 1,
        Lecture = 1,
        Write = 3,
        ReadWrite = 3,
        RW = 3,
        Ecriture = 3,
        Insert = 3,
        Insertion = 5
    }

    /// <summary>
    /// Écriture des lignes d'une table fille : une à une (Simple / Write), ou toutes réécrites (Multiple / InsDel : les
    /// lignes existantes de la mère sont supprimées puis celles gardées réinsérées, comme pour une table de liaison), ou
    /// mises à jour (MAJ : une ligne à créer qui existe déjà avec les mêmes valeurs est reprise au lieu d'être insérée).
    /// </summary>
    public enum TypeInsWrite
    {
        Simple = 0,
        Write = 0,
        Multiple = 1,
        InsDel = 1,
        MAJ = 2
    }
}
