using AvForm.VirtualForms;
using obraVel;

namespace Pririfen
{
    /// <summary>
    /// Réglage de la tâche « Pririfen exportation » (CronArgsPririfen), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsPririfen : CronConfControl<CronArgsPririfen>
    {
    }
}
