using AvForm.VirtualForms;
using evleNex;

namespace Ralvemex
{
    /// <summary>
    /// Réglage de la tâche « PL-P8-02122-0232 importation des clients » (CronArgsRalvemexImportClient), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsRalvemexImportClient : CronConfControl<CronArgsRalvemexImportClient>
    {
    }
}
