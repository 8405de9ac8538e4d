/*
 * One promotion group as loaded from a promogroup row, with its units. PvMoinsChere and PvDernier
 * are filled only by PromoEncours.Remise, which may also overwrite Pourcentage.
 */
using System.Collections.Generic;

namespace GestionVte.Lot.GestionPromo
{
    sealed class PromoGroup
    {
        public decimal Pourcentage = 0;
        public decimal PvFixe = 0;
        public bool IsFixe = false;
        public bool VteRFS = false;
        public bool Solde = false;
        public bool IsNonLimite = false;
        public bool IsDernier = false;
        public bool IsRoundEuro = false;
        public decimal PvMoinsChere = 0;
        public decimal PvDernier = 0;
        public List<PromoUnite> PromoUnites = new List<PromoUnite>();
        public string Libelle = "";
        public string No_PromoGroup = "";

        public PromoGroup()
        {

        }

    }
}
