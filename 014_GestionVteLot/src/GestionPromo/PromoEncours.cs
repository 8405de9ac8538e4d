/*
 * Holds one candidate application of a promotion group: the details picked for its units, their
 * summed price and their cheapest price, from which Remise derives the discount. Reading Remise
 * also writes PvMoinsChere, PvDernier and, for fixed groups, Pourcentage onto the shared
 * PromoGroup, so the latest read decides what the spreading code in Promo uses.
 */
using System;
using System.Collections.Generic;
using Parametre;

namespace GestionVte.Lot.GestionPromo
{
    sealed class PromoEncours
    {
        public readonly PromoGroup PromoGroup;


        private decimal _TotalBonus = 0;
        private decimal _MoinsChere;
        public PromoEncours()
        {

        }

        public PromoEncours(PromoGroup PromoGroup)
        {

            this.PromoGroup = PromoGroup;
        }

        internal List<PossibiliteGroup.Indice> Indices = new List<PossibiliteGroup.Indice>();

        public void AddIndice(PossibiliteGroup.Indice[] Indices)
        {
            // The minimum starts fresh on the first call and, like the total, keeps adding up
            // across calls.
            if (this.Indices.Count == 0)
                _MoinsChere = decimal.MaxValue;

            this.Indices.AddRange(Indices);


            foreach (PossibiliteGroup.Indice Indice in Indices)
            {
                _TotalBonus += Indice.PV;

                if (_MoinsChere > Indice.PV)
                    _MoinsChere = Indice.PV;
            }
        }



        /// <summary>
        /// Adds this candidate's picked keys to the given used set, skipping keys already in it.
        /// </summary>
        public void AddDeja(Dictionary<PossibiliteGroup.Key, bool> Deja)
        {
            foreach (PossibiliteGroup.Indice Indice in Indices)
            {
                if (!Deja.ContainsKey(Indice.Key))
                {
                    Deja.Add(Indice.Key, true);
                }
            }

        }





        /// <summary>
        /// In a "dernier" group, the discount applies to the cheapest pick: a cheapest price of 10
        /// at 50 % gives PvDernier 5 and Remise 5, and with a fixed price the cheapest is sold at
        /// PvFixe. In other groups, a fixed group gives the total minus PvFixe and sets Pourcentage
        /// to that share of the total, or zero when the total is zero. A percentage group gives the
        /// rounded total times Pourcentage.
        /// </summary>
        public decimal Remise
        {
            get
            {

                if (this.PromoGroup.IsDernier)
                {
                    this.PromoGroup.PvMoinsChere = _MoinsChere;
                    if (this.PromoGroup.IsFixe)
                    {
                        this.PromoGroup.Pourcentage = 0;
                        this.PromoGroup.PvDernier = this.PromoGroup.PvFixe;
                    }
                    else
                    {
                        this.PromoGroup.PvDernier = Math.Round(_MoinsChere * (1 - this.PromoGroup.Pourcentage), CurrentUser.Params.Comportement.TailleDecimal);
                    }
                    return _MoinsChere - this.PromoGroup.PvDernier;
                }
                else
                {
                    if (this.PromoGroup.IsFixe)
                    {
                        if (_TotalBonus != 0)
                        {
                            this.PromoGroup.Pourcentage = (_TotalBonus - this.PromoGroup.PvFixe) / _TotalBonus;
                        }
                        else
                        {
                            this.PromoGroup.Pourcentage = 0;
                        }
                        return _TotalBonus - this.PromoGroup.PvFixe;
                    }
                    return Math.Round(_TotalBonus * this.PromoGroup.Pourcentage, CurrentUser.Params.Comportement.TailleDecimal);
                }

            }
        }


    }
}
