using AvForm.VirtualForms;
using obraVel;

namespace Pririfen
{
    /// <summary>
    /// Réglage de la tâche « Pririfen importation client » (CronArgsPririfenClient), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsPririfenClient : CronConfControl<CronArgsPririfenClient>
    {
    }
}
