namespace RepGestionBase.Utilitaire
{
    /// <summary>
    /// Nature d'une ligne de journal, de la moins à la plus grave ; les noms synonymes ont la même valeur.
    /// Les titres valent moins que les informations : ils ne comptent pas dans le niveau d'erreur d'un journal.
    /// </summary>
    public enum Typeligne
    {
        Entete = -1,
        Titre = -1,
        Information = 0,
        Info = 0,
        Normal = 0,
        NORMAL = 0,
        Log = 0,
        Ecriture = 0,
        AharmoniserAvecLog = 0,
        Warning = 1,
        Avertissement = 1,
        Attention = 1,
        Anomalie = 1,
        Erreur = 2,
        Error = 2,
        erreur = 2,
        AvecErreurs = 2,
        Critique = 3,
        Fatale = 3
    }
}
