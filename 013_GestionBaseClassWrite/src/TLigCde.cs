/*
 * Describes an order line linked to an order header, a criterion and a multi-packaging line, with
 * its DetCdes details. String keys are stored in lower case, and writing the line builds
 * instructions that are tied to a pending criterion insert and to detail inserts.
 */
using System;
using TemplateObjet;
using Parametre;

using RepCommon;
using RepGestionBase;
using RepGestionBase.Replication;

using RepGestionSQL;

namespace GestionBase.ClassWrite {
	#region Classe TLigCde
	public class TLigCde : TClassWrite {
		#region Déclaration des variables internes
		internal DateTime _C_Date_Liv;
		internal string _C_No_EntCde;
		internal string _C_No_Critmod;
		internal string _C_Code_Ligne;
		internal string _C_Ligmulti;
		#endregion
		#region Déclaration des propriétés
		public TDetCdes DetCdes { get { return _DetCdes; } }
		[NonWrited]
		[NonReaded]
		internal SCritMod _CritMod;
		public SCritMod CritMod { get { return _CritMod; } }

		public string No_EntCde {
			get { return _C_No_EntCde; }
			set {
				// Comparing the lower-cased value means a change of letter case alone does not
				// mark the line modified; a null value throws here.
				if (_C_No_EntCde != value.ToLower()) {
					_C_No_EntCde = value.ToLower();
					_Modifier = true;
				}
			}
		}
		public DateTime Date_Liv {
			get { return _C_Date_Liv; }
			set {
				if (_C_Date_Liv != value) {
					_C_Date_Liv = value;
					_Modifier = true;
				}
			}
		}
		/// <summary>
		/// Critère d'utilisation du tableau 3D.
		/// </summary>
		public string No_Critmod {
			get { return _C_No_Critmod; }
			set {
				if (_C_No_Critmod != value.ToLower()) {
					_C_No_Critmod = value.ToLower();
					_Modifier = true;
				}
			}
		}
		/// <summary>
		/// Code Ligne
		/// </summary>
		public string Code_Ligne {
			get { return _C_Code_Ligne; }
			set {
				if (_C_Code_Ligne != value.ToLower()) {
					_C_Code_Ligne = value.ToLower();
					_Modifier = true;
				}
			}
		}
		/// <summary>
		/// Ligne multi-conditionnement
		/// </summary>
		public string Ligmulti {
			get { return _C_Ligmulti; }
			set {
				if (_C_Ligmulti != value.ToLower()) {
					_C_Ligmulti = value.ToLower();
					_Modifier = true;
				}
			}
		}
		#endregion
		#region Déclaration des variables
		internal TDetCdes _DetCdes = new TDetCdes();
		internal string _I_No_LigCde = "";
		#endregion
		#region Constructeur
		public TLigCde() {
			// The line reads with a RIGHT join, and its code_ligne and ligmulti columns get
			// AutoCode and AutoMulti calculations.
			Jointure = "RIGHT";
			_AutoCalCul = new AutoCalCul[] { new AutoCode("code_ligne", "no_entcde", "", ""), new AutoMulti("ligmulti") };
		}

		#endregion
		#region Fonction d'instance
		public static TLigCde CreateLigCde(string No_Critmod, SQLDirectReader Source) {
			TLigCde Structure = new TLigCde() { Traitment = Source };
			Structure.Read("ligcde.no_critmod = '" + EchapperSQL(No_Critmod) + "'");
			return Structure;
		}

		private static string EchapperSQL(string Valeur) {
			return Valeur == null ? null : Valeur.Replace("'", "''");
		}
		/// <summary>
		/// Modification du crit.
		/// </summary>
		public void SetCritMod(SCritMod CritMod) {
			// CritMod must not be null. Its No_Interne becomes the line's criterion number, so the
			// line follows the criterion it was given.
			_CritMod = CritMod;
			if(No_Critmod != _CritMod.No_Interne) {
				No_Critmod = _CritMod.No_Interne;
				_Modifier = true;
			}
		}
		public void SetNoInterne(string no_interne) {
			_I_No_LigCde = no_interne;
		}
		/// <summary>
		/// AutoClean runs before the base instruction is built.
		/// </summary>
		public override Instructions InstructionWrite() {
			this.AutoClean();
			Instructions RetourValue = base.InstructionWrite();
			// When the criterion is being inserted in the same batch, this line's instruction id
			// is added to that insert's Liens.
			if (_CritMod != null && _CritMod._Instruction != null && _CritMod._Instruction is InstructionInsert) {
				(_CritMod._Instruction as InstructionInsert).Liens.Add(_Instruction.IdInsttruction);
			}
			if (Instruction is InstructionUpdate) {
				foreach (Instruction AInst in Instruction.Instructions) {
					// Table names are compared in lower case; only inserts into the DetCdes table
					// get ForceUpdateMaster.
					if (AInst is InstructionInsert && AInst.Table.ToLower() == DetCdes.GetNameTable().ToLower()) {
						((InstructionInsert)AInst).ForceUpdateMaster = true;
					}
				}
			}
			return RetourValue;
		}
		#endregion  
	}
	#endregion
}
