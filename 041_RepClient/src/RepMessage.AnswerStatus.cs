// Écrit par l'aide "screens" (issue 15) pour 004 : RepMessage.AnswerStatus.Ok y est comparé à AnswerCode.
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
