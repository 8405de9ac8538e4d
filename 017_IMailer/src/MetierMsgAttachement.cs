namespace IMailer
{
    /// <summary>
    /// Pièce jointe d'un message interne : stockée en base (NoAttachment, blocs de piece_jointe_data)
    /// ou, pour un message en cours d'écriture, en mémoire (AttachmentDataSource) ou dans un fichier.
    /// </summary>
    public class MetierMsgAttachement
    {
        public string Name = "";
        /// <summary>
        /// no_piece_jointe en base, "" tant que la pièce jointe n'est pas envoyée
        /// </summary>
        public string NoAttachment = "";
        public byte[] AttachmentDataSource;
        public string AttachmentDataSourceFilename = "";
        public long Size;
    }
}
