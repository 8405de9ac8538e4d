using System.ComponentModel;

namespace RepCommon
{
    /// <summary>
    /// Sexe d'un membre (colonne membre.sexe) ; la description donne le libellé. Les noms d'une même valeur portent
    /// tous la même description, le nom rendu pour une valeur pouvant être n'importe lequel d'entre eux.
    /// </summary>
    public enum Sexe
    {
        [Description("Indéfini")] Indefini = 0,
        [Description("Indéfini")] NSPP = Indefini,
        [Description("Homme")] Homme = 1,
        [Description("Homme")] Masculin = Homme,
        [Description("Homme")] Monsieur = Homme,
        [Description("Homme")] fmMale = Homme,
        [Description("Femme")] Femme = 2,
        [Description("Femme")] Feminin = Femme,
        [Description("Femme")] Madame = Femme
    }
}
