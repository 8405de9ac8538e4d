using Ventes.GestionVente;

namespace Ventes
{
    /// <summary>
    /// Remise en banque de la journée (fin de journée, Ctrl+F12) hors saisie en aveugle : la même
    /// fiche que RBAvengle (un montant par mode de règlement remis, écarts journalisés et imprimés),
    /// sans limite d'essais : le montant saisi est pris tel quel.
    /// </summary>
    public class RemiseBanque : RBAvengle
    {
        protected override bool CheckData()
        {
            return true;
        }
    }
}
