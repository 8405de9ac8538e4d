using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MelnoBex;

namespace Listes
{
    /// <summary>
    /// Colonne d'une liste : la cellule qu'elle affiche (PosIndex), son écriture (ColFont,
    /// ColForeColor), sa saisie (ColonneEdit, TypeSaisie) et sa case à cocher.
    /// </summary>
    public class BColumnHeader : VColumnHeader
    {
        private int _PosIndex = -1;
        private ListView _ListView;

        /// <summary>
        /// Indice de la cellule affichée dans cette colonne (par défaut, l'indice de la colonne).
        /// </summary>
        [DefaultValue(-1)]
        public int PosIndex
        {
            get { return _PosIndex >= 0 ? _PosIndex : Index; }
            set { _PosIndex = value; }
        }

        /// <summary>
        /// Liste de la colonne (posée par le concepteur avant l'ajout).
        /// </summary>
        [Browsable(false)]
        public new ListView ListView
        {
            get { return base.ListView ?? _ListView; }
            set { _ListView = value; }
        }

        /// <summary>
        /// Vrai : la colonne montre la case à cocher de la ligne.
        /// </summary>
        [DefaultValue(false)]
        public bool CheckBox { get; set; }

        /// <summary>
        /// Police et couleur d'écriture des cellules.
        /// </summary>
        public Font ColFont { get; set; }
        public Color ColForeColor { get; set; } = Color.Empty;

        /// <summary>
        /// Police des cellules sélectionnées.
        /// </summary>
        public Font SFont { get; set; }

        /// <summary>
        /// Police et couleur de l'en-tête.
        /// </summary>
        public Font Font { get; set; }
        public Color ForeColor { get; set; } = SystemColors.ControlText;

        /// <summary>
        /// Icône d'en-tête prise dans le pack d'icônes.
        /// </summary>
        [DefaultValue(null)]
        public string IconPackImg { get; set; }

        /// <summary>
        /// Marges du texte dans les cellules.
        /// </summary>
        public Rectangle MargeColumn { get; set; }

        /// <summary>
        /// Vrai : les cellules de la colonne se saisissent (EditCase).
        /// </summary>
        [DefaultValue(false)]
        public bool ColonneEdit { get; set; }

        /// <summary>
        /// Place du contrôle de saisie de la colonne dans les ControlSaisies de la liste.
        /// </summary>
        [DefaultValue(ColumnInputType.AUCUN)]
        public ColumnInputType TypeSaisie { get; set; } = ColumnInputType.AUCUN;
    }
}
