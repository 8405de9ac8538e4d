namespace sydaZo.Parametrage
{
	/// <summary>
	/// Stock publié sur un site (ipsSite) : celui des magasins à stock immédiat seul, ou augmenté de celui des
	/// magasins à stock différé (livrable sous ipsSite.StockDiffere jours).
	/// </summary>
	public enum StockMethod
	{
		Immediat = 0,
		ImmediatEtDiffere = 1
	}
}
