/*
 * Delivers a queued message by SMTP through the server and sender held in static fields. The
 * recipient's text after the colon is the To address. Subject, body, encoding, HTML flag and
 * attachments are taken from the message.
 */
using System;
using System.Net;
using System.Net.Mail;
using NetworkLayer.Utilitaires;
using RepGestionBase;

namespace norroZo
{
	namespace IMail
	{
		/// <summary>
		/// Remise par courriel (SMTP). Le serveur (smtp://utilisateur:motdepasse@hôte:port, smtps
		/// pour TLS) et l'expéditeur sont ceux du service.
		/// </summary>
		public class UMessageMAIL : UMessageProcessingHandler
		{
			public static VNWURL Server = null;
			public static string From = "";

			public override string Kind { get { return "mailto"; } }

			public override void Process(ContexteReplicateur Ctx, UMessage Message, string Recipient)
			{
				// Both statics must be set beforehand. A missing host or sender throws for this
				// recipient, which UMessage.Process logs and returns as failed.
				if (Server == null || string.IsNullOrEmpty(Server.Host) || string.IsNullOrEmpty(From))
					throw new InvalidOperationException(LoadResources.LoadPack.Translate("Aucun serveur de courriel n'est configuré sur le service !"));
				// A port of zero or less falls back to 25.
				using (SmtpClient Client = new SmtpClient(Server.Host, Server.Port > 0 ? Server.Port : 25))
				using (MailMessage Mail = new MailMessage(From, Address(Recipient).Trim()))
				{
					// TLS is turned on only when the server scheme is smtps, compared
					// case-insensitively.
					Client.EnableSsl = Server.Protocol.ToLower() == "smtps";
					if (Server.User != "") Client.Credentials = new NetworkCredential(Server.User, Server.Password);
					Mail.Subject = Message.Subject;
					Mail.SubjectEncoding = Message.Encoding;
					Mail.Body = Message.BigBody;
					Mail.BodyEncoding = Message.Encoding;
					Mail.IsBodyHtml = Message.BigBodyIsHTML;
					foreach (RepGestionBase.Utilitaire.IMessage.UMessageAttachment Piece in Message.Attachments) Mail.Attachments.Add(Piece.ToMailAttachment());
					Client.Send(Mail);
				}
			}
		}
	}
}
