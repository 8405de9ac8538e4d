using System.Collections.Generic;
using RepGestionBase.Replication;

namespace RepMetier
{
    /// <summary>
    /// Table fille à plusieurs lignes : chaque ligne est une TClassTable construite sur la même TRefTable.
    /// </summary>
    public class TClassTables : TClassTable
    {
        internal readonly List<TClassTable> _Lignes = new List<TClassTable>();

        public TClassTables(TClassTable Parent, TRefTable Ref, ContexteCMetier ContexteCMetier = null)
            : base(Parent, Ref, ContexteCMetier, true)
        {
        }

        /// <summary>
        /// Liste sans ligne mère (toutes les lignes de la table, lues par Read).
        /// </summary>
        public TClassTables(TRefTable Ref, ContexteCMetier ContexteCMetier)
            : this(null, Ref, ContexteCMetier)
        {
        }

        /// <summary>
        /// Retire la ligne : enregistrée, elle est marquée supprimée (écrite à la sauvegarde) ; créée, elle est ôtée.
        /// </summary>
        public void Remove(TClassTable Ligne)
        {
            if (Ligne.IsPrimaryKey) Ligne.Delete();
            else _Lignes.Remove(Ligne);
        }

        public override TClassTable this[int i]
        {
            get { return _Lignes[i]; }
        }

        public override int Count
        {
            get { return _Lignes.Count; }
        }

        public override List<TClassTable> A_Afficher
        {
            get { return _Lignes.FindAll(l => !l._Supprimee); }
        }

        public override void Sort(IComparer<TClassTable> Comparer)
        {
            _Lignes.Sort(Comparer);
        }

        public override TClassTable this[MagicNumber Magic]
        {
            get { return _Lignes.Find(l => l.MagicNumber.Magic == Magic.Magic); }
        }

        /// <summary>
        /// Ajoute une ligne à créer ; EvAddNewClassTable de la TRefTable la prépare avec Champs.
        /// </summary>
        public TClassTable AddNewClassTable(object Champs = null)
        {
            TClassTable Ligne = NouvelleLigne();
            Ref.OnAddNewClassTable(Ligne, Champs);
            return Ligne;
        }

        internal TClassTable NouvelleLigne()
        {
            TClassTable Ligne = new TClassTable(Parent, Ref, ContexteCMetier, false);
            _Lignes.Add(Ligne);
            return Ligne;
        }

        public override IEnumerator<TClassTable> GetEnumerator()
        {
            return _Lignes.GetEnumerator();
        }
    }
}
