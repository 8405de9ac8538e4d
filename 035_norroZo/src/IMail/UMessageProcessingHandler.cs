using System;
using System.IO;
using RepGestionBase;

namespace norroZo
{
	namespace IMail
	{
		/// <summary>
		/// Remet un message à un type de destinataire
		/// </summary>
		public abstract class UMessageProcessingHandler
		{
			/// <summary>Le type de destinataire traité (voir UMessage.KindOf)</summary>
			public abstract string Kind { get; }

			public abstract void Process(ContexteReplicateur Ctx, UMessage Message, string Recipient);

			/// <summary>
			/// Ce qui suit « type: » dans un destinataire de la forme « type:adresse »
			/// </summary>
			protected static string Address(string Recipient)
			{
				int Colon = Recipient.IndexOf(':');
				return Colon > 0 ? Recipient.Substring(Colon + 1) : Recipient;
			}

			/// <summary>
			/// Nom de fichier du corps du message : sujet nettoyé, date et extension selon le format
			/// </summary>
			protected static string BodyFileName(UMessage Message)
			{
				string Name = Message.Subject;
				foreach (char c in "\\/:*?\"<>|") Name = Name.Replace(c, '_'); // Interdits sous Windows, où le fichier peut aller
				foreach (char c in Path.GetInvalidFileNameChars()) Name = Name.Replace(c, '_');
				if (Name.Trim() == "") Name = "message";
				return Name + "-" + Message.CreationDate.ToString("yyyyMMddHHmmss") + (Message.BigBodyIsHTML ? ".html" : ".txt");
			}
		}
	}
}
