using System.Drawing;

namespace Listes
{
    /// <summary>
    /// Apparence d'une cellule (BDonnee.Apparence est sa place dans StyleCase) : couleurs et police.
    /// </summary>
    public class BStyle
    {
        /// <summary>
        /// Vrai : la police et la couleur d'écriture restent celles de la colonne.
        /// </summary>
        public bool EcritureStyleDefaut = true;

        /// <summary>
        /// Vrai : la police reste celle de la colonne même si Font est donnée.
        /// </summary>
        public bool FixFont = true;

        public Color ForeColor = Color.Empty;
        public Color BackColor = Color.Empty;
        public Font Font;

        public BStyle()
        {
        }

        /// <summary>
        /// Style partant de l'apparence de la liste.
        /// </summary>
        public BStyle(BListView Liste)
        {
            ForeColor = Liste.ForeColor;
            BackColor = Liste.BackColor;
            Font = Liste.Font;
        }
    }
}
