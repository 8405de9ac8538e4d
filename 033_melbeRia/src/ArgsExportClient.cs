using AvForm.VirtualForms;

namespace melbeRia
{
    /// <summary>
    /// Réglage de la tâche « Exportation des clients » (CronArgsExportClient), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsExportClient : CronConfControl<CronArgsExportClient>
    {
    }
}
