using System;
using System.Globalization;
using RepGestionBase;
using RepGestionBase.Replication;

namespace norroZo
{
	namespace IMail
	{
		/// <summary>
		/// Remise par la messagerie interne : le message est écrit dans la table imessage pour le
		/// profil destinataire (imsg:numéro de profil)
		/// </summary>
		public class UMessageIMSG : UMessageProcessingHandler
		{
			public override string Kind { get { return "imsg"; } }

			public override void Process(ContexteReplicateur Ctx, UMessage Message, string Recipient)
			{
				int NoProfil = int.Parse(Address(Recipient).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
				Instructions Ins = new Instructions();
				Ins.Add(new InstructionInsert("imessage",
					new Field("no_profil", NoProfil),
					new Field("sujet", Message.Subject),
					new Field("message", Message.BigBody),
					new Field("html", Message.BigBodyIsHTML),
					new Field("date_message", Message.CreationDate)));
				Ctx.SendToReplicateur(Ins);
			}
		}
	}
}
