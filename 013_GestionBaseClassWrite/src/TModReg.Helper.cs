using System;

namespace GestionBase.ClassWrite
{
	public partial class TModReg
	{
		internal DateTime _C_Date_Reg = DateTime.MinValue;
		internal string _C_TransacId = "";

		/// <summary>Date du paiement (celle de la commande pour un règlement internet)</summary>
		public DateTime Date_Reg { get { return _C_Date_Reg; } set { Change(ref _C_Date_Reg, value); } }
		/// <summary>Référence de la transaction chez le prestataire de paiement</summary>
		public string TransacId { get { return _C_TransacId; } set { Change(ref _C_TransacId, value); } }
	}
}
