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

        /// <summary>Icône de la ligne (index dans SmallImageList de la liste), posée par une cellule de la
        /// première colonne ; -1 : aucune.</summary>
        public int ImageIndex = -1;
        /// <summary>Réglages du dessin de la cellule (cadre, icône du pack, sélection) gardés avec le style.</summary>
        public Color CadreColor = Color.Empty;
        public Image IconPackImg;
        public int IconSize = 16;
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
