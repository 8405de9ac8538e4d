using System.Windows.Forms;

namespace IMailer
{
    /// <summary>
    /// Elément de la liste des pièces jointes : la pièce jointe, son état et son avancement
    /// </summary>
    public class AttachmentItem : ListViewItem
    {
        public readonly MetierMsgAttachement Attachment;
        public AttachmentStatus Status = AttachmentStatus.New;
        public int Pourcentage;
        /// <summary>
        /// Chemin choisi par l'utilisateur pour l'enregistrement à la fin du rapatriement ("" : Mes documents)
        /// </summary>
        public string ChosenPath = "";

        public AttachmentItem(string Text, int ImageIndex, MetierMsgAttachement Attachment)
            : base(Text, ImageIndex)
        {
            this.Attachment = Attachment;
        }

        /// <summary>
        /// Texte dessiné sous l'icône
        /// </summary>
        public string Txt
        {
            get { return Text; }
        }
    }
}
