using System.Drawing;
using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Menu contextuel aux éléments dessinés (VMenuItem) et à la liste d'icônes IconMenu.
    /// </summary>
    public class VContextMenu : ContextMenu
    {
        internal static readonly VContextMenu Aucun = new VContextMenu();
        private VMenuItemCollection _MenuItems;

        public ImageList IconMenu { get; set; }

        public Color ColorBar { get; set; } = SystemColors.Highlight;

        public new VMenuItemCollection MenuItems
        {
            get
            {
                if (_MenuItems == null)
                    _MenuItems = new VMenuItemCollection(this);
                return _MenuItems;
            }
        }
    }
}
