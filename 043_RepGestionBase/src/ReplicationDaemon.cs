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
            /// <summary>Magasin et numéro (NUR) du réplicateur</summary>
            public string NoMagasin = "";
            public int NUR;
        }

        /// <summary>Droits des profils des utilisateurs du service (no_profil : droits)</summary>
        public readonly Dictionary<string, global::IOLicence.Rights> DroitsProfils = new Dictionary<string, global::IOLicence.Rights>();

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
        /// Environnement des travaux du service lui-même : son magasin, son NUR, tous les droits.
        /// </summary>
        public RepEnvironment CreateEnvironment()
        {
            return new RepEnvironment(this, null, Config.NoMagasin) { NUR = Config.NUR, Rights = new global::IOLicence.Rights(true) };
        }

        /// <summary>Environnement du service lui-même (son NUR, sa licence), vu des tâches qu'il lance</summary>
        public RepEnvironment Environment { get { return CreateEnvironment(); } }

        /// <summary>
        /// Environnement d'un travail exécuté pour un profil : le magasin du profil (celui du service s'il n'en a
        /// pas) et les droits de ce profil (aucun s'il n'est pas un utilisateur du service).
        /// </summary>
        public RepEnvironment CreateEnvironment(TemplateObjet.ProgressTraitment Traitment, System.Data.IDbConnection SqlConnection, string No_Profil)
        {
            string NoMagasin = null;
            SQLDirectReader Reader = new SQLDirectReader(SqlConnection);
            Reader.RawTraitement += r =>
            {
                System.Data.IDbCommand Command = r.CreateCommand("SELECT no_magasin FROM profil WHERE no_profil = @profil");
                try
                {
                    System.Data.IDbDataParameter P = Command.CreateParameter();
                    P.ParameterName = "profil";
                    P.Value = Convert.ToInt64(No_Profil);
                    Command.Parameters.Add(P);
                    object V = Command.ExecuteScalar();
                    if (V != null && !(V is DBNull)) NoMagasin = Convert.ToString(V);
                }
                finally
                {
                    r.CloseCommand(Command);
                }
            };
            Reader.Execute(Traitment);
            global::IOLicence.Rights Droits;
            if (!DroitsProfils.TryGetValue(No_Profil, out Droits)) Droits = new global::IOLicence.Rights(false);
            return new RepEnvironment(this, null, NoMagasin ?? Config.NoMagasin) { NUR = Config.NUR, Rights = Droits };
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
