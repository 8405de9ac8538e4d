using System.ComponentModel;
using System.Windows.Forms;
using TemplateObjet;

namespace MelnoBex
{
    /// <summary>
    /// Libellé des écrans : au passage du thème il prend le fond de son parent, sauf si ColorFix
    /// garde ses couleurs.
    /// </summary>
    public class VLabel : Label, IUpdateIU
    {
        /// <summary>
        /// Vrai : les couleurs du libellé ne suivent pas le thème.
        /// </summary>
        [DefaultValue(false)]
        public bool ColorFix { get; set; }

        public virtual void UpdateIU(UserConfort UserConfort)
        {
            if (ColorFix || UserConfort == null || Parent == null)
                return;
            BackColor = Parent.BackColor;
        }
    }
}
