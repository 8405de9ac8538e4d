using System;
using System.Globalization;

namespace Port
{
    /// <summary>
    /// Données de la vente passées aux éditions de caisse (magasin, caisse, date, monnaies).
    /// </summary>
    public class OptionVente
    {
        public string No_Magasin = "";
        public string Code_Magasin = "";
        public string NomMagasin = "";
        public string VilleMagasin = "";
        public string NomSociete = "";
        public int Caisse;
        public DateTime Date_Vte = DateTime.Now;
        public string Code_Vendeur = "";
        public long N_Debit;
        public long NoFacture;
        public bool SansPrix;
        public bool Duplicata;
        /// <summary>Ajoute le détail de TVA au ticket même si l'option du poste ne le demande pas.</summary>
        public bool TVA;
        public string NomMonnaies = "";
        public string SymboleMonnaies = "";
        public string NomMonnaies2 = "";
        public string SymboleMonnaies2 = "";
        public CultureInfo Culture = CultureInfo.CurrentCulture;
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
