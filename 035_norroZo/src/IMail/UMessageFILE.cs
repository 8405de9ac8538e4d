using System;
using System.IO;
using NetworkLayer.Utilitaires;
using RepGestionBase;

namespace norroZo
{
	namespace IMail
	{
		/// <summary>
		/// Remise par écriture du corps du message dans le dossier de l'adresse (file://dossier)
		/// </summary>
		public class UMessageFILE : UMessageProcessingHandler
		{
			public override string Kind { get { return "file"; } }

			public override void Process(ContexteReplicateur Ctx, UMessage Message, string Recipient)
			{
				string Dir = VNWURL.FromString(Recipient).Path;
				Directory.CreateDirectory(Dir);
				File.WriteAllText(Path.Combine(Dir, BodyFileName(Message)), Message.BigBody, Message.Encoding);
			}
		}
	}
}
