using System.Windows.Forms;

namespace AvForm
{
    /// <summary>
    /// Genre d'un message : il en fixe l'icône.
    /// </summary>
    public enum MessageType
    {
        Information,
        Avertissement,
        Erreur,
        Question
    }

    /// <summary>
    /// Message à l'utilisateur, au-dessus de la fenêtre donnée.
    /// </summary>
    public static class PopUpMessage
    {
        public static DialogResult Show(MessageType Type, IWin32Window Owner, string Titre, string Message)
        {
            MessageBoxIcon icone = Type == MessageType.Erreur ? MessageBoxIcon.Error
                : Type == MessageType.Avertissement ? MessageBoxIcon.Warning
                : Type == MessageType.Question ? MessageBoxIcon.Question : MessageBoxIcon.Information;
            return MessageBox.Show(Owner, Message, Titre, Type == MessageType.Question ? MessageBoxButtons.YesNo : MessageBoxButtons.OK, icone);
        }
    }
}
