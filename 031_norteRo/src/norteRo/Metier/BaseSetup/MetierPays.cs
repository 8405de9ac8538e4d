/*
 * Loads one pays row by no_pays through MetierFiche.Charge and returns its country name, or ""
 * when the column is null; a non-numeric key loads no row.
 */
using RepGestionBase;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>Fiche d'un pays (table pays).</summary>
    public class MetierPays : MetierFiche
    {
        public MetierPays() : base("pays") { }

        public static MetierPays LoadFromPays(ContexteMetier Contexte, string No_Pays)
        {
            return new MetierPays().Charge<MetierPays>(Contexte, "no_pays", No_Pays);
        }

        public string GetPaysPays() { return Texte("pays"); }
    }
}
