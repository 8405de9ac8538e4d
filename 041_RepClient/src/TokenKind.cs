namespace RepClient
{
	/// <summary>
	/// Le type de jeton (profil de connexion) d'un utilisateur
	/// </summary>
	public enum TokenKind
	{
		None = 0,
		Administrator,
		Supervision,
		CAISSE,
		POSTECAISSE,
		Telenvente
	}
}
