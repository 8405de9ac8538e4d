using System;
using System.IO;

namespace RepGestionBase.Utilitaire.IMessage
{
    /// <summary>
    /// Une pièce jointe de message : son nom, son type MIME et son contenu, lu à la création (le fichier source peut
    /// être supprimé ensuite).
    /// </summary>
    [Serializable]
    public class UMessageAttachment
    {
        public string Name = "";
        public string ContentType = "application/octet-stream";
        public byte[] Data = new byte[0];

        public static UMessageAttachment CreateFromStream(Stream Data, string Name, string ContentType = null)
        {
            using (MemoryStream Copie = new MemoryStream())
            {
                Data.CopyTo(Copie);
                return new UMessageAttachment { Name = Name, ContentType = ContentType ?? "application/octet-stream", Data = Copie.ToArray() };
            }
        }

        /// <summary>
        /// Pièce jointe lue dans un fichier, supprimé après lecture si DeleteFile.
        /// </summary>
        public static UMessageAttachment CreateFromFile(string FileName, string Name, string ContentType, bool DeleteFile)
        {
            UMessageAttachment Piece = new UMessageAttachment { Name = Name, ContentType = ContentType ?? "application/octet-stream", Data = File.ReadAllBytes(FileName) };
            if (DeleteFile) File.Delete(FileName);
            return Piece;
        }

        /// <summary>
        /// La pièce jointe d'un courriel System.Net.Mail
        /// </summary>
        public System.Net.Mail.Attachment ToMailAttachment()
        {
            return new System.Net.Mail.Attachment(new MemoryStream(Data), Name, ContentType);
        }
    }
}
