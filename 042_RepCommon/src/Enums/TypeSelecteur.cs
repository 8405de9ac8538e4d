/*
 * Card selector types stored in selecteur.type, 0 to 10. Pourcent, Montant and Cadeau each have
 * alias names that share their value.
 */
namespace RepCommon
{
    /// <summary>
    /// Type d'un sélecteur de carte (colonne selecteur.type).
    /// </summary>
    public enum TypeSelecteur
    {
        Aucun = 0,
        Pourcent = 1,
        PourCent = Pourcent,
        Pourcentage = Pourcent,
        Montant = 2,
        MontantFixe = Montant,
        Cadeau = 3,
        Cadeaux = Cadeau,
        Article = 4,
        ArticleAchat = 5,
        Remplacement = 6,
        Unitaire = 7,
        Arrondi = 8,
        Commercial = 9,
        SeuilFidelisaCadeaux = 10
    }
}
