using System.ComponentModel;

namespace RepCommon
{
    /// <summary>
    /// État de l'article d'une ligne de vente (colonne « défectueux » de l'écran de vente) : en bon
    /// état ou défectueux (TDetVte.Defectueux).
    /// </summary>
    public enum CarteDefaut
    {
        [Description("Bon état")]
        BonEtat = 0,
        [Description("Défectueux")]
        Defectueux = 1,
        D_Defectueux = Defectueux,
    }
}
