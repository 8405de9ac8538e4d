using System;
using TemplateObjet;
using Parametre;

using RepCommon;
using RepGestionBase;

using RepGestionSQL;

namespace GestionBase.ClassWrite {
	#region Classe TTauxTaxe
	/// <summary>
	/// Pour la gestion des champs de table TTauxTaxe fenêtre TGbTauxTaxe Window
	/// </summary>
	public class LTauxTaxe : TClassWrite {
		#region Déclaration des variables interne
		internal string _I_No_TauxTaxe = "";
		internal string _C_No_Taxe;
		internal DateTime _C_Date;
		internal decimal _C_Taux;
		#endregion

		#region Déclaration des variables
		internal DateTime _Date_Ref = DateTime.MinValue;
		#endregion

		#region Déclaration des propriétés
		/// <summary>
		/// Permet de récupérer la date de référence de la structure courante.
		/// </summary>
		public DateTime Date_Ref { get { return _Date_Ref; } }
		/// <summary>
		/// Sette la date de référence, et met à jour le critere d'utlisation de la reference.
		/// </summary>
		public void SetDate_Ref(DateTime Date_Ref, string AliasTaxe) {
			this._Date_Ref = Date_Ref;
			// For each tax, picks the most recent active rate dated on or before the reference
			// date. For example, with rates dated January and July and a reference date in March,
			// the January rate is used. The alias is the parent tax table, joined through no_taxe.
			AddOn = String.Format("{1}.date IN (SELECT MAX(tt.date) FROM tauxtaxe AS tt WHERE tt.date <= '{0}' AND tt.no_taxe = {2}.no_taxe AND tt.quarantaine = '{3}') AND {1}.no_taxe = {2}.no_taxe", StringSQL.FormatSQLDate(this._Date_Ref), GetAliasTable(), AliasTaxe, 0 );
		}
		/// <summary>
		/// Numero de la taxe
		/// </summary>
		public string No_Taxe {
			get { return _C_No_Taxe; }
			set {
				if (_C_No_Taxe != value) {
					_C_No_Taxe = value;
					_Modifier = true;
				}
			}
		}
		/// <summary>
		/// Date du taux, cumulatif
		/// </summary>
		public DateTime Date {
			get { return _C_Date; }
			set {
				if (_C_Date != value) {
					_C_Date = value;
					_Modifier = true;
				}
			}
		}
		/// <summary>
		/// taux
		/// </summary>
		public decimal Taux {
			get { return _C_Taux; }
			set {
				if (_C_Taux != value) {
					_C_Taux = value;
					_Modifier = true;
				}
			}
		}
		#endregion

		#region Constructeur
		public LTauxTaxe() {
		}
		#endregion

	}
	#endregion
}
