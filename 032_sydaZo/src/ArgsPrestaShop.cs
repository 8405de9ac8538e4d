using AvForm.VirtualForms;
using sydaZo.PrestaShop.Cron;

namespace sydaZo
{
    /// <summary>
    /// Réglage de la tâche « Synchronisation PrestaShop » (PrestaShopCronArgs), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsPrestaShop : CronConfControl<PrestaShopCronArgs>
    {
    }
}
