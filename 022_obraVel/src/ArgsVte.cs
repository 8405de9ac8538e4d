using AvForm.VirtualForms;
using obraVel;

namespace Pririfen
{
    /// <summary>
    /// Réglage de la tâche « Importation Vente JL » (CronArgsVte), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsVte : CronConfControl<CronArgsVte>
    {
    }
}
