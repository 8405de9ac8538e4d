using RepGestionSQL;

namespace RepGestionBase
{
    /// <summary>
    /// Le service de réplication, vu des travaux qu'il exécute : sa base (SqlPool), ses dossiers (Config), sa
    /// licence, et s'il est le réplicateur maître (IsTLR) ou isolé (mode école).
    /// </summary>
    public partial class ReplicationDaemon
    {
        /// <summary>
        /// Dossiers du service : zone d'échange des fichiers et fichiers temporaires.
        /// </summary>
        public class DaemonConfig
        {
            public string ZonePath;
            public string TmpPath;
        }

        public readonly ISqlConnectionsPool SqlPool;
        public readonly DaemonConfig Config = new DaemonConfig();
        public global::IOLicence.IOLicence Licence;
        public bool IsTLR;
        public bool IsIsolated;

        public ReplicationDaemon(ISqlConnectionsPool SqlPool)
        {
            this.SqlPool = SqlPool;
        }
    }
}
