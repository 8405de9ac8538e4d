/*
 * Holds a Categorie4 label, normalised to lowercase without surrounding spaces, and builds the
 * replication write: one InstInsNotExist on Libelle when No_Interne is empty, otherwise nothing.
 */
using System;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	///  Classe de WRITE représentant une categorie 4 pour la table Categorie4.
	/// </summary>
	public class LCategorie4 : TClassWrite
	{
		/// <summary>
		/// 
		/// </summary>
		public string Libelle
		{
			get { return _C_Libelle; } 
			set 
			{
				// For example, "Pulls" against a stored "pulls" is ignored, while "Vestes"
				// replaces it, empties _I_No_Categorie4 and marks the record modified.
				if (_C_Libelle.ToLower() != value.ToLower().Trim())
				{
					_C_Libelle = value.ToLower().Trim();
					_I_No_Categorie4 = "";
					_Modifier=true;
				}
			}
		}

		internal string _I_No_Categorie4 = "";
		internal string _C_Libelle = "";

		/// <summary>
		/// 
		/// </summary>
		public LCategorie4() :base()
		{}

		#region Replication
		/// <summary>
		/// 
		/// </summary>
		public override Instructions InstructionWrite()
		{
			AutoClean ();
			Instructions Inst = new Instructions();

			// A numbered record returns an empty Instructions list.
			if (No_Interne == "")
			{
				InstInsNotExist tInst = new InstInsNotExist(GetNameTable(), new Field("Libelle", _C_Libelle) );
				Inst.Add (tInst);
			}
			return Inst;
		}
		#endregion
	}
}
