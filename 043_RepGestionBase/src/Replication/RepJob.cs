namespace RepGestionBase.Replication
{
    /// <summary>
    /// Un travail remis au réplicateur : une opération, son type et le chemin qu'elle prend.
    /// </summary>
    public class RepJob
    {
        /// <summary>
        /// Où l'opération s'applique : ici (Local), chez le serveur maître (ToServer / Serveur), selon la
        /// réplication ordinaire (Normal), ou vers les services désignés (DefinedServices).
        /// </summary>
        public enum OperationWay
        {
            Normal = 0,
            Local = 1,
            ToServer = 2,
            Serveur = 2,
            DefinedServices = 3
        }

        public Operation Operation;
        public RepCommon.Constantes.JobTypes JobType;
        public OperationWay Way;
        /// <summary>La transaction ouverte sur le service où le travail s'applique (vide : aucune)</summary>
        public string NomDeTransation = "";

        public RepJob(Operation Operation, RepCommon.Constantes.JobTypes JobType, OperationWay Way)
        {
            this.Operation = Operation;
            this.JobType = JobType;
            this.Way = Way;
        }
    }
}
