namespace ElneVel.PreparationImpression
{
	/// <summary>
	/// Une préparation d'impression telle que tracée dans le journal
	/// </summary>
	public class ParamsImpression
	{
		public string NoPrepa = "";
		public string libelle = "";
		public int nbpages;
	}
}
