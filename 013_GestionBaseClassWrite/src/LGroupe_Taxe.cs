using System;
using System.Data;
using TemplateObjet;
using Parametre;

using RepCommon;
using RepGestionBase;

using RepGestionSQL;

namespace GestionBase.ClassWrite {
	#region Classe LGroupe_Taxe
	/// <summary>
	/// Pour la gestion des champs de table TGroupe_Taxe fenêtre TGbObjectif Window
	/// </summary>
	public class LGroupe_Taxe : TClassWrite {

		#region Déclaration des varibale interne
		internal string _C_Libelle;
		#endregion

		#region Déclaration des propriétés
		/// <summary>
		/// Tax group; its taxes are filtered by the reference country and date set below.
		/// </summary>
		public LTaxes Taxes { get { return _Taxes; } }
		/// <summary>
		/// Gére la date de référence pour lister les taxes
		/// </summary>
		public DateTime Date_Ref {
			get { return _Taxes.Date_Ref; }
			set { _Taxes.Date_Ref = value; }
		}
		/// <summary>
		/// Gére le pays de référence pour lister les taxes.
		/// </summary>
		public string Pays_Ref {
			get { return _Taxes._Pays_Ref; }
			// The country filter is rebuilt each time, using this group's table alias for the
			// join.
			set { _Taxes.SetPays_Ref(value, GetAliasTable()); }
		}
		/// <summary>
		/// libellé du groupe de taxe.
		/// </summary>
		public string Libelle {
			get { return _C_Libelle; }
			set {
				if (_C_Libelle != value) {
					_C_Libelle = value;
					_Modifier = true;
				}
			}
		}
		#endregion

		#region Déclaration des variables
		internal string _I_No_Groupe_Taxe = "";
		internal LTaxes _Taxes = new LTaxes();
		#endregion

		#region Constructeur
		public LGroupe_Taxe() {
		}
		#endregion

		#region Méthodes d'instances
		/// <summary>
		/// Calcul le PV Ht du prix passé en paramètre.
		/// </summary>
		public decimal CalculHT(decimal PV, int Round) {
			foreach (LTaxe ATaxe in Taxes) {
				if (ATaxe.TypeTaxe == TypeTaxe.Tva_1) return Math.Round((PV / (1 + ATaxe.TauxTaxe.Taux)), Round);
			}
			return PV;
		}

		/// <summary>
		/// Multiplies by (1 + rate) of the first Tva_0 tax. For example, 100 at 0.20 gives 120.00.
		/// With no such tax the price comes back unchanged.
		/// </summary>
		public decimal CalculTTC(decimal PV, int Round) {
			foreach (LTaxe ATaxe in Taxes) {
				if (ATaxe.TypeTaxe == TypeTaxe.Tva_0) return Math.Round((PV * (1 + ATaxe.TauxTaxe.Taux)), Round);
			}
			return PV;
		}
		#endregion

		#region Méthodes Statiques

		/// <summary>
		/// Fonction statique, qui permet de charger un groupe de taxe
		/// </summary>
		/// <param name="No_Groupe_Taxe">Groupe taxe</param>
		/// <param name="No_Pays">Pays</param>
		/// <param name="Date_Vte">Date Vente</param>
		/// <param name="Source">Connexion à la source</param>
		/// <returns>Renvoi le groupe de taxe correspondant aux constraintes</returns>
		public static LGroupe_Taxe CreateOnGroupe_Taxe(string No_Groupe_Taxe, string No_Pays, DateTime Date_Vte, SQLDirectReader Source) {
			// The country and date must be set before Read so the tax filters apply to the query.
			LGroupe_Taxe Structure = new LGroupe_Taxe() { Traitment = Source, Pays_Ref  = No_Pays, Date_Ref = Date_Vte};
			Structure.Read(String.Format("groupe_taxe.no_groupe_taxe = '{0}'", EchapperSQL(No_Groupe_Taxe)));
			return Structure;
		}

		/// <summary>
		/// Surchage de la fonction CreateOnGroupe_Taxe, en cherchant le pays qui correspond au magasin passé en paramètre
		/// </summary>
		/// <param name="No_Groupe_Taxe">Groupe taxe</param>
		/// <param name="Date_Vte">Date Vente</param>
		/// <param name="No_Magasin">Magasin</param>
		/// <param name="Source">Connexion à la source</param>
		/// <returns>Renvoi le groupe de taxe correspondant aux constraintes</returns>
		public static LGroupe_Taxe CreateOnGroupe_Taxe(string No_Groupe_Taxe, DateTime Date_Vte, string No_Magasin, SQLDirectReader Source) {
			// If the store is missing, ExecuteScalar gives null and Convert.ToString turns it into
			// an empty string, so no country matches.
			string No_Pays = "";
			IDbCommand Cmd = Source.CreateCommand(String.Format("SELECT no_pays FROM magasin WHERE no_magasin = '{0}'", EchapperSQL(No_Magasin)));
			try {
				No_Pays = Convert.ToString(Cmd.ExecuteScalar());
			} finally {
				Source.CloseCommand(Cmd);
			}
			LGroupe_Taxe Structure = new LGroupe_Taxe() { Traitment = Source, Pays_Ref = No_Pays, Date_Ref = Date_Vte} ;
			Structure.Read(String.Format("groupe_taxe.no_groupe_taxe = '{0}'", EchapperSQL(No_Groupe_Taxe)));
			return Structure;
		}

		private static string EchapperSQL(string Valeur) {
			return Valeur == null ? null : Valeur.Replace("'", "''");
		}

		#endregion
	}
	#endregion
}
