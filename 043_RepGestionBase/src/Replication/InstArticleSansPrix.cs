// Utilisé par MetierInventaire (norteRo).
namespace RepGestionBase.Replication
{
    /// <summary>
    /// L'article (modèle, magasin, taille) : repris s'il existe, sinon créé sans prix (pas de reprise des prix d'un
    /// article voisin, contrairement à InstArticle(critmod, magasin, taille)). Un champ no_article à MagicNumber
    /// ajouté à Fields désigne cet article : sa clé (reprise ou créée) est donnée à ce MagicNumber.
    /// </summary>
    public class InstArticleSansPrix : InstArticle
    {
        public InstArticleSansPrix(string No_Critmod, string No_Magasin, string No_LibTaille)
            : base(new Field("no_critmod", No_Critmod), new Field("no_magasin", No_Magasin), new Field("no_libtaille", No_LibTaille))
        {
        }

        protected override int Ecrire(ContexteApplication Contexte)
        {
            MagicField Cle = Fields.Find(F => F is MagicField && string.Equals(F.Name.Trim(), NoInterneColonne, System.StringComparison.OrdinalIgnoreCase)) as MagicField;
            if (Cle != null && Cle.GetMagicNumber() != null) MagicNumber = Cle.GetMagicNumber();
            return base.Ecrire(Contexte);
        }
    }
}
