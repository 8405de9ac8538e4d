using AvForm.VirtualForms;

namespace melbeRia
{
    /// <summary>
    /// Réglage de la tâche « Importation des clients » (CronArgsImportClient), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsImportClient : CronConfControl<CronArgsImportClient>
    {
    }
}
