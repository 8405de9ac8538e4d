using RepClient.RepMessaging;

namespace RepClient
{
	public partial class RepMessage
	{
		/// <summary>Codes de réponse du réplicateur sous les noms de l'écran de vente (OkMsg : 250).</summary>
		public static class TAnsw
		{
			public const RepProtocol OkMsg = RepProtocol.OK;
		}
	}
}
