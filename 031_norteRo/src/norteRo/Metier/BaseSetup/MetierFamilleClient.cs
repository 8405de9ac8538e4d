/*
 * Loads one familleclient row by no_familleclient through MetierFiche.Charge and gives the address
 * key that links the family to an adresses row.
 */
using RepGestionBase;

namespace norteRo.Metier.BaseSetup
{
    /// <summary>Fiche d'une famille de clients (table familleclient).</summary>
    public class MetierFamilleClient : MetierFiche
    {
        public MetierFamilleClient() : base("familleclient") { }

        public static MetierFamilleClient LoadFromNoFamilleClient(ContexteMetier Contexte, string No_FamilleClient)
        {
            return new MetierFamilleClient().Charge<MetierFamilleClient>(Contexte, "no_familleclient", No_FamilleClient);
        }

        /// <summary>
        /// Null when the family has no address; the number can be passed to
        /// MetierAdresses.LoadFromNoAdresses.
        /// </summary>
        public long? GetFamilleClientNoAdresses() { return Numero("no_adresses"); }
    }
}
