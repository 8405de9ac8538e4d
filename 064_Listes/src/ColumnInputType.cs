namespace Listes
{
    /// <summary>
    /// Contrôle de saisie d'une colonne : sa place dans les ControlSaisies de la liste
    /// (AUCUN : colonne non saisissable).
    /// </summary>
    public enum ColumnInputType
    {
        AUCUN = -1,
        NUMERIQUE = 0
    }
}
