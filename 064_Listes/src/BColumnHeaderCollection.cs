using System.Windows.Forms;
using MelnoBex;

namespace Listes
{
    /// <summary>
    /// Colonnes d'une BListView, rendues en BColumnHeader (null pour une autre colonne).
    /// </summary>
    public class BColumnHeaderCollection : VColumnHeaderCollection
    {
        public BColumnHeaderCollection(ListView Owner) : base(Owner)
        {
        }

        public new BColumnHeader this[int index]
        {
            get { return base[index] as BColumnHeader; }
        }
    }
}
