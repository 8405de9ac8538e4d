using System;
using System.Collections.Generic;
using RepCommon;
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
            /// <summary>Mandataire des accès réseau du service (null : aucun)</summary>
            public NetworkLayer.Utilitaires.VNWURL Proxy;
        }

        public readonly ISqlConnectionsPool SqlPool;
        public readonly DaemonConfig Config = new DaemonConfig();
        public global::IOLicence.IOLicence Licence;
        public bool IsTLR;
        public bool IsIsolated;

        private readonly List<RepQueuedWork> _WorkQueue = new List<RepQueuedWork>();

        public ReplicationDaemon(ISqlConnectionsPool SqlPool)
        {
            this.SqlPool = SqlPool;
        }

        /// <summary>
        /// Un nouveau nom de fichier temporaire dans le dossier temporaire du service (créé au besoin).
        /// </summary>
        public string GetNewTmpFilename()
        {
            string Dossier = string.IsNullOrEmpty(Config.TmpPath) ? System.IO.Path.GetTempPath() : Config.TmpPath;
            System.IO.Directory.CreateDirectory(Dossier);
            return System.IO.Path.Combine(Dossier, Guid.NewGuid().ToString("N") + ".tmp");
        }

        /// <summary>
        /// Met un travail dans la file du service.
        /// </summary>
        public void EnqueueWork(RepQueuedWork Work)
        {
            lock (_WorkQueue) _WorkQueue.Add(Work);
        }

        /// <summary>
        /// Retire de la file les travaux dont la date d'exécution est passée, dans l'ordre d'arrivée.
        /// </summary>
        public List<RepQueuedWork> DequeueWorks(DateTime Maintenant)
        {
            lock (_WorkQueue)
            {
                List<RepQueuedWork> Prets = _WorkQueue.FindAll(w => w.ExecutionDate <= Maintenant);
                _WorkQueue.RemoveAll(w => w.ExecutionDate <= Maintenant);
                return Prets;
            }
        }
    }
}
