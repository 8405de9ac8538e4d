using System.ComponentModel;

namespace ElneVel.PreparationImpression
{
	/// <summary>
	/// Action tracée sur une préparation d'impression (libellé avant le '=' de la description)
	/// </summary>
	public enum TypeAction
	{
		[Description("Création=Création d'une préparation")] Creation = 0,
		[Description("Modification=Modification d'une préparation")] Modification = 1,
		[Description("Suppression=Suppression d'une préparation")] Suppression = 2,
		[Description("Impression=Impression d'une préparation")] Impression = 3
	}
}
