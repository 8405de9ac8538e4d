using RepCommon.Constantes;

namespace RepGestionBase.Replication
{
    // Forme appelée par les tâches cron de 027, 029 et 031 : TraitementOperation(ctx, null, Way).
    public partial class Operation
    {
        /// <summary>
        /// Remet l'opération au réplicateur du contexte, par le chemin Way, dans la transaction nommée
        /// NomDeTransation (null : aucune) ; rend les clés reçues par les insertions.
        /// </summary>
        public NoReturns TraitementOperation(ContexteMetier ctx, string NomDeTransation = null, RepJob.OperationWay Way = RepJob.OperationWay.Normal)
        {
            return ctx.SendToReplicateur(new RepJob(this, JobTypes.Standard, Way) { NomDeTransation = NomDeTransation ?? "" });
        }
    }
}
