using System;
using TemplateObjet;
using Parametre;

using RepCommon;
using RepGestionBase;

using RepGestionSQL;

namespace GestionBase.ClassWrite {
	#region Classe TTaxe
	/// <summary>
	/// Pour la gestion des champs de table TTaxe fenêtre TGbTaxe Window
	/// </summary>
	public class LTaxe : TClassWrite {
		#region Déclaration des variables interne
		internal string _I_No_Taxe = "";
		internal string _C_No_Groupe_Taxe;
		internal string _C_No_Pays;
		internal string _C_Ordre;
		internal LTauxTaxe _TauxTaxe = new LTauxTaxe();
		#endregion

		#region Déclaration des propriétés
		public LTauxTaxe TauxTaxe { get { return _TauxTaxe; } }
		/// <summary>
		/// Code du groupe de taxe
		/// </summary>
		public string No_Groupe_Taxe {
			get { return _C_No_Groupe_Taxe; }
			set {
				if (_C_No_Groupe_Taxe != value) {
					_C_No_Groupe_Taxe = value;
					_Modifier = true;
				}
			}
		}
		/// <summary>
		/// Pays appliquant la taxe
		/// </summary>
		public string No_Pays {
			get { return _C_No_Pays; }
			set {
				if (_C_No_Pays != value) {
					_C_No_Pays = value;
					_Modifier = true;
				}
			}
		}
		/// <summary>
		/// 0 =>TVA, 1 =>TVAINCLUSE, 2 =>TAXE1, 3 =>TAXE2, 4 =>TAXE3, 5 =>TAXE4
		/// </summary>
		public string Ordre {
			get { return _C_Ordre; }
			set {
				if (_C_Ordre != value) {
					_C_Ordre = value;
					_Modifier = true;
				}
			}
		}
		public TypeTaxe TypeTaxe {
			// Parses the stored order; a null gives 0, but a non-numeric value throws.
			get { return (TypeTaxe)Convert.ToInt32(_C_Ordre); }
		}
		#endregion

		#region Constructeur
		public LTaxe() {
		}
		#endregion
	}
	#endregion
}
