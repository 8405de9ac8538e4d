using System;

namespace Port
{
    /// <summary>
    /// Remplissage d'un chèque sur la station chèque : date, montant, ordre et lieu.
    /// </summary>
    public class OptionCheque
    {
        public DateTime Date = DateTime.Now;
        public decimal Montant;
        public string OrdreCheque = "";
        public string Ville = "";
    }
}
