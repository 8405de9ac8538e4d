/*
 * Keeps a Categorie2 label, lowercased and trimmed whenever it changes, and turns it into an
 * InstInsNotExist instruction on the Libelle field while No_Interne is empty.
 */
using System;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	///  Classe de WRITE représentant une categorie 2 pour la table Categorie2.
	/// </summary>
	public class LCategorie2 : TClassWrite
	{
		/// <summary>
		/// 
		/// </summary>
		public string Libelle
		{
			get { return _C_Libelle; } 
			set 
			{
				if (_C_Libelle.ToLower() != value.ToLower().Trim())
				{
					_C_Libelle = value.ToLower().Trim();
					_I_No_Categorie2= "";
					_Modifier=true;
				}
			}
		}

		internal string _I_No_Categorie2 = "";
		internal string _C_Libelle = "";

		/// <summary>
		/// 
		/// </summary>
		public LCategorie2() :base()
		{}

		/// <summary>
		/// 
		/// </summary>
		public override Instructions InstructionWrite()
		{
			AutoClean ();
			Instructions Inst = new Instructions();

			// With a non-empty No_Interne the returned list stays empty, so a label edit on an
			// already numbered record yields no instruction here.
			if (No_Interne == "")
			{
				InstInsNotExist tInst = new InstInsNotExist(GetNameTable(), new Field("Libelle", _C_Libelle) );
				Inst.Add (tInst);
			}
			return Inst;
		}
	}
}
