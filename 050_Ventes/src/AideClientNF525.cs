using evroBex;

namespace Ventes
{
    /// <summary>Aide client (F6) de l'écran NF525 : la même recherche de membres que AideClient (le contrôleur relit Ret en AideClient).</summary>
    public class AideClientNF525 : AideClient
    {
        public AideClientNF525(MetierDebit MetierDebit, PhaseDeVente Phase) : base(null, Phase) { }
    }

    /// <summary>Outils de caisse (F8) de l'écran NF525 : l'historique des débits de la journée de vente ouverte.</summary>
    public class UtilitaireCaisseNF525 : UtilitaireCaisse
    {
        public UtilitaireCaisseNF525(MetierJourneeVente MetierJourneeVente)
        {
            InfoVente = new InfoVente { No_EntVte = MetierJourneeVente.GetEntVteNoEntVte().ToString(), SymboleMonetaire = MetierJourneeVente.GetSymboleMonnaire() };
        }
    }
}
