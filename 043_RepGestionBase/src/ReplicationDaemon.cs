using RepGestionSQL;

namespace RepGestionBase
{
    /// <summary>
    /// Le service de réplication, vu des travaux qu'il exécute : sa base (SqlPool).
    /// </summary>
    public partial class ReplicationDaemon
    {
        public readonly ISqlConnectionsPool SqlPool;

        public ReplicationDaemon(ISqlConnectionsPool SqlPool)
        {
            this.SqlPool = SqlPool;
        }
    }
}
