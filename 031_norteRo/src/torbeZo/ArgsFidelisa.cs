using AvForm.VirtualForms;
using torbeZo;

namespace ElneVel.CronTabConfControls
{
    /// <summary>
    /// Réglage de la tâche « Gestion des cartes sur mobiles » (CronArgsFidelisa), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsFidelisa : CronConfControl<CronArgsFidelisa>
    {
    }
}
