namespace GestionVte.Lot
{
    /// <summary>
    /// Un composant d'un lot : l'article (magasin, critère, taille), Qte unités par lot, ses prix d'achat et de vente.
    /// </summary>
    public class DonneeArticle
    {
        public string No_Magasin = "";
        public string No_Article = "";
        public string No_CritMod = "";
        public string No_LibTaille = "";
        public int Qte;
        public decimal Pa;
        public decimal Pa_HC;
        public decimal Pv;
    }
}
