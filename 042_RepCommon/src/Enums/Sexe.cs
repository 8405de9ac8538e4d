namespace RepCommon
{
    /// <summary>
    /// Sexe d'un membre (colonne membre.sexe) ; la description donne le libellé.
    /// </summary>
    public enum Sexe
    {
        [System.ComponentModel.Description("Indéfini")] Indefini = 0,
        NSPP = Indefini,
        [System.ComponentModel.Description("Homme")] Homme = 1,
        Masculin = Homme,
        Monsieur = Homme,
        fmMale = Homme,
        [System.ComponentModel.Description("Femme")] Femme = 2,
        Feminin = Femme,
        Madame = Femme
    }
}
