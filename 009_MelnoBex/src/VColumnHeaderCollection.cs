using System;
using System.Windows.Forms;
using Win32Types;

namespace MelnoBex
{
    /// <summary>
    /// Colonnes d'une VListView ; l'indexeur rend des VColumnHeader (une colonne simple est
    /// remplacée par un VColumnHeader équivalent à l'ajout).
    /// </summary>
    public class VColumnHeaderCollection : ListView.ColumnHeaderCollection
    {
        private readonly ListView _Owner;

        public VColumnHeaderCollection(ListView Owner) : base(Owner)
        {
            _Owner = Owner;
        }

        /// <summary>
        /// Fenêtre de l'en-tête de la liste (IntPtr.Zero tant que la liste n'a pas de fenêtre).
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                if (!_Owner.IsHandleCreated)
                    return IntPtr.Zero;
                try
                {
                    return Win32.SendMessage(_Owner.Handle, Win32.LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
                }
                catch (EntryPointNotFoundException)
                {
                    return IntPtr.Zero;
                }
                catch (DllNotFoundException)
                {
                    return IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Applique les icônes d'en-tête : la liste d'images de la VListView est passée à
        /// l'en-tête et chaque colonne reprend son icône d'état.
        /// </summary>
        public void ActiveIcon()
        {
            VListView v = _Owner as VListView;
            IntPtr h = Handle;
            if (v != null && v.HeaderImageList != null && h != IntPtr.Zero)
                Win32.SendMessage(h, Win32.HDM_SETIMAGELIST, IntPtr.Zero, v.HeaderImageList.Handle);
            for (int i = 0; i < Count; i++)
                this[i].ImageIndex = this[i].StateImageIndex;
        }

        public new VColumnHeader this[int index]
        {
            get
            {
                ColumnHeader c = Reelles[index];
                VColumnHeader v = c as VColumnHeader;
                if (v == null)
                {
                    v = new VColumnHeader { Text = c.Text, Width = c.Width, TextAlign = c.TextAlign, Name = c.Name, Tag = c.Tag };
                    v.StateImageIndex = -1;
                    Reelles.RemoveAt(index);
                    Reelles.Insert(index, v);
                }
                return v;
            }
        }

        // Tout passe par la collection de la liste elle-même : sous Mono, une collection créée
        // pour la liste garderait sa propre suite de colonnes, que la liste n'afficherait pas.
        private ListView.ColumnHeaderCollection Reelles
        {
            get { return _Owner.Columns; }
        }

        public new int Count { get { return Reelles.Count; } }
        public override int Add(ColumnHeader value) { return Reelles.Add(value); }
        public override void AddRange(ColumnHeader[] values) { Reelles.AddRange(values); }
        public new void Insert(int index, ColumnHeader value) { Reelles.Insert(index, value); }
        public override void Remove(ColumnHeader column) { Reelles.Remove(column); }
        public override void RemoveAt(int index) { Reelles.RemoveAt(index); }
        public override void Clear() { Reelles.Clear(); }
        public new int IndexOf(ColumnHeader value) { return Reelles.IndexOf(value); }
        public new bool Contains(ColumnHeader value) { return Reelles.Contains(value); }
        public new System.Collections.IEnumerator GetEnumerator() { return Reelles.GetEnumerator(); }
    }
}
