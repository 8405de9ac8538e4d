// Utilisé par 004 et 050 : AnswerCode y est comparé à RepMessage.AnswerStatus.Ok.
using RepClient.RepMessaging;

namespace RepClient
{
	public partial class RepMessage
	{
		/// <summary>
		/// Codes de réponse du réplicateur nommés par les appelants
		/// </summary>
		public static class AnswerStatus
		{
			public const RepProtocol Ok = RepProtocol.OK;
		}
	}
}
