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
                ColumnHeader c = base[index];
                VColumnHeader v = c as VColumnHeader;
                if (v == null)
                {
                    v = new VColumnHeader { Text = c.Text, Width = c.Width, TextAlign = c.TextAlign, Name = c.Name, Tag = c.Tag };
                    v.StateImageIndex = -1;
                    base.RemoveAt(index);
                    base.Insert(index, v);
                    Relie();
                }
                return v;
            }
        }

        // Sous Mono, une collection créée pour la liste garde sa propre suite de colonnes : les
        // colonnes ajoutées ici sont alors reportées dans celle de la liste (affichage, Index).
        public override int Add(ColumnHeader value) { int i = base.Add(value); Relie(); return i; }
        public override void AddRange(ColumnHeader[] values) { base.AddRange(values); Relie(); }
        public override void Remove(ColumnHeader column) { base.Remove(column); Relie(); }
        public override void RemoveAt(int index) { base.RemoveAt(index); Relie(); }
        public override void Clear() { base.Clear(); Relie(); }

        private void Relie()
        {
            ListView.ColumnHeaderCollection reelles = _Owner.Columns;
            if (ReferenceEquals(reelles, this)) return;
            bool pareilles = reelles.Count == Count;
            for (int i = 0; pareilles && i < Count; i++)
                pareilles = ReferenceEquals(reelles[i], base[i]);
            if (pareilles) return;
            reelles.Clear();
            for (int i = 0; i < Count; i++)
                reelles.Add(base[i]);
        }
    }
}
