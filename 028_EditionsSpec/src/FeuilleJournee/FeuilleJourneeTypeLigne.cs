/*
 * Kinds of line on a day sheet, each with a French display description; since it has no access
 * modifier, the enum is internal.
 */
using System.ComponentModel;

namespace EditionsSpec.FeuilleJournee
{
    enum FeuilleJourneeTypeLigne
    {
        [Description("Normale")]Normale,
        [Description("Solde")]Solde,
        [Description("Promotion")]Promotion,
        [Description("Gratuit")]Gratuit,
        [Description("Défectueux")]Defectueux,
        [Description("Retour")]Retour,
        [Description("Annulé")]Annule,
        [Description("Remise article")]Remise,
    }
}
