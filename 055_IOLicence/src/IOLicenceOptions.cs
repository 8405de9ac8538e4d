namespace IOLicence
{
	/// <summary>
	/// Options portées par une licence
	/// </summary>
	public enum IOLicenceOptions
	{
		/// <summary>Mot de passe du proxy de la franchise</summary>
		Password,
		/// <summary>Nombre d'utilisateurs négoce simultanés</summary>
		MaxConcurentNegoceUsers,
		/// <summary>Module compteur de passage</summary>
		CompteurPassage,
		/// <summary>Pont PrestaShop</summary>
		PrestaShopBridge,
		/// <summary>Identifiant de cas de test</summary>
		TestCaseId
	}
}
