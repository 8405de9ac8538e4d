// Utilisé par 017 (glisser-déposer des pièces jointes vers l'explorateur).
using System.IO;
using TemplateObjet;

namespace norroZo
{
	namespace IMail
	{
		/// <summary>
		/// Contenu d'une pièce jointe de message interne, rapatrié à la création et lu ensuite depuis le début
		/// </summary>
		public class AttachmentDownloadStream : MemoryStream
		{
			public AttachmentDownloadStream(ProgressTraitment Traitment, IMailer.MetierMsgAttachement Attachment)
			{
				IMailer.MetierMsg.CopyTo(new LienSGBDM.ContexteFrontEnd(Traitment), Attachment, this);
				Position = 0;
			}
		}
	}
}
