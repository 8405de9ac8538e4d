using AvForm.VirtualForms;

namespace mellaNia.TacheCron
{
    /// <summary>
    /// Réglage de la tâche « Retaille des photos » (CronArgsPhotoReTaille), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsPhotoReTaille : CronConfControl<CronArgsPhotoReTaille>
    {
    }
}
