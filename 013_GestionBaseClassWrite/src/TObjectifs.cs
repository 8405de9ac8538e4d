using System;
using TemplateObjet;
using Parametre;

using RepCommon;
using RepGestionBase;

using RepGestionSQL;
using System.Collections.Generic;

namespace GestionBase.ClassWrite {
	#region Classe TObjectifs
	/// <summary>
	/// Pour la gestion des champs de table TObjectif fenêtre TGbObjectif Window
	/// </summary>
	public class TObjectifs : TClassWrites<TObjectif> {

		#region Déclaration des varibale
		private Dictionary<DateTime, TObjectif> _HashCache = new Dictionary<DateTime, TObjectif>();
		#endregion

		#region Déclaration des propriétés
		/// <summary>
		/// Permet de récupérer un objectif sur sa date
		/// </summary>
		public TObjectif this[DateTime Date] {
			get {
				// Returns null for a date with no target rather than throwing. The key must match
				// exactly, time of day included.
				return ((_HashCache.ContainsKey(Date) == true) ? _HashCache[Date] : null);
			}
		}
		#endregion
		#region Constructeur
		/// <summary>
		/// Constructeur par défaut de la classe
		/// </summary>
		public TObjectifs() { }

		/// <summary>
		/// Fonction statique, qui permet de charger tout un tableau d'objectifs
		/// </summary>
		/// <param name="No_Mag">Magasin</param>
		/// <param name="PeriodStart">Date de début</param>
		/// <param name="PeriodEnd">Date de fin</param>
		/// <param name="Source">Connexion à la source</param>
		/// <returns>Renvoi le tableau d'objectif correspondant aux constraintes</returns>
		public static TObjectifs CreateObjectifs(string No_Mag, DateTime PeriodStart, DateTime PeriodEnd, SQLDirectReader Source) {
			TObjectifs Structure = new TObjectifs();
			Structure.Traitment = Source;
			// Both period bounds are inclusive.
			Structure.Read(String.Format("objectif.no_magasin = '{0}' AND objectif.date_vte >= '{1}' AND objectif.date_vte <= '{2}'", EchapperSQL(No_Mag), StringSQL.FormatSQLDate(PeriodStart), StringSQL.FormatSQLDate(PeriodEnd)));
			foreach (TObjectif AObjectif in Structure) {
				// Add throws if two targets share the same date, so the store and period are
				// expected to give at most one target per day.
				Structure._HashCache.Add(AObjectif._C_Date_Vte, AObjectif);
			}
			return Structure;
		}

		private static string EchapperSQL(string Valeur) {
			return Valeur == null ? null : Valeur.Replace("'", "''");
		}
		#endregion
	}
	#endregion
}
