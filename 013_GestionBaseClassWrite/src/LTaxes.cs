using System;
using TemplateObjet;
using Parametre;

using RepCommon;
using RepGestionBase;

using RepGestionSQL;

namespace GestionBase.ClassWrite {
	#region Classe TTaxes
	/// <summary>
	/// Pour la gestion des champs de table TTaxe fenêtre TGbTaxe Window
	/// </summary>
	public class LTaxes : TClassWrites<LTaxe> {

		#region Déclaration des propriétés
		/// <summary>
		/// Gère la date de reference des taux de taxe
		/// </summary>
		public DateTime Date_Ref {
			// The date is delegated to the rate reference, which picks the rate in force on that
			// date.
			get { return DonneeDeRef.TauxTaxe.Date_Ref; }
			set { DonneeDeRef.TauxTaxe.SetDate_Ref(value, GetAliasTable()); }
		}

		public string Pays_Ref {
			get { return _Pays_Ref; }
		}
		#endregion

		#region Déclaration des variables
		/// <summary>
		/// The default country filter value is "0" until SetPays_Ref is called.
		/// </summary>
		internal string _Pays_Ref = "0";
		#endregion

		#region Méthodes d'Instances
		public void SetPays_Ref(string Pays_Ref, string AliasGroupeTaxe) {
			_Pays_Ref = Pays_Ref;
			// Keeps only active taxes (quarantaine = 0) of the given country. The third format
			// argument is not used in the pattern.
			DonneeDeRef.AddOn = String.Format("{1}.no_pays = '{0}' AND {1}.quarantaine = 0", _Pays_Ref == null ? null : _Pays_Ref.Replace("'", "''"), DonneeDeRef.GetAliasTable(), AliasGroupeTaxe);
		}
		#endregion

	}
	#endregion
}
