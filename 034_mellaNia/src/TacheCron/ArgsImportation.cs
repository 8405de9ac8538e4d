using AvForm.VirtualForms;

namespace mellaNia.TacheCron
{
    /// <summary>
    /// Réglage de la tâche « Importation de fichiers » (CronArgsImportation), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsImportation : CronConfControl<CronArgsImportation>
    {
    }
}
