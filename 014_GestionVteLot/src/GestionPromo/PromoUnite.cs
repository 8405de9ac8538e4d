/*
 * One requirement of a promotion group: Qte pieces, 1 by default, drawn from a set of model
 * criterion numbers or sub-family numbers. Promo builds both queries for each unit and fills the
 * sets from their results. Recolte then tests details against the sets by exact key.
 */
using System.Collections.Generic;

namespace GestionVte.Lot.GestionPromo
{
    sealed class PromoUnite
    {
        public readonly PromoGroup Parent;
        internal string RequeteArticle = "";
        internal string RequeteRFS = "";
        public int Qte = 1;
        public string No_PromoUnite = "";

        public PromoUnite()
        {

        }

        public PromoUnite(PromoGroup Parent)
        {

            this.Parent = Parent;
        }

        private Dictionary<string, bool> _Modeles = new Dictionary<string, bool>();
        private Dictionary<string, bool> _SousFamille = new Dictionary<string, bool>();



        public bool ExisteModele(string No_Modele)
        {
            return _Modeles.ContainsKey(No_Modele);
        }

        public bool ExisteRFS(string No_Modele) 
        {
            return _SousFamille.ContainsKey(No_Modele);        
        }


        /// <summary>
        /// Repeated numbers from the query are ignored, so each number is stored once.
        /// </summary>
        internal void AddModeles(string No_Modele)
        {
            if (!_Modeles.ContainsKey(No_Modele))
            {
                _Modeles.Add(No_Modele, true);
            }
        }

        internal void AddSousFamille(string No_SousFamille)
        {
            if (!_SousFamille.ContainsKey(No_SousFamille))
            {
                _SousFamille.Add(No_SousFamille, true);
            }
        }
    }
}
