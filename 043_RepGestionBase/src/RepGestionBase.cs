/*
 * Collects statistics on the job queue held in the operations table, and builds replication
 * contexts that can borrow a pooled SQL connection. The statistics come from two queries run one
 * after the other on the caller's connection, with any failure swallowed. A context made by Init
 * without a connection takes one from the daemon's pool and hands it back in Dispose, so callers
 * should wrap it in a using block.
 */
using System;
using System.Data;
using System.Data.SqlTypes;
using System.Drawing;
using RepGestionSQL;
using RepGestionBase;
using RepCommon;
using TemplateObjet;
using RepClient;
using System.Xml.Schema;


namespace RepGestionBase
{
    /// <summary>
    /// Snapshot filled by RefreshQueueStats; fields left unset by a failed query keep their default
    /// of zero.
    /// </summary>
    public class CacheOperationStats
    {
        /// <summary>
        /// Total size in bytes reported by pg_total_relation_size, which counts the table together
        /// with its indexes and TOAST data.
        /// </summary>
        public double Size;
        public int Nb;
        /// <summary>
        /// Rows whose flag has the Failed bit set; for example, 10 rows of which 3 carry that bit
        /// give Nb 10 and NbErr 3.
        /// </summary>
        public int NbErr;

        /// <summary>
        /// Always returns a new object, even when an exception occurs, because the catch block is
        /// empty. If the size query fails after the count query has succeeded, the result has Nb
        /// and NbErr set and Size still 0.
        /// </summary>
        public static CacheOperationStats RefreshQueueStats(ReplicationDaemon ParentDaemon, ProgressTraitment InterrogationTraitment, IDbConnection SqlConnection)
        {
            CacheOperationStats NewCache  = new CacheOperationStats();

            using (InterrogationTraitment.Logs.Do("Collection statistiques sur la queue des travaux...") )
            {
                try
                {
                    // The Failed enum value is put into the SQL as an integer, so the bitwise test
                    // matches any flag combination that includes it.
                    SQLDirectReader countReader = new SQLDirectReader(SqlConnection, "SELECT COUNT(*), SUM(CASE WHEN (flag&" + Convert.ToInt32( OperationFlag.Failed).ToString() + ") <> 0 THEN 1 ELSE 0 END) FROM operations");
                    countReader.DatasTraitment += delegate(RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
                            {
					            // The aggregate query yields a single row, so the loop assigns the
					            // fields once.
					            while( SqlDataResult.DataReader.Read() )
                                    {
                                        NewCache.Nb = (int)SqlDataResult.DataReader.GetInt32(0);
                                        NewCache.NbErr = (int)SqlDataResult.DataReader.GetInt32(1);
                                    }
                            };
                    countReader.ContextReturnData = null;
                    countReader.Execute(InterrogationTraitment);
                    SQLDirectReader sizeReader = new SQLDirectReader(SqlConnection, "SELECT pg_total_relation_size('operations')");
                    sizeReader.DatasTraitment += delegate(RepGestionSQL.SQLDirectReader Reader, RepGestionSQL.SQLReaderResult SqlDataResult)
                            {
					            while( SqlDataResult.DataReader.Read() )
                                    NewCache.Size = (double)SqlDataResult.DataReader.GetInt64(0);
                            };
                    sizeReader.Execute(InterrogationTraitment);
                    
                }catch {
                }
            }

            return NewCache;
        }
    }

    public class DisposableContexteReplicateur : ContexteReplicateur, IDisposable
    {
        /// <summary>
        /// True only when Init took the connection from the pool, so a connection supplied by the
        /// caller is never returned here.
        /// </summary>
        private readonly bool _DisposeSqlConnection;

        public static DisposableContexteReplicateur Init(ProgressTraitment progressTraitment, RepEnvironment env, IDbConnection sqlConnection = null, int timeOut = -1)
        {
            bool disposeConnectionAfterUse = false;
            if (sqlConnection == null)
            {
                disposeConnectionAfterUse = true;
                sqlConnection = env.Daemon.SqlPool.GetConnection(progressTraitment, timeOut);
            }
            try
            {
                return new DisposableContexteReplicateur(progressTraitment, env, sqlConnection, disposeConnectionAfterUse);
            }
            catch
            {
                // If construction fails, the context will never be disposed, so a connection taken
                // here is handed back here before rethrowing.
                if (disposeConnectionAfterUse)
                    env.Daemon.SqlPool.Delock(sqlConnection);
                throw;
            }
        }

        /// <summary>
        /// A null no_profil gives the default environment; otherwise the profile-specific
        /// environment is built over the same connection. Building it inside the try means a
        /// failure hands a pooled connection back.
        /// </summary>
        public static DisposableContexteReplicateur Init(ProgressTraitment progressTraitment, ReplicationDaemon daemon, string no_profil = null, IDbConnection sqlConnection = null)
        {
            bool disposeConnectionAfterUse = false;
            if (sqlConnection == null)
            {
                disposeConnectionAfterUse = true;
                sqlConnection = daemon.SqlPool.GetConnection(progressTraitment);
            }
            try
            {
                return new DisposableContexteReplicateur(progressTraitment, 
                    no_profil == null 
                        ? daemon.CreateEnvironment()
                        : daemon.CreateEnvironment(progressTraitment, sqlConnection, no_profil),
                    sqlConnection,
                    disposeConnectionAfterUse);
            }
            catch
            {
                if (disposeConnectionAfterUse)
                    daemon.SqlPool.Delock(sqlConnection);
                throw;
            }
        }

        private DisposableContexteReplicateur(ProgressTraitment progressTraitment, RepEnvironment repEnvironment, IDbConnection sqlConnection, bool disposeConnectionAfterUse)
            : base(progressTraitment, repEnvironment, sqlConnection)
        {
            this._DisposeSqlConnection = disposeConnectionAfterUse;
        }

        /// <summary>
        /// Releases only a connection this context owns; the base class keeps the connection it was
        /// given.
        /// </summary>
        public void Dispose()
        {
            if (!this._DisposeSqlConnection)
                return;
            this.Daemon.SqlPool.Delock(this.SqlConnection);
        }
    }
}
