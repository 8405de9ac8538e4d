using AvForm.VirtualForms;
using IOLicence;
using LoadResources;
using norroZo.Utilitaire;
using PlugIns;
using RepGestionBase;

namespace solreVo
{
    /// <summary>
    /// Tâche planifiée des travaux de fin de saison : Clean avec ses paramètres (CronArgsTFS), sur le contexte du service.
    /// </summary>
    public class TacheTFS : CronTacheWithArgs<CronArgsTFS>
    {
        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            new Clean(_Configuration).Traitement(ctx.ProgressTraitment, ctx.RepEnvironment, ctx.SqlConnection);
            OutArgs.IsError = false;
        }
    }

    /// <summary>
    /// Réglage de la tâche de fin de saison (CronArgsTFS), nommé par l'entrée du plug-in.
    /// </summary>
    public class ArgsTFS : CronConfControl<CronArgsTFS>
    {
    }

    /// <summary>
    /// Plug-in de solreVo : la tâche de fin de saison.
    /// </summary>
    public class PlugInfos : Plugin
    {
        protected override string GetName()
        {
            return "solreVo";
        }

        protected override PluginEntry[] GetEntries()
        {
            return new PluginEntry[] {
                new PluginCronTache(LoadPack.Translate("Travaux de fin de saison"), typeof(TacheTFS), "solreVo.ArgsTFS, solreVo", new CSTRights[] { CSTRights.Traitement })
                };
        }
    }
}
