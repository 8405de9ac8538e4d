/*
 * Maps remiseaveugle rows to LRemiseAveugle, each holding a No_Reglement, a No_EntVte and a
 * Montant. LRemiseAveugles loads all rows for one no_entvte. Setters set _Modifier only on a real
 * change.
 */
using System;


using RepGestionBase;
using RepGestionBase.Replication;
using RepGestionSQL;


namespace GestionBase.ClassWrite
{
	public class LRemiseAveugles : TClassWrites<LRemiseAveugle>
	{
		public static LRemiseAveugles CreateRemiseAveugleOnEntVte(String No_EntVte, SQLDirectReader Source)
		{
			LRemiseAveugles lra = new LRemiseAveugles();
			lra.Traitment = Source;
			// Quotes in the key are doubled and null becomes an empty key.
			lra.Read("remiseaveugle.no_entvte = '" + (No_EntVte ?? "").Replace("'", "''") + "'");
			return lra;
		}


	}

	public class LRemiseAveugle : TClassWrite
	{
		internal String _I_No_RemiseAveugle = "";
		internal String _C_No_Reglement;
		internal String _C_No_EntVte;
		internal Decimal _C_Montant;	
		
		#region Propriétés


		public String No_Reglement
		{
			get { return _C_No_Reglement; }
			set
			{
				if (_C_No_Reglement != value)
				{
					_C_No_Reglement = value;
					_Modifier = true;
				}
			}
		}

		public string No_EntVte
		{
			get { return _C_No_EntVte; }
			set
			{
				if (_C_No_EntVte != value)
				{
					_C_No_EntVte = value;
					_Modifier = true;
				}
			}
		}

		public Decimal Montant
		{
			get { return _C_Montant; }
			set
			{
				if (_C_Montant != value)
				{
					_C_Montant = value;
					_Modifier = true;
				}
			}
		}

		
		#endregion

	}
}
