using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using MelnoBex;
using RepCommon;
using TemplateObjet.API;

namespace Listes
{
    /// <summary>
    /// Colonne d'une liste : la cellule qu'elle affiche (PosIndex), son écriture (ColFont,
    /// ColForeColor), sa saisie (ColonneEdit, TypeSaisie) et sa case à cocher.
    /// </summary>
    public class BColumnHeader : VColumnHeader, IDonneeTransform
    {
        private int _PosIndex = -1;
        private ListView _ListView;

        /// <summary>
        /// La liste de consultation (Browse) trie sur cette colonne au premier affichage.
        /// </summary>
        [DefaultValue(false)]
        public bool AutoTrie { get; set; }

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
        /// Bulle d'aide montrée quand la souris passe sur la colonne.
        /// </summary>
        [DefaultValue(null)]
        public string InfoToolTip { get; set; }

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

        /// <summary>
        /// Expression SQL lue pour la colonne par une liste de consultation (vide : aucune).
        /// </summary>
        [DefaultValue("")]
        public string ChampSQL { get; set; } = "";

        /// <summary>
        /// Écriture des valeurs de la colonne.
        /// </summary>
        [DefaultValue(ColumnCasing.All)]
        public ColumnCasing FormatChamp { get; set; } = ColumnCasing.All;

        /// <summary>
        /// Écriture propre à la colonne : reçoit la donnée de la cellule (ses éléments si c'est un
        /// tableau) et rend le texte affiché, à la place de FormatChamp.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public ProcedureFormatage.PTransform procStyle { get; set; }

        /// <summary>
        /// Réglages d'affichage de la colonne passés à procStyle.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public object ContextAffichage { get; set; }

        /// <summary>
        /// Texte affiché pour une valeur de la colonne : procStyle, sinon FormatChamp.
        /// </summary>
        public virtual string Formate(object Valeur)
        {
            if (procStyle != null)
                return procStyle(global::Parametre.CurrentUser.Params, this, Valeur as object[] ?? new[] { Valeur }) ?? "";
            if (Valeur is object[])
                Valeur = ((object[])Valeur).Length > 0 ? ((object[])Valeur)[0] : null;
            if (Valeur == null || Valeur is DBNull) return "";
            CultureInfo c = CultureInfo.CurrentCulture;
            decimal d = 0;
            bool nombre = !(Valeur is bool);
            try { d = Convert.ToDecimal(Valeur, c); } catch (Exception) { nombre = false; }
            int decimales = global::Parametre.CurrentUser.Params.Comportement.TailleDecimal;
            switch (FormatChamp)
            {
                case ColumnCasing.EN_MAJUSCULE: return Convert.ToString(Valeur, c).ToUpper(c);
                case ColumnCasing.CamelCase: return FormatString.UcWords(Convert.ToString(Valeur, c).ToLower(c));
                case ColumnCasing.Style: return FormatString.Style(Convert.ToString(Valeur, c));
                case ColumnCasing.Entier: return nombre ? Math.Round(d).ToString("n0", c) : Convert.ToString(Valeur, c);
                case ColumnCasing.Decimalcomma: return nombre ? d.ToString("n" + decimales, c) : Convert.ToString(Valeur, c);
                case ColumnCasing.MONETAIRE: return nombre ? d.ToString("c" + decimales, c) : Convert.ToString(Valeur, c);
                case ColumnCasing.StringMetrique: return nombre ? Math.Round(d, 4).ToString("0.####", c) : Convert.ToString(Valeur, c);
                default: return Convert.ToString(Valeur, c);
            }
        }
    }
}
