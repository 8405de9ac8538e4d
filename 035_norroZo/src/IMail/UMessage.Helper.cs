using System.Collections.Generic;
using RepGestionBase.Utilitaire.IMessage;

namespace norroZo.IMail
{
	public partial class UMessage
	{
		/// <summary>Pièces jointes (factures, bons de livraison...), jointes aux courriels</summary>
		public List<UMessageAttachment> Attachments = new List<UMessageAttachment>();

		/// <summary>Met le message en file sur le service, qui le remet à ses destinataires (Process)</summary>
		public void Send(RepGestionBase.ContexteMetier Contexte, TemplateObjet.ProgressTraitment Traitment)
		{
			Contexte.EnqueueWork(this);
		}
	}
}
