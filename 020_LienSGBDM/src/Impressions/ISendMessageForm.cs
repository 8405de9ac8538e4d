using AvForm;
using System.Windows.Forms;

namespace LienSGBDM.Impressions
{
    /// <summary>
    /// Constitue le contrat avec n'importe quelle fenêtre qui a besoin de s'afficher des paramètres d'un report avant l'envoi
    /// Exemple, les emails envoyés en batch
    /// </summary>
    public interface ISendMessageForm
    {
        /// <summary>
        /// Surcharge de la méthode <see cref="AvForm.VForm.ShowOwned"/>
        /// </summary>
        void ShowOwned(Form parentWindow);

        /// <summary>
        /// The autoDelete flag asks for the file to be deleted once it has been used as an
        /// attachment.
        /// </summary>
        void AddAttachementFromFile(string filename, string attachName, bool autoDelete = false);

        /// <summary>
        /// Presets the subject and message body shown before sending.
        /// </summary>
        void SetDefaults(string subject, string message);

        /// <summary>
        /// Retourne le nom utilisé pour cet envoi
        /// </summary>
        string GetName();
    }
}
