/*
 * Represents a seller with a code, a last name and a first name; each setter flags the record
 * modified only on a real change. It is built either by reading one row by number through a
 * reader, or from an entry array whose values are copied straight into the fields.
 */
using System;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// 
	/// </summary>
	public class LVendeur : TClassWrite
	{
		/// <summary>
		/// 
		/// </summary>
		public int Code_Vendeur
		{
			get { return _C_Code_Vendeur; } 
			set { if (_C_Code_Vendeur != value) {_C_Code_Vendeur = value; _Modifier = true;}}
		}

		internal int _C_Code_Vendeur;
		/// <summary>
		/// 
		/// </summary>
		public string Nom
		{
			get { return _C_Nom; } 
			set { if (_C_Nom != value) {_C_Nom = value; _Modifier = true;}}
		}

		internal string _C_Nom = "";
		/// <summary>
		/// 
		/// </summary>
		public string Prenom
		{
			get { return _C_Prenom; }
			set { if (_C_Prenom != value) {_C_Prenom = value; _Modifier = true;}}
		}

		internal string _C_Prenom  = "";

		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_Vendeur"></param>
		/// <param name="Source"></param>
		/// <returns></returns>
		public static LVendeur CreateOnVendeur(string No_Vendeur, SQLDirectReader Source) 
		{
			LVendeur UnVendeur = new LVendeur();
			UnVendeur.Traitment = Source;
			// Quotes in the number are doubled, and null becomes an empty string before it enters
			// the condition.
			UnVendeur.Read("vendeur.no_vendeur = '"+("" + No_Vendeur).Replace("'", "''")+"'");
			return UnVendeur;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="Donnees"></param>
		/// <returns></returns>
		public static LVendeur CreateOnSaisie (object[] Donnees)
		{
			LVendeur New = new LVendeur();
			// Donnees needs at least four items: index 3 is the number, 0 the code (converted to
			// int), and 1 and 2 the names as strings. These direct field writes leave _Modifier
			// unset.
			New._I_No_Vendeur = (string)Donnees[3];

			New._C_Code_Vendeur = Convert.ToInt32(Donnees[0]);
			New._C_Nom = (string)Donnees[1];
			New._C_Prenom = (string)Donnees[2];

			return New;
		}

		internal string _I_No_Vendeur = "";
		/// <summary>
		/// 
		/// </summary>
		public LVendeur():base()
		{}
	}
}
