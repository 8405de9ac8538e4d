using System;

namespace Port
{
    public partial class OptionVente
    {
        /// <summary>Devise d'édition ; null : les montants restent dans la monnaie du magasin.</summary>
        public GestionBase.ClassWrite.LMonnaies Devise;

        /// <summary>
        /// Montant de la monnaie du magasin converti dans la devise d'édition, arrondi au nombre de
        /// décimales de la culture.
        /// </summary>
        public decimal ToConvert(decimal Montant)
        {
            if (Devise == null)
                return Montant;
            return Math.Round(Devise.Parites.ToDevise(Montant, 28), Culture.NumberFormat.CurrencyDecimalDigits);
        }
    }
}
