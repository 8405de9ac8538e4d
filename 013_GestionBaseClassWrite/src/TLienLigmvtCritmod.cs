using System.Data.OleDb;
using RepGestionBase.Replication;
using RepGestionSQL;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// 
	/// </summary>
	public class TLienLigmvtCritmod : TClassWrite
	{
		/// <summary>
		/// Retourne le numéro interne de la  ligne de vente décliné (LigmultiPalette).
		/// </summary>
		public string No_Ligmulti
		{
			// This is an empty string until the link has been read.
			get { return _I_No_Ligmulti; }
		}

		internal string _I_No_Ligmulti = "";
		
		/// <summary>
		/// Retourne le numéro interne du modéle (Critmod).
		/// </summary>
		public string No_Critmod
		{
			get { return _C_No_Critmod; }
		}

		internal string _C_No_Critmod = "";

		/// <summary>
		/// 
		/// </summary>
		public TLienLigmvtCritmod()
		{}
	}
}
