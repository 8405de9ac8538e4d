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
    }
}
