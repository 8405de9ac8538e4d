using System.Data;

namespace RepGestionSQL
{
    /// <summary>
    /// Connexion remise par le pool (SqlConnectionsPool.GetConnection) : ses commandes sont des SQLCommand, dont les
    /// lecteurs sont des SQLDataReader (texte d'un entier, valeur par défaut d'un NULL). Connection : la connexion du pilote.
    /// </summary>
    public class SQLDbConnection : IDbConnection
    {
        private readonly IDbConnection _Connection;

        public SQLDbConnection(IDbConnection Connection)
        {
            _Connection = Connection;
        }

        public IDbConnection Connection { get { return _Connection; } }

        public IDbCommand CreateCommand() { return new SQLCommand(_Connection.CreateCommand()); }
        public IDbTransaction BeginTransaction() { return _Connection.BeginTransaction(); }
        public IDbTransaction BeginTransaction(IsolationLevel il) { return _Connection.BeginTransaction(il); }
        public void ChangeDatabase(string databaseName) { _Connection.ChangeDatabase(databaseName); }
        public void Open() { _Connection.Open(); }
        public void Close() { _Connection.Close(); }
        public string ConnectionString { get { return _Connection.ConnectionString; } set { _Connection.ConnectionString = value; } }
        public int ConnectionTimeout { get { return _Connection.ConnectionTimeout; } }
        public string Database { get { return _Connection.Database; } }
        public ConnectionState State { get { return _Connection.State; } }
        public void Dispose() { _Connection.Dispose(); }
    }
}
