using System;
using torbeZo;

namespace GestionBase.ClassWrite
{
	/// <summary>
	/// Carte prépayée (carte interne) vendue sur une ligne de détail : ses paramètres, son montant, le membre et le
	/// code qui la portent, et le règlement qui la débite ou la recharge. No_CP_Carte est vide pour une carte neuve.
	/// </summary>
	public class DonneeCarteInterne
	{
		public OptionCP Option;
		public string No_CP_Param = "";
		public string No_CP_Carte = "";
		public decimal Montant;
		public DateTime Date_Vte = DateTime.MinValue;
		public DateTime DateDeb = DateTime.MinValue;
		public string MotDePasse = "";
		public string No_Membre = "";
		public string Code = "";
		public TModReg ModReg;
	}
}
