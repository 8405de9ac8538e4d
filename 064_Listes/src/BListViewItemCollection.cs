using System.Collections;
using System.Windows.Forms;

namespace Listes
{
    /// <summary>
    /// Lignes d'une BListView, rendues en BListViewItem. Tout passe par la collection de la liste
    /// elle-même (sous Mono, une collection créée pour la liste garderait sa propre suite de lignes,
    /// que la liste n'afficherait pas).
    /// </summary>
    public class BListViewItemCollection : ListView.ListViewItemCollection
    {
        private readonly ListView _Owner;

        public BListViewItemCollection(ListView Owner) : base(Owner)
        {
            _Owner = Owner;
        }

        private ListView.ListViewItemCollection Reelle
        {
            get { return _Owner.Items; }
        }

        public new BListViewItem this[int index]
        {
            get { return (BListViewItem)Reelle[index]; }
        }

        public new int Count { get { return Reelle.Count; } }
        public new ListViewItem Add(ListViewItem value) { return Reelle.Add(value); }
        public new void AddRange(ListViewItem[] items) { Reelle.AddRange(items); }
        public new ListViewItem Insert(int index, ListViewItem item) { return Reelle.Insert(index, item); }
        public new void Remove(ListViewItem item) { Reelle.Remove(item); }
        public new void RemoveAt(int index) { Reelle.RemoveAt(index); }
        public new void Clear() { Reelle.Clear(); }
        public new int IndexOf(ListViewItem item) { return Reelle.IndexOf(item); }
        public new bool Contains(ListViewItem item) { return Reelle.Contains(item); }
        public new IEnumerator GetEnumerator() { return Reelle.GetEnumerator(); }
    }
}
