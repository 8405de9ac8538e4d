using RepCommon.Constantes;

namespace RepGestionBase.Replication
{
    // Ajouté par la branche cron (tâches 027, 029, 031 qui appellent TraitementOperation(ctx, null, Way)) :
    // à reprendre par la partie RepGestionBase si elle en écrit une autre forme.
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
