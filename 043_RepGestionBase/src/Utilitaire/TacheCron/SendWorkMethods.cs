using System;
using System.ComponentModel;

namespace RepGestionBase.Utilitaire.TacheCron
{
    /// <summary>
    /// Méthodes d'envoi du travail d'une tâche (les destinataires des messages du service : file://, ftp://,
    /// mailto:, imsg:) ; se combinent pour dire celles qu'un réglage propose.
    /// </summary>
    [Flags]
    public enum SendWorkMethods
    {
        [Description("Dossier")] FILE = 1,
        [Description("FTP")] FTP = 2,
        [Description("Courriel")] MAIL = 4,
        [Description("Message interne")] IMSG = 8,
    }
}
