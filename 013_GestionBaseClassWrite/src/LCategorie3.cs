/*
 * Holds a Categorie3 label in lowercase, trimmed form and, when No_Interne is empty, returns a
 * single InstInsNotExist instruction built on that label.
 */
using System;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	///  Classe de WRITE représentant une categorie 3 pour la table Categorie3.
	/// </summary>
	public class LCategorie3 : TClassWrite
	{
		/// <summary>
		/// 
		/// </summary>
		public string Libelle
		{
			get { return _C_Libelle; } 
			set 
			{
				// value must not be null, since ToLower and Trim are called on it. An unchanged
				// label after normalising leaves _Modifier and the number untouched.
				if (_C_Libelle.ToLower() != value.ToLower().Trim())
				{
					_C_Libelle = value.ToLower().Trim();
					_I_No_Categorie3 = "";
					_Modifier=true;
				}
			}
		}

		internal string _I_No_Categorie3 = "";
		internal string _C_Libelle = "";

		/// <summary>
		/// 
		/// </summary>
		public LCategorie3() :base()
		{}
		/// <summary>
		/// 
		/// </summary>
		public override Instructions InstructionWrite()
		{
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
