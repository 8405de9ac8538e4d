using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LoadResources;

namespace MelnoBex
{
    /// <summary>
    /// Bouton dont l'icône vient du pack d'icônes (ImageFromIconPack), à la taille IconSize.
    /// </summary>
    public class VButton : Button
    {
        private string _ImageFromIconPack = "";
        private int _IconSize = 16;
        private bool _MultiLineLabel;

        /// <summary>
        /// Nom de l'icône dans le pack ("" : pas d'icône).
        /// </summary>
        [DefaultValue("")]
        public string ImageFromIconPack
        {
            get { return _ImageFromIconPack; }
            set
            {
                _ImageFromIconPack = value ?? "";
                ChargeIcone();
            }
        }

        /// <summary>
        /// Taille (carrée) de l'icône affichée.
        /// </summary>
        [DefaultValue(16)]
        public int IconSize
        {
            get { return _IconSize; }
            set
            {
                _IconSize = value;
                ChargeIcone();
            }
        }

        /// <summary>
        /// Vrai : le libellé passe à la ligne quand il ne tient pas ; faux : il est coupé avec "...".
        /// </summary>
        [DefaultValue(false)]
        public bool MultiLineLabel
        {
            get { return _MultiLineLabel; }
            set
            {
                _MultiLineLabel = value;
                AutoEllipsis = !value;
            }
        }

        private void ChargeIcone()
        {
            if (_ImageFromIconPack.Trim() == "" || DesignMode)
            {
                Image = null;
                return;
            }
            Image i = LoadPack.Images(_ImageFromIconPack);
            Image = i == null || (i.Width == _IconSize && i.Height == _IconSize) ? i : new Bitmap(i, _IconSize, _IconSize);
        }
    }
}
