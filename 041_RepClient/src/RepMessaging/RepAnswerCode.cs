namespace RepClient.RepMessaging
{
	/// <summary>
	/// Autres noms des codes réponse de RepProtocol.
	/// </summary>
	public static class RepAnswerCode
	{
		public const RepProtocol RepGenericSucceed = RepProtocol.OK;
	}
}
