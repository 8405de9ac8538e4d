/*
 * Pairs scheduled-report output settings with the balance arguments; the constructor names the
 * output from the product name, a translated title and a placeholder pattern.
 */
using LoadResources;
using RepGestionBase.Utilitaire.TacheCron;
using TemplateObjet;

namespace EditionsSpec.BalanceClients
{
    public class BalanceClientsCronArgs : SerializableXml<BalanceClientsCronArgs>
    {
        public CronArgsReport ReportOptions = new CronArgsReport();

        public BalanceClientsArgs BalanceOptions = new BalanceClientsArgs();

        public BalanceClientsCronArgs()
        {
            ReportOptions.Name = LoadPack.ProductName + "-" + LoadPack.Translate("Balance clients") + @"-{y}-{m}-{d}-{h}-{i}";
        }
    }
}
