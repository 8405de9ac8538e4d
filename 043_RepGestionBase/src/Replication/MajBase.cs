namespace RepGestionBase.Replication
{
    /// <summary>
    /// État de report d'une saisie en base (colonne maj).
    /// </summary>
    public enum MajBase
    {
        NonMisAjour = 0,
        MiseAJourSansErreur = 1,
        EnErreur = 2
    }
}
