/*
 * Describes selector lines attached to a parameter record through No_ParamChAuto and writes their
 * collection as replication instructions. The collection can be rebuilt from two other
 * collections. Its write first deletes rows whose numbers were known initially but are gone from
 * the list, then appends each remaining line's own instructions.
 */
using System;
using GestionBase.ClassWrite.Jointures;

namespace GestionBase.ClassWrite
{
    #region TSelecteurChAuto

    /// <summary>
    /// Représente la class de gestion pour l'écriture de des SelecteurChAuto
    /// </summary>
    public class TSelecteurChAuto : TClassWrite
    {
        #region Variables

        /// <summary>
        /// The {0} placeholder takes the column list to select. The left joins from article keep
        /// articles that lack a critmod, size label or model, with those columns null.
        /// </summary>
        public const string ControleFiltre = "SELECT a.no_article, {0} FROM article AS a LEFT JOIN critmod AS c ON(a.no_critmod = c.no_critmod) LEFT JOIN libtaille AS lt ON (a.no_libtaille = lt.no_libtaille) LEFT JOIN modele AS m ON(m.no_modele = c.no_modele)";

		internal string _I_No_SelecteurChAuto							="";
		internal string _C_Libelle										="";
		internal string _C_ParamSelecteur								="";
		internal string _C_Arrondi										="";
		internal string _C_No_ParamChAuto								="";
		internal decimal _C_Donnee										;
        internal int _C_Type											;
        internal int _C_Quarantaine										;



        public string Arrondi
        {
            get { return _C_Arrondi; }
            set
            {
                if (_C_Arrondi != value)
                {
                    _C_Arrondi = value;
                    _Modifier = true;
                }
            }
        }

        public string No_ParamChAuto
        {
            get { return _C_No_ParamChAuto; }
            set
            {
                if (_C_No_ParamChAuto != value)
                {
                    _C_No_ParamChAuto = value;
                    _Modifier = true;
                }
            }
        }

        public string Libelle
        {
            get { return _C_Libelle; }
            set
            {
                if (_C_Libelle != value.ToLower())
                {
                    _C_Libelle = value.ToLower();
                    _Modifier = true;
                }
            }
        }

        public string ParamSelecteur
        {
            get { return _C_ParamSelecteur; }
            set
            {
                if (_C_ParamSelecteur != value)
                {
                    _C_ParamSelecteur = value;
                    _Modifier = true;
                }
            }
        }

        public decimal Donnee
        {
            get { return _C_Donnee; }
            set
            {
                if (_C_Donnee != value)
                {
                    _C_Donnee = value;
                    _Modifier = true;
                }
            }
        }

        /// <summary>
        /// The type is stored as an int, and the getter casts it back without a range check, so a
        /// stored number not defined in the enum is returned as that raw value.
        /// </summary>
        public RepCommon.TypeSelecteurChAuto  Type
        {
            get { return (RepCommon.TypeSelecteurChAuto)_C_Type; }
            set
            {
                if (_C_Type != (int)value)
                {
                    _C_Type = (int)value;
                    _Modifier = true;
                }
            }
        }

        public int Quarantaine
        {
            get { return _C_Quarantaine; }
            set
            {
                if (_C_Quarantaine != value)
                {
                    _C_Quarantaine = value;
                    _Modifier = true;
                }
            }
        }
        #endregion
    }

    #endregion

    #region TSelecteurChAutos

    public class TSelecteurChAutos : TClassWrites<TSelecteurChAuto>
    {
        /// <summary>
        /// Clears this collection, then adds every item of ClassWrites1 followed by every item of
        /// ClassWrites2. Each item must be a TSelecteurChAuto or the loop throws
        /// InvalidCastException. Passing this collection as an argument empties it before it is
        /// read.
        /// </summary>
        public void Implementation(TClassWrites ClassWrites1, TClassWrites ClassWrites2)
        {
            this.Clear();
            foreach (TSelecteurChAuto Value in ClassWrites1)
                this.Add(Value);
            foreach (TSelecteurChAuto Value in ClassWrites2)
                this.Add(Value);
        }

        public override RepGestionBase.Replication.Instructions InstructionWrite()
        {
            RepGestionBase.Replication.Instructions Res = new RepGestionBase.Replication.Instructions();
            // For example, initial numbers A, B, C and current items A, C, D give a delete for B,
            // then the writes of A, C and D, so deletions always come first. With no initial list,
            // nothing is deleted.
            if (_ListeNoInitial != null) //En cas de changement de référentiel, il faut tous detruire a chaque fois
                foreach (TClassWrite ClassWrite in _ListeNoInitial)
                    if (RetClassWrite(ClassWrite.No_Interne) == null)
                    {
                        RepGestionBase.Replication.InstructionDelete Inst = new RepGestionBase.Replication.InstructionDelete(GetNameTable(), ClassWrite.No_Interne);
                        Res.Add(Inst);
                    }
            foreach (TClassWrite ClassWrite in this)
                Res.Add(ClassWrite.InstructionWrite());
            return Res;
        }
    }
    #endregion
}
