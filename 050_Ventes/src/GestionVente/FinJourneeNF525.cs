using AvForm;
using evroBex;

namespace Ventes.GestionVente
{
    /// <summary>
    /// Fin de journée et remise en banque de l'écran de vente NF525 : les mêmes étapes que
    /// FinJournee (confirmation, remise en banque, contrôle et clôture de la journée, impressions),
    /// pour la journée de vente que porte MetierJourneeVente.
    /// </summary>
    public class FinJourneeNF525 : FinJournee
    {
        public void Run(VForm vForm, MetierJourneeVente MetierJourneeVente)
        {
            Run(vForm, Journee(MetierJourneeVente));
        }

        public void RemiseEnBanque(VForm vForm, MetierJourneeVente MetierJourneeVente)
        {
            RemiseEnBanque(vForm, Journee(MetierJourneeVente));
        }

        private static InfoVente Journee(MetierJourneeVente MetierJourneeVente)
        {
            return new InfoVente
            {
                No_EntVte = MetierJourneeVente.GetEntVteNoEntVte().ToString(),
                Date_Vte = MetierJourneeVente.GetEntVteDateVte(),
                Caisse = MetierJourneeVente.GetEntVteCaisse(),
                No_Magasin = MetierJourneeVente.GetEntVteNoMagasin().ToString(),
                Code_Magasin = MetierJourneeVente.GetCodeMagasin() ?? 0,
                NomMagasin = MetierJourneeVente.GetNomMagasin(),
                VilleMagasin = MetierJourneeVente.GetVilleMagasin(),
                NomSociete = MetierJourneeVente.GetNomSociete(),
                OrdreCheque = MetierJourneeVente.GetOrdreCheque(),
                No_Monnaies = System.Convert.ToString(MetierJourneeVente.GetNoMonnaies()),
                NomMonnaies = MetierJourneeVente.GetNomMonnaire(),
                SymboleMonetaire = MetierJourneeVente.GetSymboleMonnaire(),
            };
        }
    }
}
