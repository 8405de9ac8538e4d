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

        /// <summary>
        /// Image (place dans SmallImageList de la liste, -1 : aucune) montrée en tête de la ligne
        /// quand la première colonne prend ce style ; IconPackImg, IconSize : image du pack d'icônes.
        /// </summary>
        public int ImageIndex = -1;
        public string IconPackImg;
        public int IconSize = 16;

        /// <summary>
        /// Cadre et apparence de la cellule sélectionnée.
        /// </summary>
        public Color CadreColor = Color.Empty;
        public Color SelectBackColor = Color.Empty;
        public Color SelectForeColor = Color.Empty;
        public Font SelectFont;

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
