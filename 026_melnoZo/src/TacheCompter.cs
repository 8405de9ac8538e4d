/*
 * Cron task that looks up the configured counter name in TypeCompters, creates the matching
 * ACompter subclass by reflection, runs its import, and reports the result through OutArgs.
 */
using System;
using RepGestionBase;
using norroZo.Utilitaire;
using TemplateObjet;
using logger;
using melnoZo.GestionDaemon;
using NetworkLayer.Utilitaires;
using mellaNia.Utilitaire;
using RepCommon;
using melnoZo.GestionCompter;
using Port;

namespace melnoZo
{
    public class TacheCompter : CronTacheWithArgs<CronArgsCompter>
    {
        public TacheCompter()
        {
        }

        protected override void Run(ContexteReplicateur ctx, CronTache.CronTacheRunOutArgs OutArgs)
        {
            OutArgs.IsError = false;
            try
            {
                if (!TypeCompters.Compters.DicDonnee.ContainsKey(_Configuration.OptionCompter.Nom))
                {
                    throw new UEG_Exception(ExceptionLog.ERR_TYPE_COMPTER_NON_EXISTANT, _Configuration.OptionCompter.Nom);
                }

                // The type name is resolved with both throw-on-error and ignore-case set to true.
                // The constructor must take the options, progress, environment and connection in
                // that order. Importation returns true when the log level is not Info, and that
                // result becomes IsError.
                ACompter compter = Activator.CreateInstance(Type.GetType(TypeCompters.Compters.DicDonnee[_Configuration.OptionCompter.Nom].Class, true, true), _Configuration.OptionCompter, ctx.ProgressTraitment, ctx.RepEnvironment, ctx.SqlConnection) as ACompter;
                OutArgs.IsError = compter.Importation();
            }
            catch (Exception ex)
            {
                // Any exception, including an unknown counter name, is caught here, and its full
                // text becomes the message.
                OutArgs.IsError = true;
                OutArgs.Message = ex.ToString();
            }
        }
    }
}
