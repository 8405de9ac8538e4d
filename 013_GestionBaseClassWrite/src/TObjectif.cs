/*
 * Holds a sales target made of a store, a sale date and a forecast turnover; each setter flags the
 * record modified only when the value changes. One factory reads a target by number through a
 * reader, and the other fills every field directly from its arguments.
 */
using System;
using System.Data.OleDb;
using RepGestionBase.Replication;
using RepGestionSQL;



namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Class de WRITE. Représente un Objectif pour la table Objectif.
	/// </summary>
	public class TObjectif : TClassWrite
	{
		/// <summary>
		/// 
		/// </summary>
		public string No_Magasin
		{
			get { return _C_No_Magasin; } 
			set 
			{
				if (_C_No_Magasin != value)
				{
					_C_No_Magasin = value;
					_Modifier=true;
				}
			}
		}

		/// <summary>
		/// There is no initializer, so the store starts as null, unlike the empty-string number
		/// field.
		/// </summary>
		internal string _C_No_Magasin;

		/// <summary>
		/// 
		/// </summary>
		public DateTime Date_Vte
		{
			get { return _C_Date_Vte; } 
			set 
			{
				if (_C_Date_Vte != value)
				{
					_C_Date_Vte = value;
					_Modifier=true;
				}
			}
		}

		internal DateTime _C_Date_Vte;

		/// <summary>
		/// 
		/// </summary>
		public decimal Ca_Prev
		{
			get { return _C_Ca_Prev; }
			set 
			{
				if (_C_Ca_Prev != value)
				{
					_C_Ca_Prev = value;
					_Modifier=true;
				}
			}
		}

		internal decimal _C_Ca_Prev;

		internal string _I_No_Objectif = "";

		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_Objectif"></param>
		/// <returns></returns>
		public static TObjectif CreateObjectif(string No_Objectif, SQLDirectReader Source)
		{
			TObjectif UnObjectif = new TObjectif();
			UnObjectif.Traitment = Source;
			// Quotes in the number are doubled, and null becomes an empty string before it goes
			// into the condition.
			UnObjectif.Read("objectif.no_objectif = '"+("" + No_Objectif).Replace("'", "''")+"'");
			return UnObjectif;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="No_Objectif"></param>
		/// <param name="No_Magasin"></param>
		/// <param name="Date_Vte"></param>
		/// <param name="Ca_Prev"></param>
		/// <returns></returns>
		public static TObjectif CreateObjectif(string No_Objectif, string No_Magasin, DateTime Date_Vte, decimal Ca_Prev)
		{
			TObjectif UnObjectif = new TObjectif();
			// These direct field writes leave _Modifier unset, and the number is taken as given.
			UnObjectif._I_No_Objectif = No_Objectif;
			UnObjectif._C_No_Magasin = No_Magasin;
			UnObjectif._C_Date_Vte = Date_Vte;
			UnObjectif._C_Ca_Prev = Ca_Prev;
			return UnObjectif;
		}

		/// <summary>
		/// 
		/// </summary>
		public TObjectif() : base()
		{}
	}
}
