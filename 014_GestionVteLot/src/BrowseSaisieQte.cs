namespace GestionVte.Lot
{
    /// <summary>
    /// Saisie des lots par quantité : calcul des prix d'achat d'un lot.
    /// </summary>
    public partial class BrowseSaisieQte
    {
        /// <summary>
        /// Prix d'achat hors charges d'un lot de Qte unités : Qte fois la somme de ses composants (Pa_HC × quantité
        /// par unité), ce que le transfert sort du stock des composants pour un lot.
        /// </summary>
        public static decimal CalculQtePa_HC(DonneeSaisieQte Donnee, int Qte, bool Quantitatif)
        {
            decimal Total = 0;
            foreach (DonneeArticle Article in Donnee.DonneeArticle) Total += Article.Pa_HC * Article.Qte;
            return Total * Qte;
        }

        /// <summary>
        /// Prix d'achat moyen pondéré d'un lot de Qte unités, de même à partir des Pa des composants.
        /// </summary>
        public static decimal CalculQtePamp(DonneeSaisieQte Donnee, int Qte, bool Quantitatif)
        {
            decimal Total = 0;
            foreach (DonneeArticle Article in Donnee.DonneeArticle) Total += Article.Pa * Article.Qte;
            return Total * Qte;
        }
    }
}
