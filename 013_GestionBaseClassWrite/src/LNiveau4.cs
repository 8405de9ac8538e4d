/*
 * Holds a Niveau4 label, lowercased and trimmed when set, and turns it into one InstInsNotExist
 * instruction on Libelle whenever No_Interne is empty.
 */
using System;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// 
	/// </summary>
	public class LNiveau4 : TClassWrite
	{
		/// <summary>
		/// récupère le libelle
		/// </summary>
		public string Libelle
		{
			get { return _C_Libelle; } 
			set 
			{
				// Only the incoming value is lowercased and trimmed before the comparison. A
				// differing label resets _I_No_Niveau4 to empty and marks the record modified.
				if (_C_Libelle != value.ToLower().Trim())
				{
					_C_Libelle = value.ToLower().Trim();
					_I_No_Niveau4 = "";
					_Modifier=true;
				}
			}
		}

		internal string _I_No_Niveau4 = "";
		internal string _C_Libelle = "";

		/// <summary>
		/// 
		/// </summary>
		public LNiveau4() :base()
		{}

		/// <summary>
		/// 
		/// </summary>
		public override Instructions InstructionWrite()
		{
			AutoClean ();
			Instructions Inst = new Instructions();

			if (No_Interne == "")
			{
				InstInsNotExist tInst = new InstInsNotExist(GetNameTable(), new Field("Libelle", _C_Libelle) );
				Inst.Add (tInst);
			}
			return Inst;
		}
	}
}
