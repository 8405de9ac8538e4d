namespace mellaNia
{
    /// <summary>
    /// Numéros des erreurs codées (UEG_Exception) des importations de fichiers : une ligne qui en lève une est
    /// rejetée et compte comme erreur de lecture (Extracteur.CptError).
    /// </summary>
    public enum ErrorIntegration
    {
        /// <summary>Champ obligatoire absent de la disposition ou vide (argument : le champ).</summary>
        EF_ChampObligatoireVide = 0x03400001,
        /// <summary>Code de sous-famille plus long que la colonne du mappage.</summary>
        EF_SousFamilleTrop = 0x03400002
    }
}
