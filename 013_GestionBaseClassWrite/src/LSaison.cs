/*
 * Holds a Saison label that the setter lowercases and trims, flagging the record modified only
 * when the normalised text differs.
 */
using System;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// 
	/// </summary>
	public class LSaison : TClassWrite
	{
		/// <summary>
		/// 
		/// </summary>
		public string Libelle
		{
			get { return _C_Libelle; } 
			set 
			{
				// Unlike the setter's siblings, a change here leaves _I_No_Saison as it is.
				if (_C_Libelle != value.ToLower().Trim())
				{
					_C_Libelle = value.ToLower().Trim();
					_Modifier=true;
				}
			}
		}

		internal string _I_No_Saison = "";
		internal string _C_Libelle = "";

		/// <summary>
		/// 
		/// </summary>
		public LSaison() :base()
		{}

	}
}
