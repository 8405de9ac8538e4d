using System;
using System.Collections.Generic;

namespace torbeZo
{
    /// <summary>
    /// Carte à points : paliers, montants et pourcentages sont des couples {seuil, valeur}.
    /// </summary>
    [Serializable]
    public class TPoint : TDeclancheur
    {
        /// <summary>Points donnés à la création de la carte.</summary>
        public int PointDefaut;
        public bool ResetPoint;
        /// <summary>Les points ne valent que NMoisPointFlottant mois.</summary>
        public bool PointFlottant;
        public int NMoisPointFlottant;
        public bool VenteEnPoint;
        public decimal APoint;
        public int PointMin;
        public int CptMin;
        public bool VenteUniquePoint;
        public List<List<decimal>> Paliers = new List<List<decimal>>();
        public bool Montant;
        public bool Pourcentage;
        public List<List<decimal>> ListMontant = new List<List<decimal>>();
        public List<List<decimal>> ListPourcentage = new List<List<decimal>>();

        /// <summary>
        /// Le plus haut des NbPalier paliers dont le seuil (premier nombre) est atteint par Valeur, -1 si aucun.
        /// </summary>
        public int ReturnPalier(decimal Valeur)
        {
            for (int i = Math.Min(NbPalier, Paliers.Count) - 1; i >= 0; i--)
                if (Paliers[i].Count > 0 && Paliers[i][0] <= Valeur) return i;
            return -1;
        }
    }
}
