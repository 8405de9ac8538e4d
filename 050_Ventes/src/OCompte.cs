using RepCommon;
using System;

namespace Ventes
{
	/// <summary>
	/// Permet de récupérer les informations des comptes d'un client.
	/// </summary>
	public class OCompte
	{
		/// <summary>Date de la vente au client.</summary>
		public DateTime Date_Vte;

		/// <summary>Montant restant du compte</summary>
		public decimal Rg;

		/// <summary>Type du règlement (Code du règlement)</summary>
		public string Type_Reg;

		/// <summary>Libelle du type de règlement</summary>
		public string Libelle;

		/// <summary>Date de débit du compte (uniquement pour les cheques différés)</summary>
		public DateTime Date_dif;

		/// <summary>
		/// Flag bits from the payment type that decide which total this account joins in
		/// OComptes.Add.
		/// </summary>
		public RepCommon.ComportementReglement ComportementReglement;
	}
}
