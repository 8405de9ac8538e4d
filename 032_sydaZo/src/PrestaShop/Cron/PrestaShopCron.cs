/*
 * Runs a scheduled synchronisation of one configured shop through PrestaShopWebService. It first
 * refuses to run without the PrestaShopBridge licence option, off the main replication service, or
 * in isolated mode, each case throwing LException. It then builds the web service and runs the
 * steps enabled in PrestaShopCronArgs, each in its own try/catch so that a failing step is logged
 * and the next one still runs. The run is marked as an error when the log holds any error or
 * warning.
 */
using System;
using TemplateObjet;
using RepGestionBase;
using LoadResources;
using IOLicence;
using norroZo.Utilitaire;

namespace sydaZo.PrestaShop.Cron
{
    public class PrestaShopCron : CronTacheWithArgs<PrestaShopCronArgs>
    {
        public override string LogName { get { return "prestashop"; } }
        public override bool ModernLog { get { return true; } }
        public override int LogSendTrigger { get { return 2; } }

        protected override void Run(ContexteReplicateur ctx, norroZo.Utilitaire.CronTache.CronTacheRunOutArgs OutArgs)
        {
            // These checks sit before the try below, so a refusal throws without writing the
            // closing "Fin de la synchronisation" log entry.
            if (!ctx.RepEnvironment.Daemon.Licence.ContainsAll(IOLicenceOptions.PrestaShopBridge))
                throw new LException("Vous ne disposez pas de l'option de pont PrestaShop, la tâche de synchronisation est désactivée.");

            if (!ctx.Daemon.IsTLR)
                throw new LException("La tâche d'exportation vers PrestaShop ne fonctionne que sur le service de réplication principal.");

            if (ctx.Daemon.IsIsolated)
                throw new LException("Vous êtes en mode isolé (mode école), la tâche de synchronisation est désactivée.");


            try
            {
                PrestaShopWebService Host = null;

                // An initialisation failure is logged and leaves Host null, which skips every
                // step; the logged error still marks the run as an error.
                try {

                    PrestaShopWebSiteConfiguration Config = new PrestaShopWebSiteConfiguration(ctx, _Configuration.No_Site);

                    ctx.Logs.Info("Synchronisation avec le site {0}", Config._SpecificConfig.URL);
                    Host = new PrestaShopWebService(ctx, Config);
                }
                catch (Exception ex) {
                    ctx.Logs.Error(ex, "Erreur à l'initialisation de la communication");
                }

                if (Host != null) { 
                    // PlanResyncAll runs before the other steps, and ResyncAll is also passed to
                    // the product, depublication, stock and promotion calls.
                    if (_Configuration.ResyncAll) {
                        Host.PlanResyncAll();
                    }

                    if (_Configuration.SyncClients)
                    {
                        try
                        {
                            Host.SyncClients();
                        }
                        catch (Exception ex)
                        {
                            ctx.Logs.Error(ex, "Erreur lors de la synchronisation des clients");
                        }
                    }

                    if (_Configuration.ImportVentes)
                    {
                        try
                        {
                            Host.ImportSales();
                        }
                        catch (Exception ex)
                        {
                            ctx.Logs.Error(ex, "Erreur lors de l'importation des ventes");
                        }
                    }

                    if (_Configuration.ExportCatalogue)
                    {
                        try
                        {
                            // Depublication shares a try with SyncProducts, so it runs only when
                            // SyncProducts did not throw.
                            Host.SyncProducts(_Configuration.ResyncAll);
                            Host.Depublication(_Configuration.ResyncAll);
                        }
                        catch (Exception ex)
                        {
                            ctx.Logs.Error(ex, "Erreur lors de l'exportation du catalogue");
                        }
                    }

                    if (_Configuration.ExportStockEtPrix)
                    {
                        try
                        {
                            Host.SyncStocks(_Configuration.ResyncAll);
                        }
                        catch (Exception ex)
                        {
                            ctx.Logs.Error(ex, "Erreur lors de la synchronisation des stocks et des prix");
                        }

                        // Promotions depend only on the site option flag, not on whether
                        // SyncStocks succeeded.
                        if (Host.Configuration._SpecificConfig.Options.HasFlag(PrestaShopSyncOptions.ExportPromotionalPricesUntilEndOfSale))
                        {
                            try
                            {
                                Host.SyncPromos(_Configuration.ResyncAll);
                            }
                            catch (Exception ex)
                            {
                                ctx.Logs.Error(ex, "Erreur lors de la synchronisation des soldes et promotions");
                            }
                        }
                    }
                }

                // Warnings count as errors here, so a run with only warnings still reports the
                // error message.
                OutArgs.IsError = ctx.Logs.HasErrors || ctx.Logs.HasWarning;

                if (OutArgs.IsError) {
                    OutArgs.Message = LoadPack.Translate("La synchronisation avec PrestaShop a fait remonter une ou plusieurs erreurs. Consultez le journal pour obtenir davantage d'informations.");
                }
                else
                    OutArgs.Message = LoadPack.Translate("La synchronisation avec PrestaShop s'est bien déroulée.");
            }
            finally {
                ctx.Logs.Info("Fin de la synchronisation");
            }
        }
    }


    /// <summary>
    /// XML-serializable task settings: all four steps are enabled by default and ResyncAll is off.
    /// No_Site selects the PrestaShopWebSiteConfiguration to load.
    /// </summary>
    public class PrestaShopCronArgs : SerializableXml<PrestaShopCronArgs>
    {
        public long No_Site;

        public bool ExportStockEtPrix = true;
        public bool ExportCatalogue = true;
        public bool SyncClients = true;
        public bool ImportVentes = true;
        public bool ResyncAll = false;
    }
}
