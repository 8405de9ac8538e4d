namespace RepClient.RepMessaging
{
	/// <summary>
	/// Codes réponse du protocole du service de réplication. Jusqu'à 200 : paquets
	/// intermédiaires ; au-delà : code final d'une réponse.
	/// </summary>
	public enum RepProtocol
	{
		/// <summary>Le service a reçu la requête et la traite</summary>
		Ack = 100,
		/// <summary>Chaîne permettant d'annuler la requête depuis un autre lien</summary>
		CancelString = 110,
		/// <summary>Une partie des données de la réponse</summary>
		AnswerData = 150,

		OK = 250,
		x250_OK = 250,

		ServiceBaseMaintenance = 401,
		ServiceDownloadingBase = 402,
		ServiceRestoringBase = 403,
		ServiceUnpackBase = 404,
		ServiceUploadingBase = 405,
		ServiceBaseUpdating = 406,
		ServiceBaseConversionError = 407,
		ServiceBaseFatalError = 408,
		NotInstalled = 410,
		NoTokenFree = 420,
		BindCaisse = 421,
		CaisseAlreadyAffected = 422,
		NoSqlLink = 430,
		OperationCanceled = 440,

		UnknownCommand = 500,
		SyntaxError = 501,
		AccessDenied = 530,
		InternalError = 550
	}
}
