/*
 * Maps rows of the bon table to TBon objects and collects them in TBons. The static factories on
 * both classes attach a SQLDirectReader to a new object and call Read with a WHERE condition on
 * bon. String keys have any single quote doubled, and null is turned into an empty string.
 * Property setters store the new value and set _Modifier only when it differs, so assigning an
 * unchanged value leaves the object unmodified. InstructionWrite places the linked BCode's write
 * instructions ahead of the bon's own, nesting the bon under the code's first instruction when the
 * code produced one.
 */
using System;

using System.Collections.Generic;

using RepGestionSQL;
using RepGestionBase;
using RepGestionBase.Replication;
using RepCommon;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Collection of TBon; each factory builds a new collection and hands one WHERE condition on
	/// bon to Read.
	/// </summary>
	public class TBons : TClassWrites<TBon>
	{
		/// <summary>
		/// Selects the bons whose no_modreg belongs to a modreg row of the given sale line, through
		/// a subquery. Example: No_LigVte O'Neil becomes the literal 'O''Neil' in the condition,
		/// and null becomes ''.
		/// </summary>
		public static TBons CreateOnLigVte(string No_LigVte, SQLDirectReader Source)
		{
			TBons b = new TBons();
			b.Traitment = Source;
			b.Read(string.Format("bon.no_modreg IN(SELECT no_modreg FROM modreg WHERE no_ligvte = '{0}')", (No_LigVte ?? "").Replace("'", "''")));
			return b;
		}

		/// <summary>
		/// Unlike CreateOnLigVte, filters on the bon's own no_ligvte column instead of going
		/// through modreg.
		/// </summary>
		public static TBons CreateOnNo_LigVte(string No_LigVte, SQLDirectReader Source)
		{
			TBons b = new TBons();
			b.Traitment = Source;
			b.Read(string.Format("bon.no_ligvte = '{0}'", (No_LigVte ?? "").Replace("'", "''")));
			return b;
		}
		public static TBons CreateOnModReg(List<string> ListModReg, SQLDirectReader Source)
		{
			TBons b = new TBons();
			b.Traitment = Source;
			// The IN list text comes from StringSQL.GenerationIN over ListModReg and is inserted
			// as returned, with no quote doubling in this method.
			b.Read(string.Format("bon.no_modreg IN({0})", RepCommon.StringSQL.GenerationIN(ListModReg)));
			return b;
		}
	}

	/// <summary>
	/// One bon row. The link keys No_Membre, No_LigVte, No_ModReg and No_Si_EntCdeCli start at
	/// %nil%, the same value SetCarte writes back when no member applies.
	/// </summary>
	public class TBon : TClassWrite
    {
        #region variable
        internal String _I_No_Bon = "";
        internal String _C_No_Membre = "%nil%";
        internal String _C_No_LigVte = "%nil%";
        internal String _C_No_Code;
        internal String _C_No_Monnaies;
        /// <summary>
        /// The three dates start at DateTime.MinValue until they are set or read.
        /// </summary>
        internal DateTime _C_Date_Emis = System.DateTime.MinValue;
        internal DateTime _C_Date_Retour = System.DateTime.MinValue;
        internal Decimal _C_Montant;
        internal int _C_Type_Bon;
        internal DateTime _C_Date_Validite = System.DateTime.MinValue;
        internal String _C_No_ModReg = "%nil%";
        internal int _C_N_Retour;
        internal int _C_Flag;
        internal String _C_Libelle;
        internal int _C_Quarantaine;
        /// <summary>
        /// Set by SetN_Retour when the return count changes; InstructionWrite keeps the n_retour
        /// column only while this is true.
        /// </summary>
        bool _N_Retour = false;
        internal String _C_No_Si_EntCdeCli = "%nil%";
		#endregion
		#region [NonWrited]
		/// <summary>
		/// Linked objects tagged NonWrited; the constructor gives each of them its own table alias.
		/// </summary>
		[NonWrited]
        private BCode _Code = new BCode();
		[NonWrited]
		private LMonnaies _Monnaies = new LMonnaies();
		#endregion
        public TBon()
        {
            // Aliases mbon, pbon and cbon are assigned once here, for the currency list, its
            // parities and the code.
            _Monnaies.AliasTable = "mbon";
			_Monnaies.Parites.AliasTable = "pbon";
            _Code.AliasTable = "cbon";
        }

		#region Propriétés
		public LMonnaies Monnaies
		{
			get { return _Monnaies; }
		}//fin Montant

        /// <summary>
        /// Stored as an int and cast to TypeQuarantaine both ways; an int read back is cast without
        /// any range check, as with Type_Bon.
        /// </summary>
        public TypeQuarantaine Quarantaine
        {
            get { return (TypeQuarantaine)_C_Quarantaine; }
            set
            {
                if (_C_Quarantaine != (int)value)
                {
                    _C_Quarantaine = (int)value;
                    _Modifier = true;
                }
            }
        }//fin Libelle

        public String Libelle
        {
            get { return _C_Libelle; }
            set
            {
                if (_C_Libelle != value)
                {
                    _C_Libelle = value;
                    _Modifier = true;
                }
            }
        }//fin Libelle

        public string No_LigVte
        {
            get { return _C_No_LigVte; }
            set
            {
                if (_C_No_LigVte != value)
                {
                    _C_No_LigVte = value;
                    _Modifier = true;
                }
            }
        }//fin No_LigVte

        public String No_Si_EntCdeCli
        {
            get { return _C_No_Si_EntCdeCli; }
            set
            {
                if (_C_No_Si_EntCdeCli != value)
                {
                    _C_No_Si_EntCdeCli = value;
                    _Modifier = true;
                }
            }
        }//fin No_Si_EntCdeCli

        public string No_ModReg
        {
            get { return _C_No_ModReg; }
            set
            {
                if (_C_No_ModReg != value)
                {
                    _C_No_ModReg = value;
                    _Modifier = true;
                }
            }
        }//fin No_ModReg

        public BCode Code
        {
            get { return _Code; }
        }//fin Code

        public String No_Code
        {
            get { return _C_No_Code; }
            set
            {
                if (_C_No_Code != value)
                {
                    _C_No_Code = value;
                    _Modifier = true;
                }
            }
        }//fin No_Code

        public String No_Monnaies
        {
            get { return _C_No_Monnaies; }
            set
            {
                if (_C_No_Monnaies != value)
                {
                    _C_No_Monnaies = value;
                    _Modifier = true;
                }
            }
        }//fin No_Monnaies

        public String No_Membre
        {
            get { return _C_No_Membre; }
            set
            {
                if (_C_No_Membre != value)
                {
                    _C_No_Membre = value;
                    _Modifier = true;
                }
            }
        }//fin No_Membre

        public DateTime Date_Emis
        {
            get { return _C_Date_Emis; }
            set
            {
                if (_C_Date_Emis != value)
                {
                    _C_Date_Emis = value;
                    _Modifier = true;
                }
            }
        }//fin Date_Emis

        public DateTime Date_Retour
        {
            get { return _C_Date_Retour; }
            set
            {
                if (_C_Date_Retour != value)
                {
                    _C_Date_Retour = value;
                    _Modifier = true;
                }
            }
        }//fin Date_Retour

        public Decimal Montant
        {
            get { return _C_Montant; }
            set
            {
                if (_C_Montant != value)
                {
                    _C_Montant = value;
                    _Modifier = true;
                }
            }
        }//fin Montant

        public TType_Bon Type_Bon
        {
            get { return (TType_Bon)_C_Type_Bon; }
            set
            {
                if (_C_Type_Bon != (int)value)
                {
                    _C_Type_Bon = (int)value;
                    _Modifier = true;
                }
            }
        }//fin Type_Bon

        /// <summary>
        /// Read-only: the count changes only through SetN_Retour, which also records that n_retour
        /// must be written.
        /// </summary>
        public int N_Retour
        {
            get
            {
                return _C_N_Retour;
            }
        }//fin _C_N_Retour

        public int Flag
        {
            get { return _C_Flag; }
            set
            {

                if (_C_Flag != value)
                {
                    _C_Flag = value;
                    _Modifier = true;
                }
            }
        }//fin Flag

        public DateTime Date_Validite
        {
            get
            {
                return _C_Date_Validite;
            }

            set
            {
                if (_C_Date_Validite != value)
                {
                    _C_Date_Validite = value;
                    _Modifier = true;
                }
            }
        }//fin Date_Validite
		#endregion

        /// <summary>
        /// Example: with _C_N_Retour at 2, SetN_Retour(3) stores 3 and sets both _Modifier and
        /// _N_Retour; SetN_Retour(2) at that point would change nothing.
        /// </summary>
        public void SetN_Retour(int N_Retour)
        {
            if (_C_N_Retour != N_Retour)
            {
                _C_N_Retour = N_Retour;
                _Modifier = true;
                _N_Retour = true;
            }
        }


        /// <summary>
        /// Loads one bon by its no_bon key.
        /// </summary>
        public static TBon CreateOnBon(String No_Bon, SQLDirectReader Source)
        {
            TBon b = new TBon();
            b.Traitment = Source;
            b.Read("bon.no_bon = '" + (No_Bon ?? "").Replace("'", "''") + "'");
            return b;
        }//fin CreateonBon

        public static TBon CreateOnCode(String Code, SQLDirectReader Source)
        {
            TBon b = new TBon();
            b.Traitment = Source;
            // Matches the code row with this code text and the int value of TTypeDeCode.Bon as its
            // type, then selects the bon pointing to that no_code.
            b.Read(string.Format("bon.no_code  = (SELECT no_code FROM code WHERE code = '{0}' AND type = '{1}')", (Code ?? "").Replace("'", "''"),(int)RepCommon.TTypeDeCode.Bon));
            return b;
        }//fin CreateOnCode

        public override Instructions InstructionWrite()
        {
            AutoClean();
            // Commandes à executer 
            Instructions voInstructions = new Instructions();

            // The code's instructions go first so that, when there are any, the bon's write can be
            // nested under the first of them.
            voInstructions.Add(_Code.InstructionWrite());
			// With no code instruction, the bon's write becomes a top-level entry of the batch
			// instead.
			if (voInstructions.Count > 0)
				voInstructions[0].Instructions.Add(base.InstructionWrite());
			else
				voInstructions.Add(base.InstructionWrite());
            // Unless SetN_Retour changed the count, the n_retour field is removed from the
            // instruction, so this write does not carry it. Instruction must be an InstructionIU
            // here, or the cast throws InvalidCastException.
            if (Instruction != null && !_N_Retour)
            {
				Field vField = ((InstructionIU)Instruction).Fields.ReturnObject("n_retour");
				if (vField != null)
					((InstructionIU)Instruction).Fields.Remove(vField);
            }
            return voInstructions;
        }//fin InstructionWrite

        /// <summary>
        /// Copies the member's No_Interne only when the card and its member both report ReadOk. A
        /// null or unread card, or a card without a readable member, resets No_Membre to %nil%.
        /// _Modifier is set only when the stored key actually changes.
        /// </summary>
        public void SetCarte(LCarte Carte)
        {
            if (Carte != null && Carte.ReadOk())
            {
                if (Carte.Membre != null && Carte.Membre.ReadOk())
                {
                    if (_C_No_Membre != Carte.Membre.No_Interne)
                    {
                        _C_No_Membre = Carte.Membre.No_Interne;
                        _Modifier = true;
                    }
                }
                else if (_C_No_Membre != "%nil%")
                {
                    _C_No_Membre = "%nil%";
                    _Modifier = true;
                }
            }
            else if (_C_No_Membre != "%nil%")
            {
                _C_No_Membre = "%nil%";
                _Modifier = true;
            }
        }
    }
}
