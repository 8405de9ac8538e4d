/*
 * Creates a uniquely named schema in the MAGASIN_DB database and runs the setup SQL inside it. It
 * then exposes a connection string whose search path is that schema, and Dispose drops the schema
 * with everything in it. Executer connects with the base string, so the setup SQL is prefixed with
 * its own SET search_path.
 */
using System;
using Npgsql;

namespace Magasin.Tests.RepGestionSQL
{
    /// <summary>
    /// Un schéma jetable dans la base de MAGASIN_DB, et la chaîne de connexion qui le prend pour chemin.
    /// </summary>
    public sealed class BaseDeTest : IDisposable
    {
        public readonly string ConnectionString;
        private readonly string _Base = Environment.GetEnvironmentVariable("MAGASIN_DB");
        /// <summary>
        /// "t_" plus the 32 hex digits of a new GUID gives each instance its own schema name, so
        /// tests can share one database.
        /// </summary>
        private readonly string _Schema = "t_" + Guid.NewGuid().ToString("N");

        public BaseDeTest(string Sql)
        {
            // Fails at construction if the environment variable is missing, instead of at the
            // first connection.
            if (string.IsNullOrEmpty(_Base)) throw new InvalidOperationException("MAGASIN_DB n'est pas posée");
            Executer("CREATE SCHEMA " + _Schema);
            // Pooling is off, so each Scalaire call opens a new physical connection that uses this
            // search path.
            ConnectionString = new NpgsqlConnectionStringBuilder(_Base) { SearchPath = _Schema, Pooling = false }.ToString();
            // The base connection has no search path for this schema, so it is set in the same
            // command before the caller's SQL runs.
            Executer("SET search_path TO " + _Schema + ";" + Sql);
        }

        public object Scalaire(string Sql)
        {
            using (var c = new NpgsqlConnection(ConnectionString))
            {
                c.Open();
                // Returns the first column of the first row, or null when the query returns no
                // rows.
                using (var cmd = new NpgsqlCommand(Sql, c)) return cmd.ExecuteScalar();
            }
        }

        private void Executer(string Sql)
        {
            using (var c = new NpgsqlConnection(_Base))
            {
                c.Open();
                using (var cmd = new NpgsqlCommand(Sql, c)) cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            Executer("DROP SCHEMA " + _Schema + " CASCADE");
        }
    }
}
