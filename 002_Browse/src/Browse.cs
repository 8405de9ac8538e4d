using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Listes;

namespace Browse
{
    /// <summary>
    /// Liste de consultation : un clic sur un en-tête trie les lignes sur cette colonne
    /// (un second clic inverse l'ordre), si DoitOnTrier le permet.
    /// </summary>
    public partial class Browse : BListView
    {
        private int _ColonneTri = -1;
        private bool _Croissant = true;

        /// <summary>
        /// Autorise le tri par clic sur les en-têtes.
        /// </summary>
        [DefaultValue(true)]
        public bool Tri { get; set; } = true;

        /// <summary>
        /// Décide si le clic sur un en-tête trie la liste.
        /// </summary>
        public virtual bool DoitOnTrier()
        {
            return Tri;
        }

        protected override void OnColumnClick(ColumnClickEventArgs e)
        {
            base.OnColumnClick(e);
            if (!DoitOnTrier())
                return;
            _Croissant = e.Column == _ColonneTri ? !_Croissant : true;
            _ColonneTri = e.Column;
            ListViewItemSorter = new Comparateur(_ColonneTri, _Croissant);
            Sort();
        }

        private class Comparateur : IComparer
        {
            private readonly int _Colonne;
            private readonly bool _Croissant;

            public Comparateur(int Colonne, bool Croissant)
            {
                _Colonne = Colonne;
                _Croissant = Croissant;
            }

            private object Valeur(object Ligne)
            {
                BListViewItem b = Ligne as BListViewItem;
                if (b != null && _Colonne < b.data.Length && b.data[_Colonne].donnee != null)
                    return b.data[_Colonne].donnee;
                ListViewItem l = (ListViewItem)Ligne;
                return _Colonne < l.SubItems.Count ? l.SubItems[_Colonne].Text : "";
            }

            public int Compare(object x, object y)
            {
                object a = Valeur(x), b = Valeur(y);
                int r = a is IComparable && a.GetType() == b.GetType()
                    ? ((IComparable)a).CompareTo(b)
                    : string.Compare(Convert.ToString(a), Convert.ToString(b), StringComparison.CurrentCultureIgnoreCase);
                return _Croissant ? r : -r;
            }
        }
    }
}
