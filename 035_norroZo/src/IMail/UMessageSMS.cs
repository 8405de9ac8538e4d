/*
 * Sends a UMessage to an "sms:" recipient by calling the configured HTTP gateway with the number
 * and text as query parameters. Any answer other than "OK" throws, so UMessage.Process logs that
 * recipient and returns it as failed.
 */
using System;
using NetworkLayer.Utilitaires;
using RepGestionBase;

namespace norroZo
{
	namespace IMail
	{
		/// <summary>
		/// Remise par SMS : la passerelle HTTP du service reçoit le numéro (to) et le texte (text) ;
		/// elle répond « OK » quand elle a pris le message.
		/// </summary>
		public class UMessageSMS : UMessageProcessingHandler
		{
			/// <summary>
			/// Static and shared by every handler instance; until it is set with a host, Process
			/// throws.
			/// </summary>
			public static VNWURL Gateway = null;

			public override string Kind { get { return "sms"; } }

			public override void Process(ContexteReplicateur Ctx, UMessage Message, string Recipient)
			{
				if (Gateway == null || string.IsNullOrEmpty(Gateway.Host))
					throw new InvalidOperationException(LoadResources.LoadPack.Translate("Aucune passerelle SMS n'est configurée sur le service !"));
				string Url = (Gateway.Protocol == "" ? "http" : Gateway.Protocol) + "://" + Gateway.Host + (Gateway.Port > 0 ? ":" + Gateway.Port : "") + "/" + Gateway.Path;
				using (HttpClient Client = new HttpClient())
				{
					if (Gateway.User != "") Client.SetCredentials(Gateway.Host, Gateway.User, Gateway.Password);
					// The text is the subject and body joined by a newline, or the body alone when
					// the subject is empty. The parameters start with "&" when the gateway URL
					// already has a query.
					string Answer = Client.DownloadString(Url + (Url.Contains("?") ? "&" : "?") + "to=" + Uri.EscapeDataString(Address(Recipient).Trim()) + "&text=" + Uri.EscapeDataString(Message.Subject == "" ? Message.BigBody : Message.Subject + "\n" + Message.BigBody));
					if (Answer.Trim() != "OK")
						throw new InvalidOperationException(LoadResources.LoadPack.StringFormat("La passerelle SMS a refusé le message : {0}", Answer));
				}
			}
		}
	}
}
