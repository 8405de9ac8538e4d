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
        /// Couleurs des lignes paires (1) et impaires (2) de la liste déroulante, dessinée par le
        /// contrôle (DrawMode OwnerDrawFixed).
        /// </summary>
        public Color BackColor_ligne1 { get; set; } = SystemColors.Window;
        public Color BackColor_ligne2 { get; set; } = SystemColors.Window;
        public Color ForeColor_ligne1 { get; set; } = SystemColors.WindowText;
        public Color ForeColor_ligne2 { get; set; } = SystemColors.WindowText;

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0)
            {
                base.OnDrawItem(e);
                return;
            }
            bool Choisie = (e.State & DrawItemState.Selected) != 0;
            Color Fond = Choisie ? SystemColors.Highlight : ((e.Index & 1) == 0 ? BackColor_ligne1 : BackColor_ligne2);
            Color Texte = Choisie ? SystemColors.HighlightText : ((e.Index & 1) == 0 ? ForeColor_ligne1 : ForeColor_ligne2);
            using (SolidBrush Pinceau = new SolidBrush(Fond))
                e.Graphics.FillRectangle(Pinceau, e.Bounds);
            TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), e.Font, e.Bounds, Texte, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }
    }
}
