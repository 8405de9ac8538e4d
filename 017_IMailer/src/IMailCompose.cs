namespace IMailer
{
    /// <summary>
    /// Fenêtre d'écriture d'un message : la liste de pièces jointes qu'elle contient permet de les retirer
    /// </summary>
    public interface IMailCompose
    {
    }
}
