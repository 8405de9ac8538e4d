using System;
using System.Data;
using System.Threading;
using Npgsql;
using RepCommon;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>
    /// Pool des connexions PostgreSQL du programme : au plus MaxConcurrentConnect connexions prises à la fois ;
    /// GetConnection attend une place (en suivant l'annulation du traitement), Delock ferme et rend la place.
    /// </summary>
    public class SqlConnectionsPool : ISqlConnectionsPool
    {
        private readonly string _ConnectionString;
        private readonly object _Verrou = new object();
        private int _MaxConcurrentConnect = 10;
        private int _Prises;
        private InfoTables _BaseSchema;

        public SqlConnectionsPool(string ConnectionString)
        {
            _ConnectionString = ConnectionString;
        }

        public string ConnectionString
        {
            get { return _ConnectionString; }
        }

        /// <summary>
        /// Nombre maximal de connexions prises en même temps (au moins 1).
        /// </summary>
        public int MaxConcurrentConnect
        {
            get { return _MaxConcurrentConnect; }
            set { lock (_Verrou) { _MaxConcurrentConnect = Math.Max(1, value); Monitor.PulseAll(_Verrou); } }
        }

        public InfoTables BaseSchema
        {
            get
            {
                if (_BaseSchema == null)
                {
                    IDbConnection Connection = GetConnection(null);
                    try { _BaseSchema = InfoTables.GetShema(Connection); }
                    finally { Delock(Connection); }
                }
                return _BaseSchema;
            }
        }

        /// <summary>
        /// Relit le schéma à la prochaine demande (après un changement de structure).
        /// </summary>
        public void ResetSchema()
        {
            _BaseSchema = null;
        }

        public IDbConnection GetConnection(ProgressTraitment Traitment, int TimeOut = -1)
        {
            DateTime Limite = TimeOut < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(TimeOut);
            lock (_Verrou)
            {
                while (_Prises >= _MaxConcurrentConnect)
                {
                    if (Traitment != null) Traitment.CancelCheck();
                    if (DateTime.Now >= Limite) throw new TimeoutException("Aucune connexion à la base disponible");
                    Monitor.Wait(_Verrou, 200);
                }
                _Prises++;
            }
            try
            {
                NpgsqlConnection Connection = new NpgsqlConnection(_ConnectionString);
                Connection.Open();
                return Connection;
            }
            catch
            {
                _Rendre();
                throw;
            }
        }

        public void Delock(IDbConnection Connection)
        {
            if (Connection == null) return;
            try { Connection.Dispose(); }
            finally { _Rendre(); }
        }

        private void _Rendre()
        {
            lock (_Verrou)
            {
                _Prises--;
                Monitor.PulseAll(_Verrou);
            }
        }
    }
}
