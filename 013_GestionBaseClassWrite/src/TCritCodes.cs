/*
 * TCritCodes is a collection of TCritCode records. Each record links a code number to a dimension
 * number and a criterion number through internal, change-tracked properties, and holds a CCode
 * object alongside.
 */
using TemplateObjet;
using Parametre;

using RepCommon;
using RepGestionBase;

using RepGestionSQL;

namespace GestionBase.ClassWrite {
	#region Classe TCritCodes
	public class TCritCodes : TClassWrites<TCritCode> {
		#region Constructeur
		public TCritCodes() { }
		#endregion
	}
	#endregion
	#region Classe TCritCode
	public class TCritCode : TClassWrite {
		#region Déclaration des variables internes
		internal string _C_No_LibTaille;
		internal string _C_No_CritMod;
		#endregion
		#region Déclaration des propriétés
		/// <summary>
		/// Returns the CCode instance created with the record; no setter replaces it.
		/// </summary>
		public CCode CCode { get { return _CCode; } }
		/// <summary>
		/// Pas truqué car no_code est sur l'autre table.
		/// </summary>
		internal string No_Code {
			get { return _I_No_Code; }
			set {
				if (_I_No_Code != value) {
					_I_No_Code = value;
					_Modifier = true;
				}
			}
		}
		/// <summary>
		/// Numero de la dimension.
		/// </summary>
		internal string No_LibTaille {
			get { return _C_No_LibTaille; }
			set {
				if (_C_No_LibTaille != value) {
					_C_No_LibTaille = value;
					_Modifier = true;
				}
			}
		}
		/// <summary>
		/// Numero de crit mod.
		/// </summary>
		internal string No_CritMod {
			get { return _C_No_CritMod; }
			set {
				if (_C_No_CritMod != value) {
					_C_No_CritMod = value;
					_Modifier = true;
				}
			}
		}
		#endregion
		#region Déclaration des variables
		/// <summary>
		/// Starts empty; only the internal No_Code setter changes it and marks the record modified.
		/// </summary>
		internal string _I_No_Code = "";
		internal CCode _CCode = new CCode();
		#endregion
		#region Constructeur
		public TCritCode() {
		}

		#endregion
	}
	#endregion
}
