using RepClient.RepMessaging;

namespace RepCommon.Constantes
{
	/// <summary>
	/// Codes réponse du réplicateur sous leur nom métier
	/// </summary>
	public static class RepMessageCode
	{
		public const RepProtocol Success = RepProtocol.OK;
	}
}
