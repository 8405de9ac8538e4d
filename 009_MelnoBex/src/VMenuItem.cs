using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MelnoBex
{
    /// <summary>
    /// Élément de menu dessiné par VMenuItemCollection : icône (image, index dans l'IconMenu du
    /// menu contextuel ou nom dans le pack d'icônes), texte de droite, coche active.
    /// </summary>
    public class VMenuItem : MenuItem
    {
        private VMenuItemCollection _MenuItems;

        public VMenuItem() : base()
        {
        }

        public VMenuItem(string Text) : base(Text)
        {
        }

        public VMenuItem(string Text, EventHandler OnClick) : base(Text, OnClick)
        {
        }

        public VMenuItem(string Text, VMenuItem[] Items) : base(Text)
        {
            MenuItems.AddRange(Items);
        }

        /// <summary>
        /// Sous-éléments ; ceux ajoutés par ici sont dessinés par le peintre des menus.
        /// </summary>
        public new VMenuItemCollection MenuItems
        {
            get
            {
                if (_MenuItems == null)
                    _MenuItems = new VMenuItemCollection(this);
                return _MenuItems;
            }
        }

        /// <summary>
        /// Index de l'icône dans l'IconMenu du menu contextuel (-1 : aucune).
        /// </summary>
        [DefaultValue(-1)]
        public int IndexIcon { get; set; } = -1;

        [DefaultValue(null)]
        public Image Image { get; set; }

        /// <summary>
        /// Nom de l'icône dans le pack d'icônes.
        /// </summary>
        [DefaultValue("")]
        public string ImageFromIconPack { get; set; } = "";

        /// <summary>
        /// Vrai : la coche est dessinée comme active (case ou puce).
        /// </summary>
        [DefaultValue(false)]
        public bool ActiveChecked { get; set; }

        /// <summary>
        /// Texte aligné à droite (à la place du raccourci).
        /// </summary>
        [DefaultValue("")]
        public string RightText { get; set; } = string.Empty;

        /// <summary>
        /// Menu contextuel qui contient l'élément ; pour un élément hors d'un VContextMenu, un menu
        /// vide (sans IconMenu).
        /// </summary>
        public new VContextMenu GetContextMenu()
        {
            return base.GetContextMenu() as VContextMenu ?? VContextMenu.Aucun;
        }
    }
}
