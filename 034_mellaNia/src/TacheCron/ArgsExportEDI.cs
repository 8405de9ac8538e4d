using AvForm.VirtualForms;

namespace mellaNia.TacheCron
{
    /// <summary>
    /// Réglage de la tâche « Exportation EDI » (CronArgsExportEDI), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsExportEDI : CronConfControl<CronArgsExportEDI>
    {
    }
}
