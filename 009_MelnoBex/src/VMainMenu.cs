using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Menu principal aux éléments dessinés (VMenuItem).
    /// </summary>
    public class VMainMenu : MainMenu
    {
        private VMenuItemCollection _MenuItems;

        public ImageList IconMenu { get; set; }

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
