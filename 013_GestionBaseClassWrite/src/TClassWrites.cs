using System;
using System.Collections;
using System.Collections.Generic;
using RepGestionSQL;
using RepGestionBase.Replication;

namespace GestionBase.ClassWrite
{
    /// <summary>
    /// Liste d'enregistrements d'une même table (liste fille d'un TClassWrite ou liste lue seule).
    /// </summary>
    public interface ITClassWrites
    {
        string GetNameTable();
        bool IsCreateInstruction();
        Instructions InstructionWrite();
    }

    /// <summary>
    /// Base non typée des listes d'enregistrements : lecture par Read(where) sur le modèle DonneeDeRef, écriture de
    /// chaque élément quand l'un d'eux a changé ou que la liste n'est plus celle lue (_ListeNoInitial).
    /// </summary>
    public abstract class TClassWrites : ITClassWrites, IEnumerable, ICloneable
    {
        protected internal List<TClassWrite> _Elements = new List<TClassWrite>();
        [NonClone]
        protected internal SQLDirectReader _Traitment;
        /// <summary>
        /// Conditions ajoutées à la lecture de la liste.
        /// </summary>
        public string Conditions = "";
        protected internal string _Lien = null;

        public SQLDirectReader Traitment
        {
            get { return _Traitment; }
            set { _Traitment = value; }
        }

        /// <summary>
        /// Modèle des éléments lus : ses jointures, alias et conditions sont ceux de chaque élément.
        /// </summary>
        internal abstract TClassWrite Modele { get; }

        internal abstract IList Initiaux { get; }

        public int Count
        {
            get { return _Elements.Count; }
        }

        public virtual string AliasTable
        {
            get { return Modele.AliasTable; }
            set { Modele.AliasTable = value; }
        }

        public string Jointure
        {
            get { return Modele.Jointure; }
            set { Modele.Jointure = value; }
        }

        public string GetNameTable()
        {
            return Modele.GetNameTable();
        }

        public string GetAliasTable()
        {
            return Modele.GetAliasTable();
        }

        public void AddClassWrite(TClassWrite ClassWrite)
        {
            _Elements.Add(ClassWrite);
        }

        public void Clear()
        {
            _Elements.Clear();
        }

        public void RemoveClassWrite(TClassWrite ClassWrite)
        {
            _Elements.Remove(ClassWrite);
        }

        public void RemoveAt(int Index)
        {
            _Elements.RemoveAt(Index);
        }

        public void Sort(IComparer Comparer)
        {
            _Elements.Sort((x, y) => Comparer.Compare(x, y));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _Elements.GetEnumerator();
        }

        #region Lecture
        /// <summary>
        /// Lit les enregistrements qui répondent à Where (et à Conditions) : ils remplacent le contenu de la liste et
        /// deviennent la liste initiale.
        /// </summary>
        public void Read(string Where)
        {
            _Elements.Clear();
            Initiaux.Clear();
            TClassWrite Ref = Modele;
            string Filtre = string.IsNullOrEmpty(Conditions) ? Where : (string.IsNullOrEmpty(Where) ? Conditions : "(" + Where + ") AND (" + Conditions + ")");
            var Req = new TClassWrite.Requete();
            Req.Ajouter(Ref, Ref.GetAliasTable());
            var ListSDs = new List<ITClassWrites>();
            var Lecture = new SQLDirectReader(_Traitment == null ? null : _Traitment.SQLConnection, Req.Sql(Ref.GetNameTable(), Ref.GetAliasTable(), Filtre, Ref.AddOn, 0, Ref.NomCle));
            Lecture.DatasTraitment += delegate(SQLDirectReader Reader, SQLReaderResult Resultat)
            {
                while (Resultat.DataReader.Read())
                {
                    var Element = (TClassWrite)Ref.Clone();
                    Element.Traitment = _Traitment;
                    Element.Construction(Resultat.DataReader, Req.Index, ListSDs);
                    if (!Element.ReadOk()) continue;
                    _Elements.Add(Element);
                    Initiaux.Add(Element);
                }
            };
            Lecture.Execute(_Traitment);
            TClassWrite.Requete.LireListes(ListSDs, _Traitment);
        }

        /// <summary>
        /// Rattache la liste fille à l'enregistrement lu : ses éléments portent sa clé (ou lui porte la leur).
        /// </summary>
        internal bool Lier(TClassWrite Parent)
        {
            TClassWrite Ref = Modele;
            string Alias = Ref.GetAliasTable();
            _Lien = null;
            if (Parent.NomCle != null && Ref.AColonne(Parent.NomCle))
                _Lien = string.Format("{0}.{1} = '{2}'", Alias, Parent.NomCle, Parent.No_Interne.Replace("'", "''"));
            else if (Ref.NomCle != null && Parent.AColonne(Ref.NomCle))
            {
                object Valeur = Parent._ListChamps.Find(c => c.Name == Ref.NomCle).FieldInfo.GetValue(Parent);
                _Lien = string.Format("{0}.{1} = '{2}'", Alias, Ref.NomCle, Convert.ToString(Valeur).Replace("'", "''"));
            }
            _Elements.Clear();
            Initiaux.Clear();
            return _Lien != null;
        }

        internal void LireLien()
        {
            Read(_Lien);
        }
        #endregion

        #region Ecriture
        /// <summary>
        /// Vrai si un élément (ou une de ses listes filles) a changé, ou si des éléments ont été ajoutés ou retirés depuis la lecture.
        /// </summary>
        public virtual bool IsCreateInstruction()
        {
            if (_Elements.Count != Initiaux.Count) return true;
            foreach (TClassWrite Element in _Elements)
                if (Element.IsCreateInstruction() || Element.ListesAEcrire() || !Initiaux.Contains(Element)) return true;
            return false;
        }

        /// <summary>
        /// Instructions de chaque élément, si la liste a changé.
        /// </summary>
        public virtual Instructions InstructionWrite()
        {
            var Res = new Instructions();
            if (!IsCreateInstruction()) return Res;
            foreach (TClassWrite Element in _Elements) Res.Add(Element.InstructionWrite());
            return Res;
        }
        #endregion

        public virtual object Clone()
        {
            return TClassWrite.Copie(this, new Dictionary<object, object>());
        }
    }

    /// <summary>
    /// Liste typée d'enregistrements T.
    /// </summary>
    public class TClassWrites<T> : TClassWrites, IEnumerable<T> where T : TClassWrite, new()
    {
        protected internal T _DonneeDeRef = new T();
        /// <summary>
        /// Eléments tels que lus (pour retrouver ceux qui ont été retirés).
        /// </summary>
        public List<T> _ListeNoInitial = new List<T>();

        public T DonneeDeRef
        {
            get { return _DonneeDeRef; }
        }

        internal override TClassWrite Modele
        {
            get { return _DonneeDeRef; }
        }

        internal override IList Initiaux
        {
            get { return _ListeNoInitial; }
        }

        public T this[int Index]
        {
            get { return (T)_Elements[Index]; }
            set { _Elements[Index] = value; }
        }

        public void Add(T Element)
        {
            _Elements.Add(Element);
        }

        public void Insert(int Index, T Element)
        {
            _Elements.Insert(Index, Element);
        }

        public bool Remove(T Element)
        {
            return _Elements.Remove(Element);
        }

        /// <summary>
        /// Remplace les éléments par ceux de Source (les mêmes objets) ; ceux lus et absents de Source sont retirés.
        /// </summary>
        public void Implementation(TClassWrites<T> Source)
        {
            _Elements.Clear();
            foreach (T Element in Source) _Elements.Add(Element);
        }

        public int IndexOf(T Element)
        {
            return _Elements.IndexOf(Element);
        }

        public bool Contains(T Element)
        {
            return _Elements.Contains(Element);
        }

        /// <summary>
        /// L'élément de clé No_Interne, ou null.
        /// </summary>
        public T RetClassWrite(string No_Interne)
        {
            return (T)_Elements.Find(e => e.No_Interne == No_Interne);
        }

        public IEnumerator<T> GetEnumerator()
        {
            foreach (TClassWrite Element in _Elements.ToArray()) yield return (T)Element;
        }

        IEnumerator<T> IEnumerable<T>.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
