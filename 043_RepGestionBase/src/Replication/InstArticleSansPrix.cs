// Écrit par norte2 (norteRo), faute de l'avoir sur main : MetierInventaire en a besoin. À reprendre par sql2 (RepGestionBase).
namespace RepGestionBase.Replication
{
    /// <summary>
    /// L'article (modèle, magasin, taille) : repris s'il existe, sinon créé sans prix (pas de reprise des prix d'un
    /// article voisin, contrairement à InstArticle(critmod, magasin, taille)).
    /// </summary>
    public class InstArticleSansPrix : InstArticle
    {
        public InstArticleSansPrix(string No_Critmod, string No_Magasin, string No_LibTaille)
            : base(new Field("no_critmod", No_Critmod), new Field("no_magasin", No_Magasin), new Field("no_libtaille", No_LibTaille))
        {
        }
    }
}
