/*
 * Reads a sub-family with its tax group. It gives the nested tax tables their own aliases and
 * seeds the tax group with a country and sale date before the read.
 */
using System;
using System.Data.OleDb;
using GestionBase.ClassWrite.StuctureTable;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// 
	/// </summary>
	public class VSous_Famille : ASous_Familles
	{
		/// <summary>
		/// 
		/// </summary>
		public LGroupe_Taxe Groupe_Taxe
		{
			get { return _Groupe_Taxe; }
		}

		internal LGroupe_Taxe _Groupe_Taxe = new LGroupe_Taxe();

		public VSous_Famille()
		{
			// Distinct aliases for the tax group, its taxes and their rate table are set in the
			// constructor, before any factory read.
			_Groupe_Taxe.AliasTable = "rfs_gt";
			_Groupe_Taxe._Taxes.AliasTable = "rfs_t";
			_Groupe_Taxe._Taxes.DonneeDeRef._TauxTaxe.AliasTable = "rfs_tt";
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_Sous_Famille"></param>
		/// <param name="No_Pays"></param>
		/// <param name="Date_Vte"></param>
		/// <param name="Source"></param>
		/// <returns></returns>
		public static VSous_Famille CreateToSousFamille (string No_Sous_Famille, string No_Pays, DateTime Date_Vte, SQLDirectReader Source) 
		{
			VSous_Famille UnClass = new VSous_Famille();
			UnClass.Traitment = Source;
			// Country and date are placed on the tax group before Read runs, and quotes in the
			// sub-family number are doubled in the condition.
			UnClass._Groupe_Taxe.Pays_Ref = No_Pays;
			UnClass._Groupe_Taxe.Date_Ref = Date_Vte;
			UnClass.Read ("sous_famille.no_sous_famille = '"+("" + No_Sous_Famille).Replace("'", "''")+"'");

			return UnClass;
		}
	}
}
