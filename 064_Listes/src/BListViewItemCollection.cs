using System.Windows.Forms;

namespace Listes
{
    /// <summary>
    /// Lignes d'une BListView, rendues en BListViewItem.
    /// </summary>
    public class BListViewItemCollection : ListView.ListViewItemCollection
    {
        public BListViewItemCollection(ListView Owner) : base(Owner)
        {
        }

        public new BListViewItem this[int index]
        {
            get { return (BListViewItem)base[index]; }
        }
    }
}
