namespace RepCommon.Constantes
{
	/// <summary>
	/// Priorité d'une opération envoyée au réplicateur : la plus petite valeur passe en premier.
	/// Les noms synonymes ont la même valeur.
	/// </summary>
	public enum RepPriorities
	{
		INTERACTIVE = 0,
		Vente = 1,
		High = 2,
		HighPriority = 2,
		PriorityHight = 2,
		Important = 2,
		Haute2 = 3,
		Priority_Single_Info = 4,
		Normal = 5,
		Normale = 5,
		Standard = 5,
		AutreSQL = 6,
		Echange = 7,
		Synchro = 8,
		fusionClient = 9,
		FileOnePassServeur = 10,
		tour_magasin = 11,
		tour_replicateur = 12,
		Client_Day = 13,
		Low = 14,
		Deboguage = 15
	}
}
