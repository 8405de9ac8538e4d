using System.ComponentModel;

namespace RepCommon
{
    /// <summary>
    /// État d'un article vendu (colonne « Défectueux » des écrans de vente) : en bon état ou
    /// défectueux ; les écrans le nomment aussi Non/Oui et D_Defectueux.
    /// </summary>
    public enum CarteDefaut
    {
        [Description("Bon état")]
        BonEtat = 0,
        Non = BonEtat,
        [Description("Défectueux")]
        Defectueux = 1,
        Oui = Defectueux,
        D_Defectueux = Defectueux,
    }
}
