using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Liste déroulante ; Themed la dessine avec le style visuel du système.
    /// </summary>
    public class VComboBox : ComboBox
    {
        private bool _Themed = true;

        [DefaultValue(true)]
        public bool Themed
        {
            get { return _Themed; }
            set
            {
                _Themed = value;
                FlatStyle = value ? FlatStyle.System : FlatStyle.Standard;
            }
        }

        /// <summary>
        /// Nom de la classe de style visuel utilisée quand Themed est vrai.
        /// </summary>
        [DefaultValue("")]
        public string ThemeName { get; set; } = "";

        /// <summary>
        /// Couleurs d'une ligne sur deux de la liste, quand elle est dessinée par le contrôle
        /// (DrawMode.OwnerDrawFixed) ; la ligne choisie garde les couleurs de sélection.
        /// </summary>
        [Category("Couleurs lignes")]
        public Color BackColor_ligne1 { get; set; } = SystemColors.Window;
        [Category("Couleurs lignes")]
        public Color BackColor_ligne2 { get; set; } = SystemColors.Window;
        [Category("Couleurs lignes")]
        public Color ForeColor_ligne1 { get; set; } = SystemColors.WindowText;
        [Category("Couleurs lignes")]
        public Color ForeColor_ligne2 { get; set; } = SystemColors.WindowText;

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index >= 0 && (e.State & DrawItemState.Selected) == 0)
            {
                bool paire = (e.Index & 1) == 0;
                e = new DrawItemEventArgs(e.Graphics, e.Font, e.Bounds, e.Index, e.State,
                    paire ? ForeColor_ligne1 : ForeColor_ligne2, paire ? BackColor_ligne1 : BackColor_ligne2);
            }
            e.DrawBackground();
            if (e.Index >= 0)
                using (Brush b = new SolidBrush(e.ForeColor))
                    e.Graphics.DrawString(GetItemText(Items[e.Index]), e.Font, b, e.Bounds);
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }
    }
}
