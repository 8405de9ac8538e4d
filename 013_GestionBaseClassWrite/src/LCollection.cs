using System;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	///  Classe de WRITE qui représente une collection pour la table Collection.
	/// </summary>
	public class LCollection : TClassWrite
	{
		/// <summary>
		/// 
		/// </summary>
		public string Libelle
		{
			get { return _C_Libelle; } 
			set 
			{
				// The label is stored in lower case and trimmed. The internal number is kept when
				// the label changes.
				if (_C_Libelle.ToLower() != value.ToLower().Trim())
				{
					_C_Libelle = value.ToLower().Trim();
					_Modifier=true;
				}
			}
		}

		internal string _I_No_Collection = "";
		internal string _C_Libelle = "";

		/// <summary>
		/// 
		/// </summary>
		public LCollection() :base()
		{}
	}
}
