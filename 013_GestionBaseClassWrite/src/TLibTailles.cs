/*
 * Declares a size-label list and its record: each label keeps its own key, its text, its grid key
 * and its rank.
 */
using RepCommon;

namespace GestionBase.ClassWrite
{
	public class TLibTailles : TClassWrites<TLibTaille>
	{
	}

	/// <summary>
	/// Libellé de taille d'une grille, à son rang (ordre).
	/// </summary>
	public class TLibTaille : TClassWrite
	{
		internal string _I_No_LibTaille = "";
		internal string _C_Libelle = "";
		internal string _C_No_Grille_Taille = "";
		internal int _C_Ordre;

		/// <summary>
		/// No setter: the key is set only through internal access to _I_No_LibTaille; the other
		/// values go through Change.
		/// </summary>
		public string No_LibTaille
		{
			get { return _I_No_LibTaille; }
		}

		public string Libelle
		{
			get { return _C_Libelle; }
			set { Change(ref _C_Libelle, value); }
		}

		public string No_Grille_Taille
		{
			get { return _C_No_Grille_Taille; }
			set { Change(ref _C_No_Grille_Taille, value); }
		}

		public int Ordre
		{
			get { return _C_Ordre; }
			set { Change(ref _C_Ordre, value); }
		}
	}
}
