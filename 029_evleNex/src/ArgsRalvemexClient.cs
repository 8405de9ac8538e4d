using AvForm.VirtualForms;
using evleNex;

namespace Ralvemex
{
    /// <summary>
    /// Réglage de la tâche « PL-P8-02122-0232 exportation des clients » (CronArgsRalvemexClient), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsRalvemexClient : CronConfControl<CronArgsRalvemexClient>
    {
    }
}
