/*
 * Wraps a driver command so that every reader it opens, through either ExecuteReader overload,
 * comes back as a SQLDataReader that converts column values. All other members pass straight to
 * the wrapped command, so text, timeout, connection, transaction and parameters are held by it
 * alone.
 */
using System.Data;

namespace RepGestionSQL
{
    /// <summary>
    /// Commande créée par SQLDirectReader.CreateCommand : ses lecteurs sont des SQLDataReader.
    /// </summary>
    public class SQLCommand : IDbCommand
    {
        /// <summary>
        /// The driver command that every member forwards to; disposing this wrapper disposes it.
        /// </summary>
        private readonly IDbCommand _Command;

        public SQLCommand(IDbCommand Command)
        {
            _Command = Command;
        }

        /// <summary>
        /// The parameterless overload goes through the virtual one, so a subclass overriding
        /// ExecuteReader(behavior) changes both.
        /// </summary>
        public IDataReader ExecuteReader() { return ExecuteReader(CommandBehavior.Default); }
        public virtual IDataReader ExecuteReader(CommandBehavior behavior) { return new SQLDataReader(_Command.ExecuteReader(behavior)); }
        public int ExecuteNonQuery() { return _Command.ExecuteNonQuery(); }
        public object ExecuteScalar() { return _Command.ExecuteScalar(); }
        public void Prepare() { _Command.Prepare(); }
        public void Cancel() { _Command.Cancel(); }
        public IDbDataParameter CreateParameter() { return _Command.CreateParameter(); }
        public string CommandText { get { return _Command.CommandText; } set { _Command.CommandText = value; } }
        public int CommandTimeout { get { return _Command.CommandTimeout; } set { _Command.CommandTimeout = value; } }
        public CommandType CommandType { get { return _Command.CommandType; } set { _Command.CommandType = value; } }
        public IDbConnection Connection { get { return _Command.Connection; } set { _Command.Connection = value; } }
        /// <summary>
        /// Parameters added through this collection go directly onto the wrapped command.
        /// </summary>
        public IDataParameterCollection Parameters { get { return _Command.Parameters; } }
        public IDbTransaction Transaction { get { return _Command.Transaction; } set { _Command.Transaction = value; } }
        public UpdateRowSource UpdatedRowSource { get { return _Command.UpdatedRowSource; } set { _Command.UpdatedRowSource = value; } }
        public void Dispose() { _Command.Dispose(); }
    }
}
