using System;
using System.Collections.Generic;

namespace torbeZo
{
    /// <summary>Carte de fidélité : un seuil par palier et l'avantage de chaque palier.</summary>
    [Serializable]
    public class TFidelite : TDeclancheur
    {
        public bool CompteurStrict;
        public List<decimal> Paliers = new List<decimal>();
        public Avantage Avantage = Avantage.Aucun;
        public List<decimal> PointCadeaux = new List<decimal>();
        public List<decimal> ListPourcentage = new List<decimal>();
        public List<decimal> ListMontant = new List<decimal>();
        public string MessageTicket = "";

        /// <summary>
        /// Le plus haut des NbPalier paliers dont le seuil est atteint par Valeur, -1 si aucun.
        /// </summary>
        public int ReturnPalier(decimal Valeur)
        {
            for (int i = Math.Min(NbPalier, Paliers.Count) - 1; i >= 0; i--)
                if (Paliers[i] <= Valeur) return i;
            return -1;
        }
    }
}
