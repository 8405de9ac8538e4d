/*
 * Loads one magasin row by no_magasin through MetierFiche.Charge and exposes its name, address
 * lines, postal code, city and country number. Text getters give "" for a null column; the country
 * number stays null.
 */
using RepGestionBase;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>Fiche d'un magasin (table magasin) : nom et adresse.</summary>
    public class MetierMagasin : MetierFiche
    {
        public MetierMagasin() : base("magasin") { }

        public static MetierMagasin LoadFromMagasin(ContexteMetier Contexte, string No_Magasin)
        {
            // A non-numeric No_Magasin builds a NULL condition and loads no row.
            return new MetierMagasin().Charge<MetierMagasin>(Contexte, "no_magasin", No_Magasin);
        }

        public string GetMagasinNom() { return Texte("nom"); }
        public string GetMagasinAdresse1() { return Texte("adresse1"); }
        public string GetMagasinAdresse2() { return Texte("adresse2"); }
        public string GetMagasinAdresse3() { return Texte("adresse3"); }
        public string GetMagasinCodePostal() { return Texte("code_postal"); }
        public string GetMagasinVille() { return Texte("ville"); }
        public long? GetMagasinNoPays() { return Numero("no_pays"); }
    }
}
