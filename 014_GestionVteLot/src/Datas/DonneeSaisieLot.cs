using System.Collections.Generic;

namespace GestionVte.Lot
{
    /// <summary>
    /// Un lot de QteLot unités dans un magasin et une taille : ses clés en base (vides tant qu'il n'est pas
    /// écrit), ses prix, le nombre de lots en stock (Qte) et ce qui est saisi (NewQte, NewPv).
    /// DicNo_LotComposant : clé des composants déjà écrits, par « magasin-taille ».
    /// </summary>
    public class DonneeSaisieLot
    {
        public int QteLot;
        public string No_Magasin = "";
        public string No_Lot = "";
        public string No_LotPrix = "";
        public string No_Article = "";
        public string No_Critmod = "";
        public string No_Modele = "";
        public decimal Pa_HC;
        public decimal Pamp;
        public decimal Pv;
        public decimal NewPv;
        public int Qte;
        public int NewQte;
        public Dictionary<string, string> DicNo_LotComposant = new Dictionary<string, string>();
    }
}
