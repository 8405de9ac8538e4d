using System.Data;
using RepCommon;
using TemplateObjet;

namespace RepGestionSQL
{
    /// <summary>
    /// Pool d'une seule connexion déjà ouverte (celle du traitement en cours) : GetConnection la rend, Delock ne la
    /// ferme pas ; le schéma est celui du pool d'origine. Quand une lecture la parcourt encore (lecture imbriquée dans le
    /// traitement des lignes d'une autre), GetConnection rend une connexion du pool d'origine, que Delock lui rend.
    /// </summary>
    public class SqlDirectConnection : ISqlConnectionsPool
    {
        private readonly ISqlConnectionsPool _Pool;
        private readonly IDbConnection _Connection;

        public SqlDirectConnection(ISqlConnectionsPool Pool, IDbConnection Connection)
        {
            _Pool = Pool;
            _Connection = Connection;
        }

        public IDbConnection Connection { get { return _Connection; } }

        public InfoTables BaseSchema
        {
            get { return _Pool != null ? _Pool.BaseSchema : InfoTables.GetShema(_Connection); }
        }

        public IDbConnection GetConnection(ProgressTraitment Traitment, int TimeOut = -1)
        {
            if (Traitment != null) Traitment.CancelCheck();
            if (_Pool != null && Occupee(_Connection)) return _Pool.GetConnection(Traitment, TimeOut);
            return _Connection;
        }

        public void Delock(IDbConnection Connection)
        {
            if (Connection != null && Connection != _Connection) _Pool.Delock(Connection);
        }

        /// <summary>
        /// Vrai si une commande ou une lecture est en cours sur la connexion (celle du pilote sous une SQLDbConnection).
        /// </summary>
        public static bool Occupee(IDbConnection Connection)
        {
            IDbConnection Pilote = Connection is SQLDbConnection ? ((SQLDbConnection)Connection).Connection : Connection;
            return Pilote is Npgsql.NpgsqlConnection && (((Npgsql.NpgsqlConnection)Pilote).FullState & (ConnectionState.Executing | ConnectionState.Fetching)) != 0;
        }
    }
}
