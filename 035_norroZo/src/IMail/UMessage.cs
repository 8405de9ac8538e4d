using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using LoadResources;
using RepCommon;
using RepGestionBase;

namespace norroZo
{
	namespace IMail
	{
		/// <summary>
		/// Un message mis en file sur le service de réplication puis remis à chacun de ses
		/// destinataires par le gestionnaire de son type : « imsg:profil », « mailto:adresse » (ou
		/// une adresse seule), « ftp://… » (pftp, ftps, pftps), « file://… », « sms:numéro ».
		/// </summary>
		[Serializable]
		public partial class UMessage : RepQueuedWork
		{
			public string Subject = "";
			public string BigBody = "";
			public bool BigBodyIsHTML = true;
			public List<string> Recipients = new List<string>();

			[XmlIgnore]
			public Encoding Encoding = Encoding.UTF8;

			/// <summary>Le nom de l'encodage, pour le XML</summary>
			public string EncodingName
			{
				get { return Encoding.WebName; }
				set { Encoding = Encoding.GetEncoding(value); }
			}

			public void AddRecipient(string Recipient)
			{
				if (!string.IsNullOrEmpty(Recipient)) Recipients.Add(Recipient);
			}

			#region Gestionnaires de remise
			private static readonly Dictionary<string, UMessageProcessingHandler> _Handlers = new Dictionary<string, UMessageProcessingHandler>(StringComparer.OrdinalIgnoreCase);

			/// <summary>
			/// Enregistre le gestionnaire de son type de destinataire ; sans Replace, un gestionnaire
			/// déjà enregistré pour ce type est gardé.
			/// </summary>
			public static void RegisterProcessingHandler(UMessageProcessingHandler Handler, bool Replace)
			{
				lock (_Handlers)
				{
					if (Replace || !_Handlers.ContainsKey(Handler.Kind))
						_Handlers[Handler.Kind] = Handler;
				}
			}

			/// <summary>
			/// Le type d'un destinataire : ce qui précède « : », la famille ftp pour pftp/ftps/pftps,
			/// « mailto » pour une adresse seule avec @
			/// </summary>
			public static string KindOf(string Recipient)
			{
				int Colon = Recipient.IndexOf(':');
				if (Colon <= 0) return Recipient.Contains("@") ? "mailto" : "";
				string Kind = Recipient.Substring(0, Colon).ToLower();
				return (Kind == "pftp" || Kind == "ftps" || Kind == "pftps") ? "ftp" : Kind;
			}

			/// <summary>
			/// Remet le message à chaque destinataire. Un destinataire en échec n'empêche pas les
			/// autres ; les destinataires en échec sont rendus.
			/// </summary>
			public List<string> Process(ContexteReplicateur Ctx)
			{
				List<string> Failed = new List<string>();
				foreach (string Recipient in Recipients)
				{
					UMessageProcessingHandler Handler;
					lock (_Handlers) _Handlers.TryGetValue(KindOf(Recipient), out Handler);
					try
					{
						if (Handler == null)
							throw new NotSupportedException(LoadPack.StringFormat("Aucun gestionnaire pour le destinataire «{0}»", Recipient));
						Handler.Process(Ctx, this, Recipient);
					}
					catch (Exception Except)
					{
						Ctx.Logs.Error(Except, "Remise du message «{0}» à «{1}»", Subject, Recipient);
						Failed.Add(Recipient);
					}
				}
				return Failed;
			}
			#endregion
		}
	}
}
