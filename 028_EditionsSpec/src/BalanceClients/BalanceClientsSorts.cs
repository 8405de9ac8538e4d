/*
 * Sort choices: ParSoldeCrediteur sorts by closing balance ascending, ParSoldeDebiteur descending,
 * and ParNom adds no sorter.
 */
using System.ComponentModel;

namespace EditionsSpec.BalanceClients
{
    public enum BalanceClientsSorts
    {
        [Description("Par ordre alphabétique")]
        ParNom,
        [Description("Par solde croissant")]
        ParSoldeCrediteur,
        [Description("Par solde décroissant")]
        ParSoldeDebiteur
    }
}
