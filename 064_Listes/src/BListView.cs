using System;
using System.Windows.Forms;
using MelnoBex;

namespace Listes
{
    /// <summary>
    /// Liste à lignes de données (BListViewItem) : sélection, objet de référence de la ligne,
    /// validation de saisie par cellule, coches.
    /// </summary>
    public class BListView : VListView
    {
        public delegate void PEdit(object sender, EventArgsEdit e);

        /// <summary>
        /// Levé quand une saisie de cellule est validée.
        /// </summary>
        public event PEdit ValideChampSaisie;

        /// <summary>
        /// Levé quand une coche de ligne change.
        /// </summary>
        public event EventHandler<EventArgsCheckBox> EvCheckBoxChange;

        private readonly BListViewItemCollection _Items;

        public BListView()
        {
            _Items = new BListViewItemCollection(this);
            View = View.Details;
            FullRowSelect = true;
        }

        public new BListViewItemCollection Items
        {
            get { return _Items; }
        }

        /// <summary>
        /// Vrai : les cellules se saisissent directement dans la liste.
        /// </summary>
        public bool SaisieBox { get; set; }

        /// <summary>
        /// Vrai si une ligne est sélectionnée.
        /// </summary>
        public bool SelectValide()
        {
            return SelectedIndices.Count > 0;
        }

        /// <summary>
        /// Objet de référence (case après la dernière colonne) de la ligne donnée.
        /// </summary>
        public object GetChampDeReference(int Ligne)
        {
            BListViewItem l = Items[Ligne];
            int i = Columns.Count;
            return i < l.data.Length ? l.data[i].donnee : null;
        }

        /// <summary>
        /// Objet de référence de la ligne sélectionnée (null sans sélection).
        /// </summary>
        public object ChampDeReference
        {
            get { return SelectValide() ? GetChampDeReference(SelectedIndices[0]) : null; }
        }

        /// <summary>
        /// Nouvelle ligne aux cellules vides : une par colonne plus la case de référence.
        /// </summary>
        public BListViewItem NouvelleLigne()
        {
            return new BListViewItem(Columns.Count + 1);
        }

        /// <summary>
        /// Valide la saisie d'une cellule : lève ValideChampSaisie puis réaffiche la ligne.
        /// </summary>
        public void ValideSaisie(int Ligne, int Colonne)
        {
            if (ValideChampSaisie != null)
                ValideChampSaisie(this, new EventArgsEdit(Ligne, Colonne));
            Items[Ligne].MiseAJour(Columns.Count);
        }

        protected override void OnItemCheck(ItemCheckEventArgs e)
        {
            base.OnItemCheck(e);
            BListViewItem l = Items[e.Index];
            if (l.data.Length > 0)
                l.data[0].Check = e.NewValue;
            if (EvCheckBoxChange != null)
                EvCheckBoxChange(this, new EventArgsCheckBox(e.Index, e.NewValue));
        }
    }
}
