/*
 * Keeps one label for a Categorie1 row, stored lowercased and trimmed, and turns it into at most
 * one InstInsNotExist instruction on the Libelle field.
 */
using System;
using RepGestionBase.Replication;
using RepGestionSQL;


namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Class de WRITE.
	/// </summary>
	public class LCategorie1 : TClassWrite
	{
		/// <summary>
		/// 
		/// </summary>
		public string Libelle
		{
			get { return _C_Libelle; } 
			set 
			{
				// Both sides are lowercased before comparing, so "Shoes " over a stored "shoes" is
				// no change. A real change clears _I_No_Categorie1 and flags the record modified.
				if (_C_Libelle.ToLower() != value.ToLower().Trim())
				{
					_C_Libelle = value.ToLower().Trim();
					_I_No_Categorie1 = "";
					_Modifier=true;
				}
			}
		}

		internal string _I_No_Categorie1 = "";
		internal string _C_Libelle = "";

		/// <summary>
		/// 
		/// </summary>
		public LCategorie1() :base()
		{
		}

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
