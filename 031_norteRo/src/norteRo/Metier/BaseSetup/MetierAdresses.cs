/*
 * Loads one row of the adresses table by its no_adresses key through MetierFiche.Charge and
 * exposes its columns read-only. The text getters return "" for a null column, while the country
 * number stays null when absent.
 */
using RepGestionBase;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>Fiche d'une adresse (table adresses).</summary>
    public class MetierAdresses : MetierFiche
    {
        public MetierAdresses() : base("adresses") { }

        public static MetierAdresses LoadFromNoAdresses(ContexteMetier Contexte, string No_Adresses)
        {
            // A key that does not parse as a number builds a NULL condition and so loads no row.
            return new MetierAdresses().Charge<MetierAdresses>(Contexte, "no_adresses", No_Adresses);
        }

        public string GetAdressesAdresse1() { return Texte("adresse1"); }
        public string GetAdressesAdresse2() { return Texte("adresse2"); }
        public string GetAdressesAdresse3() { return Texte("adresse3"); }
        public string GetAdressesCodePostal() { return Texte("code_postal"); }
        public string GetAdressesRaisonSociale() { return Texte("raisonsociale"); }
        public string GetAdressesVille() { return Texte("ville"); }
        public long? GetAdressesNoPays() { return Numero("no_pays"); }
    }
}
