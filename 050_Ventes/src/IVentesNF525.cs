using AvSaisie.Lieur;

namespace Ventes
{
    /// <summary>
    /// Fenêtre de vente NF525 telle que le contrôleur OVentesNF525 la pilote : en plus, la carte lue et les listes
    /// des lignes et des règlements (leurs colonnes sont portées par les listes).
    /// </summary>
    public interface IVentesNF525 : IFenetreVente
    {
        void SetOVentes(IOVentesNF525 OVentes);
        /// <summary>Active les zones permises à l'étape donnée.</summary>
        void ChangementDePhase(PhaseDeVente Phase);
        /// <summary>Remet la fenêtre à blanc pour le débit numéro NDebit.</summary>
        void InitNewDebit(long NDebit);

        LecteurCarte ControlCarte { get; }

        BDetailVente ListDetvte { get; }
        BReglementVente ListReglement { get; }
    }
}
