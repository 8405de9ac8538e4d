using System.ComponentModel;
using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// En-tête de colonne : alignement du texte des cellules et icône d'état de l'en-tête.
    /// </summary>
    public class VColumnHeader : ColumnHeader
    {
        private int _StateImageIndex = -1;

        /// <summary>
        /// Alignement du texte des cellules (celui de la colonne).
        /// </summary>
        [DefaultValue(HorizontalAlignment.Left)]
        public HorizontalAlignment ColAlign
        {
            get { return TextAlign; }
            set { TextAlign = value; }
        }

        /// <summary>
        /// Icône d'en-tête prise dans HeaderImageList (-1 : aucune).
        /// </summary>
        [DefaultValue(-1)]
        public int StateImageIndex
        {
            get { return _StateImageIndex; }
            set
            {
                _StateImageIndex = value;
                ImageIndex = value;
            }
        }
    }
}
