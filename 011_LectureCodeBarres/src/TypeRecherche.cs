namespace LectureCodeBarres
{
    /// <summary>
    /// DE quoi on recherche
    /// </summary>
    public enum TypeRecherche
    {
        /// <summary>
        /// Toute sends the code with no type prefix.
        /// </summary>
        Toute,
        Article,
        Client,
        Bon,
        MajMouvement
    }
}
