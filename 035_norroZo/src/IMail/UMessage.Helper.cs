using System.Collections.Generic;
using RepGestionBase.Utilitaire.IMessage;

namespace norroZo.IMail
{
	public partial class UMessage
	{
		/// <summary>Pièces jointes (factures, bons de livraison...), jointes aux courriels</summary>
		public List<UMessageAttachment> Attachments = new List<UMessageAttachment>();
	}
}
