/*
 * Loads one societe row by no_societe through MetierFiche.Charge and exposes the company name,
 * address lines, postal code, city and country number. Text getters give "" for a null column; the
 * country number stays null.
 */
using RepGestionBase;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>Fiche d'une société (table societe) : nom et adresse.</summary>
    public class MetierSociete : MetierFiche
    {
        public MetierSociete() : base("societe") { }

        public static MetierSociete LoadFromSocietes(ContexteMetier Contexte, string No_Societe)
        {
            // A non-numeric No_Societe builds a NULL condition and loads no row.
            return new MetierSociete().Charge<MetierSociete>(Contexte, "no_societe", No_Societe);
        }

        public string GetSocietesNom() { return Texte("nom"); }
        public string GetSocietesAdresse1() { return Texte("adresse1"); }
        public string GetSocietesAdresse2() { return Texte("adresse2"); }
        public string GetSocietesAdresse3() { return Texte("adresse3"); }
        public string GetSocietesCodePostal() { return Texte("code_postal"); }
        public string GetSocietesVille() { return Texte("ville"); }
        public long? GetSocietesNoPays() { return Numero("no_pays"); }
    }
}
