using System;
using System.Configuration;
using System.Data;
using System.Threading;
using NetworkLayer.Utilitaires;
using Npgsql;
using RepCommon;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>
    /// Pool des connexions PostgreSQL du programme : au plus MaxConcurrentConnect connexions prises à la fois ;
    /// GetConnection attend une place (en suivant l'annulation du traitement) et rend une SQLDbConnection, Delock ferme
    /// et rend la place.
    /// </summary>
    public class SqlConnectionsPool : ISqlConnectionsPool
    {
        private readonly string _ConnectionString;
        private readonly object _Verrou = new object();
        private int _MaxConcurrentConnect = 10;
        private int _Prises;
        private InfoTables _BaseSchema;

        /// <summary>
        /// Données internes de la base (table internaldata : type, valeur).
        /// </summary>
        public enum InternalDataTypes
        {
            BDDTag = 0,
            LastRestore = 1,
            NUR = 2
        }

        public SqlConnectionsPool(string ConnectionString)
        {
            _ConnectionString = ConnectionString;
        }

        /// <summary>
        /// Base des réglages du programme : la chaîne de connexion « Magasin » de son fichier de configuration,
        /// à défaut la variable d'environnement MAGASIN_DB.
        /// </summary>
        public SqlConnectionsPool()
            : this(ConfigurationManager.ConnectionStrings["Magasin"] != null ? ConfigurationManager.ConnectionStrings["Magasin"].ConnectionString : Environment.GetEnvironmentVariable("MAGASIN_DB"))
        {
        }

        /// <summary>
        /// Base d'une adresse de service (hôte, port, utilisateur, mot de passe, base dans Path).
        /// </summary>
        public SqlConnectionsPool(VNWURL SQLServerURL)
            : this(new NpgsqlConnectionStringBuilder { Host = SQLServerURL.Host, Port = SQLServerURL.Port == 0 ? 5432 : SQLServerURL.Port, Username = SQLServerURL.User,
                Password = SQLServerURL.Password, Database = SQLServerURL.Path.Trim('/') }.ToString())
        {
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
                if (string.IsNullOrEmpty(_ConnectionString)) throw new InvalidOperationException("Aucune base n'est donnée dans les réglages du programme");
                NpgsqlConnection Connection = new NpgsqlConnection(_ConnectionString);
                Connection.Open();
                return new SQLDbConnection(Connection);
            }
            catch
            {
                _Rendre();
                throw;
            }
        }

        /// <summary>
        /// Range une donnée interne de la base (remplace la précédente du même type).
        /// </summary>
        public void SetInternalDataValue(ProgressTraitment Traitment, IDbConnection SqlConnection, InternalDataTypes Type, string Valeur)
        {
            if (Traitment != null) Traitment.CancelCheck();
            using (IDbCommand Command = SqlConnection.CreateCommand())
            {
                Command.CommandText = "DELETE FROM internaldata WHERE type = @type; INSERT INTO internaldata (type, valeur) VALUES (@type, @valeur)";
                IDbDataParameter P = Command.CreateParameter();
                P.ParameterName = "type";
                P.Value = (int)Type;
                Command.Parameters.Add(P);
                P = Command.CreateParameter();
                P.ParameterName = "valeur";
                P.Value = (object)Valeur ?? DBNull.Value;
                Command.Parameters.Add(P);
                Command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Change la marque de la base (ce qui la distingue d'une copie).
        /// </summary>
        public void ChangeBDDTag(ProgressTraitment Traitment, IDbConnection SqlConnection, string Tag)
        {
            SetInternalDataValue(Traitment, SqlConnection, InternalDataTypes.BDDTag, Tag);
        }

        /// <summary>
        /// Règle le planificateur de la connexion pour une requête à beaucoup de jointures : Options 0x01 fixe
        /// join_collapse_limit à JoinLimite, 0x10 fixe from_collapse_limit à FromLimite (8 par défaut dans PostgreSQL).
        /// </summary>
        public void SetOptimisation(IDbConnection Connection, int Options, int JoinLimite, int FromLimite)
        {
            string Sql = "";
            if ((Options & 0x01) != 0) Sql += string.Format("SET join_collapse_limit = {0};", JoinLimite);
            if ((Options & 0x10) != 0) Sql += string.Format("SET from_collapse_limit = {0};", FromLimite);
            if (Sql == "") return;
            _Executer(Connection, Sql);
        }

        /// <summary>
        /// Remet les valeurs par défaut du planificateur. Appelée pendant la lecture (son résultat encore ouvert), la
        /// remise se fait quand la connexion est rendue (Delock).
        /// </summary>
        public void RestaureOptimisation(IDbConnection Connection)
        {
            lock (_Verrou) _ARestaurer.Add(Connection);
        }

        private readonly System.Collections.Generic.HashSet<IDbConnection> _ARestaurer = new System.Collections.Generic.HashSet<IDbConnection>();

        private static void _Executer(IDbConnection Connection, string Sql)
        {
            using (IDbCommand Command = Connection.CreateCommand())
            {
                Command.CommandText = Sql;
                Command.ExecuteNonQuery();
            }
        }

        public void Delock(IDbConnection Connection)
        {
            if (Connection == null) return;
            bool Restaurer;
            lock (_Verrou) Restaurer = _ARestaurer.Remove(Connection);
            try
            {
                try { if (Restaurer && Connection.State == ConnectionState.Open) _Executer(Connection, "RESET join_collapse_limit; RESET from_collapse_limit"); }
                finally { Connection.Dispose(); }
            }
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
