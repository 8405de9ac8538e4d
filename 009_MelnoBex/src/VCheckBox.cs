using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LoadResources;

namespace MelnoBex
{
    /// <summary>
    /// Case à cocher, avec une icône éventuelle du pack d'icônes.
    /// </summary>
    public class VCheckBox : CheckBox
    {
        private string _ImageFromIconPack = "";

        [DefaultValue("")]
        public string ImageFromIconPack
        {
            get { return _ImageFromIconPack; }
            set
            {
                _ImageFromIconPack = value ?? "";
                Image = _ImageFromIconPack.Trim() == "" || DesignMode ? null : LoadPack.Images(_ImageFromIconPack);
            }
        }
    }
}
