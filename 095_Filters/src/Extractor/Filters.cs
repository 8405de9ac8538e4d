namespace Filters.Extractor
{
    /// <summary>
    /// Réglages communs des filtres.
    /// </summary>
    public static class Filters
    {
        /// <summary>
        /// Lignes en quarantaine (supprimées, colonne quarantaine non nulle) des tables filtrées :
        /// écartées (Exclude, par défaut), gardées (Include) ou seules gardées (Only).
        /// </summary>
        public enum QuarantineState { Exclude, Include, Only }
    }
}
