using System.ComponentModel;

namespace ElneVel.PreparationImpression
{
	/// <summary>
	/// Etat d'une préparation d'impression (libellé avant le '=' de la description)
	/// </summary>
	public enum StatutImpression
	{
		[Description("A imprimer=Préparation en attente d'impression")] AImprimer = 0,
		[Description("Imprimée=Préparation imprimée")] Imprimee = 1
	}
}
