using System;
using Port;

namespace ProtConcert
{
    /// <summary>
    /// Réglages du TPE du poste.
    /// </summary>
    [Serializable]
    public class OptionTPE
    {
        public static OptionTPE OptionTpe = new OptionTPE();

        /// <summary>Les paiements par carte passent par le TPE.</summary>
        public bool Actif;
        /// <summary>Code numérique ISO 4217 de la monnaie (978 : euro).</summary>
        public string CodeMonnaie = "978";
        public TOptionPort TpePort = new TOptionPort();
        /// <summary>Numéro de caisse annoncé au TPE quand l'appelant n'en donne pas.</summary>
        public int NoCaisse = 1;
        /// <summary>Vitesse du lecteur de cartes cadeaux (puces SLE) sur la ligne du TPE.</summary>
        public int VitesseSLE46 = 9600;
    }
}

namespace ProtConcertTPE
{
    /// <summary>
    /// Les écrans de vente lisent les réglages du TPE sous ce nom aussi : OptionTpe.OptionTpe.
    /// </summary>
    public abstract class OptionTpe : ProtConcert.OptionTPE
    {
    }
}
