using System;
using System.Globalization;

namespace Port
{
    /// <summary>
    /// Données de la vente passées aux éditions de caisse (magasin, caisse, date, monnaies).
    /// </summary>
    public partial class OptionVente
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
    }
}
