namespace IMailer
{
    /// <summary>
    /// Etat d'une pièce jointe dans la liste : nouvelle (message en cours d'écriture), disponible,
    /// en cours de rapatriement, en pause ou en erreur
    /// </summary>
    public enum AttachmentStatus
    {
        New,
        OK,
        Download,
        Paused,
        Error
    }
}
