using System.ComponentModel;

namespace ElneVel.PreparationImpression
{
	/// <summary>
	/// Type d'une préparation d'impression (libellé avant le '=' de la description)
	/// </summary>
	public enum TypeImpression
	{
		[Description("Etiquettes=Impression d'étiquettes")] Etiquettes = 0,
		[Description("Documents=Impression de documents")] Documents = 1
	}
}
