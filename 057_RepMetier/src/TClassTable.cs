using System;
using System.Collections;
using System.Collections.Generic;
using RepGestionBase.Replication;

namespace RepMetier
{
    /// <summary>
    /// Une ligne d'une table d'un objet métier, avec ses tables filles (construites par l'événement EvConstruction de sa
    /// TRefTable). Ses colonnes se lisent et s'écrivent par this["colonne"] ; les colonnes changées sont écrites à la
    /// sauvegarde. Sans clé (no_&lt;table&gt;), la ligne est à créer (IsCreation).
    /// Une table fille est liée à sa mère par la clé de l'une portée par l'autre.
    /// </summary>
    public partial class TClassTable : IEnumerable<TClassTable>
    {
        public readonly TRefTable Ref;
        public readonly TClassTable Parent;
        public readonly ContexteCMetier ContexteCMetier;
        public readonly Comportement Comportement;
        public readonly List<TClassTable> Filles = new List<TClassTable>();
        public MagicNumber MagicNumber = MagicNumber.CreateMagic();
        internal readonly Dictionary<string, object> _Valeurs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal readonly HashSet<string> _Modifiees = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal bool _Supprimee;
        internal readonly List<AutoCalCul> _AutoCalculs = new List<AutoCalCul>();
        internal readonly Dictionary<string, Func<Field>> _Pointeurs = new Dictionary<string, Func<Field>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Colonne calculée en base quand la ligne est insérée (compteur AutoCode...).
        /// </summary>
        public void AddAutoCalcul(AutoCalCul AutoCalcul)
        {
            _AutoCalculs.Add(AutoCalcul);
        }

        /// <summary>
        /// Levé à la sauvegarde quand les instructions de la ligne sont placées, avec la liste où elles sont.
        /// </summary>
        public event EventHandler<EventArgsInstructions> EvConstructionInstructions;

        internal void OnConstructionInstructions(List<Instruction> Instructions)
        {
            if (EvConstructionInstructions != null) EvConstructionInstructions(this, new EventArgsInstructions(this, Instructions));
        }

        public TClassTable(TClassTable Parent, TRefTable Ref, ContexteCMetier ContexteCMetier = null)
            : this(Parent, Ref, ContexteCMetier, true)
        {
        }

        /// <summary>
        /// Ligne seule (sans mère) d'un objet : écrite par Write.
        /// </summary>
        public TClassTable(TRefTable Ref, ContexteCMetier ContexteCMetier)
            : this(null, Ref, ContexteCMetier, true)
        {
        }

        internal TClassTable(TClassTable Parent, TRefTable Ref, ContexteCMetier ContexteCMetier, bool Inscrite)
        {
            this.Ref = Ref;
            this.Parent = Parent;
            this.ContexteCMetier = ContexteCMetier ?? (Parent == null ? null : Parent.ContexteCMetier);
            Comportement = new Comportement(Ref.Table, Ref.TypeRW);
            if (Ref.Alias != null) Comportement.Alias = Ref.Alias;
            if (Inscrite && Parent != null) Parent.Filles.Add(this);
            if (!(this is TClassTables)) Ref.OnConstruction(this);
        }

        public string NomTable
        {
            get { return Ref.Table; }
        }

        /// <summary>
        /// Valeur d'une colonne (null si NULL ou non lue) ; l'écrire marque la colonne changée si la valeur change.
        /// </summary>
        public object this[string Colonne]
        {
            get { object V; return _Valeurs.TryGetValue(Colonne, out V) ? V : null; }
            set
            {
                object Avant = this[Colonne];
                if (Equals(Avant, value) && _Valeurs.ContainsKey(Colonne)) return;
                _Valeurs[Colonne] = value;
                _Modifiees.Add(Colonne);
            }
        }

        /// <summary>
        /// La ligne i (une table simple n'a que la ligne 0, elle-même).
        /// </summary>
        public virtual TClassTable this[int i]
        {
            get { if (i != 0) throw new ArgumentOutOfRangeException("i"); return this; }
        }

        /// <summary>
        /// Donne à la colonne sa valeur de départ, comme lue : elle n'est pas marquée changée (une ligne créée l'écrit).
        /// </summary>
        public void SetLecture(string Colonne, object Valeur)
        {
            _Valeurs[Colonne] = Valeur;
        }

        /// <summary>
        /// La ligne de MagicNumber Magic (une table simple : elle-même), null si aucune.
        /// </summary>
        public virtual TClassTable this[MagicNumber Magic]
        {
            get { return MagicNumber.Magic == Magic.Magic ? this : null; }
        }

        public virtual int Count
        {
            get { return 1; }
        }

        /// <summary>
        /// Vrai si la ligne a sa clé (elle existe en base).
        /// </summary>
        public bool IsPrimaryKey
        {
            get { return this[Comportement.NomNo_Interne] != null; }
        }

        public bool IsCreation
        {
            get { return !IsPrimaryKey; }
        }

        public bool IsModification
        {
            get { return _Modifiees.Count > 0; }
        }

        /// <summary>
        /// Les lignes gardées (non supprimées).
        /// </summary>
        public virtual List<TClassTable> A_Afficher
        {
            get { return _Supprimee ? new List<TClassTable>() : new List<TClassTable> { this }; }
        }

        /// <summary>
        /// Vrai si la ligne est marquée supprimée.
        /// </summary>
        public bool A_Supprimer
        {
            get { return _Supprimee; }
        }

        /// <summary>
        /// Marque la ligne supprimée : à la sauvegarde elle est mise en quarantaine (ou effacée si sa table n'en a pas).
        /// </summary>
        public void Delete()
        {
            _Supprimee = true;
        }

        public void Restore()
        {
            _Supprimee = false;
        }

        public HashSet<string> GetModifiedFields()
        {
            return new HashSet<string>(_Modifiees, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lit cette table (et ses filles) de la base avec la condition donnée pour elle.
        /// </summary>
        public void Read(RepGestionBase.ContexteMetier Contexte, params ChampWhere[] Wheres)
        {
            CMetier.Lire(Contexte, this, Wheres);
        }

        /// <summary>
        /// La ligne de clé No (une table simple : elle-même si c'est sa clé), null si aucune.
        /// </summary>
        public TClassTable GetNo(string No)
        {
            foreach (TClassTable Ligne in this)
                if (Convert.ToString(Ligne[Ligne.Comportement.NomNo_Interne]) == No) return Ligne;
            return null;
        }

        /// <summary>
        /// La table fille simple nommée (nom ou alias), sinon celle à plusieurs lignes de ce nom (Count : ses lignes), ou null.
        /// </summary>
        public TClassTable GetTable(string Table)
        {
            return Filles.Find(f => !(f is TClassTables) && _Nommee(f, Table)) ?? Filles.Find(f => _Nommee(f, Table));
        }

        /// <summary>
        /// La table fille à plusieurs lignes nommée (nom ou alias), ou null.
        /// </summary>
        public TClassTables GetTables(string Table)
        {
            return (TClassTables)Filles.Find(f => f is TClassTables && _Nommee(f, Table));
        }

        /// <summary>
        /// Met Fille (table d'un autre objet, gardée telle quelle) à la place de la table fille nommée, ou l'ajoute ;
        /// la ligne prend sa clé quand elle porte cette colonne.
        /// </summary>
        public void SetTable(string Table, TClassTable Fille)
        {
            int i = Filles.FindIndex(f => _Nommee(f, Table));
            if (i >= 0) Filles[i] = Fille;
            else Filles.Add(Fille);
            string Cle = Fille.Comportement.NomNo_Interne;
            if (_Valeurs.ContainsKey(Cle) && Fille[Cle] != null) this[Cle] = Fille[Cle];
        }

        private static bool _Nommee(TClassTable T, string Table)
        {
            return string.Equals(T.Ref.Table, Table, StringComparison.OrdinalIgnoreCase) || string.Equals(T.Comportement.Alias, Table, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// La colonne vaudra le champ donné à l'écriture (la clé d'une ligne encore à insérer, par son MagicNumber).
        /// </summary>
        public void SetChampDonnee(string Colonne, Field Champ)
        {
            MagicField M = Champ as MagicField;
            _Pointer(Colonne, Champ.Value, () => new MagicField(Colonne, Convert.ToString(Champ.Value), M == null ? null : M.GetMagicNumber()));
        }

        /// <summary>
        /// Champ qui donne la valeur de la colonne à l'écriture : celui qu'elle reprend (SetChampDonnee, SetPointeurMemoire),
        /// sinon sa valeur ou, pour la clé, celle que recevra la ligne.
        /// </summary>
        public Field GetChampDonnee(string Colonne)
        {
            Func<Field> Pointeur;
            return _Pointeurs.TryGetValue(Colonne, out Pointeur) ? Pointeur() : GetMagicField(Colonne);
        }

        /// <summary>
        /// La colonne vaudra, à l'écriture, la colonne ColonneSource de la ligne Source (sa clé une fois insérée).
        /// </summary>
        public void SetPointeurMemoire(TClassTable Source, string Colonne, string ColonneSource)
        {
            _Pointer(Colonne, Source[ColonneSource], () =>
            {
                MagicField M = Source.GetMagicField(ColonneSource);
                return new MagicField(Colonne, M.Value, M.GetMagicNumber());
            });
        }

        private void _Pointer(string Colonne, object Valeur, Func<Field> Pointeur)
        {
            _Pointeurs[Colonne] = Pointeur;
            _Valeurs[Colonne] = Valeur;
            _Modifiees.Add(Colonne);
        }

        /// <summary>
        /// Instructions qui écrivent la ligne (et ses filles), en un bloc ou par blocs de TailleBlockInstructions de son
        /// objet ; l'appelant les envoie.
        /// </summary>
        public BlockInstructions Write(ContexteDeSauvegarde ContexteDeSauvegarde)
        {
            int Taille = ContexteCMetier != null && ContexteCMetier.Metier != null ? ContexteCMetier.Metier.TailleBlockInstructions : 0;
            return new BlockInstructions(CMetier.Instructions(this, ContexteDeSauvegarde.ContexteMetier), Taille);
        }

        /// <summary>
        /// Range les lignes (une table simple n'a que la sienne).
        /// </summary>
        public virtual void Sort(IComparer<TClassTable> Comparer)
        {
        }

        /// <summary>
        /// Champ valant la colonne de la ligne : sa clé une fois insérée (par MagicNumber), ou sa valeur.
        /// </summary>
        public MagicField GetMagicField(string Colonne)
        {
            return new MagicField(Colonne, Convert.ToString(this[Colonne]),
                string.Equals(Colonne, Comportement.NomNo_Interne, StringComparison.OrdinalIgnoreCase) ? MagicNumber : null);
        }

        /// <summary>
        /// Remplit la ligne lue en base (colonnes lues selon Comportement) ; rien n'est marqué changé.
        /// </summary>
        internal void Remplir(IDictionary<string, object> Valeurs)
        {
            _Lues = new Dictionary<string, object>(Valeurs, StringComparer.OrdinalIgnoreCase);
            _Valeurs.Clear();
            foreach (KeyValuePair<string, object> V in Valeurs)
                if (Comportement.Lue(V.Key) || string.Equals(V.Key, Comportement.NomNo_Interne, StringComparison.OrdinalIgnoreCase))
                    _Valeurs[V.Key] = V.Value;
            _Modifiees.Clear();
            _Supprimee = false;
            if (this[Comportement.NomNo_Interne] != null) MagicNumber.Cle = Convert.ToString(this[Comportement.NomNo_Interne]);
        }

        public virtual IEnumerator<TClassTable> GetEnumerator()
        {
            yield return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
