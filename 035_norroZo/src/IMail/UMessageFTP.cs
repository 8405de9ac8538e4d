using System;
using System.IO;
using NetworkLayer.Utilitaires;
using RepGestionBase;

namespace norroZo
{
	namespace IMail
	{
		/// <summary>
		/// Remise par dépôt FTP du corps du message dans le dossier de l'adresse
		/// (ftp, pftp, ftps, pftps://utilisateur:motdepasse@hôte/dossier)
		/// </summary>
		public class UMessageFTP : UMessageProcessingHandler
		{
			public override string Kind { get { return "ftp"; } }

			public override void Process(ContexteReplicateur Ctx, UMessage Message, string Recipient)
			{
				string Tmp = Path.GetTempFileName();
				try
				{
					File.WriteAllText(Tmp, Message.BigBody, Message.Encoding);
					FtpClient Client = new FtpClient(null);
					Client.URL = VNWURL.FromString(Recipient);
					try
					{
						Client.Login(Ctx.ProgressTraitment);
						Client.Upload(Ctx.ProgressTraitment, Tmp, BodyFileName(Message));
					}
					finally
					{
						Client.Close();
					}
				}
				finally
				{
					File.Delete(Tmp);
				}
			}
		}
	}
}
