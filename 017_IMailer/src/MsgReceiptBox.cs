namespace IMailer
{
    /// <summary>
    /// Boîte de réception : tient le suivi, commun à toutes les listes de pièces jointes, des rapatriements
    /// </summary>
    public static class MsgReceiptBox
    {
        public static readonly AttachmentStatusPoller AttachmentStatusPoller = new AttachmentStatusPoller();
    }
}
