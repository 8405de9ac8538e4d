/*
 * Repairs users, ownership and privileges in the configured PostgreSQL database. Run opens a SQL
 * connection, issues CREATE then ALTER for the read-write and read-only users, grants database
 * privileges and creates the database, all through executeSQL, which ignores errors so statements
 * on objects that already exist do not stop the run. It then reassigns ownership of public tables,
 * views, functions and aggregates to the configured user, and grants table rights to both users.
 * The per-object steps count and log failures instead of stopping, and the finally block closes
 * the connection even when a step throws.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Data;

using TemplateObjet;
using LoadResources;
using NetworkLayer.Utilitaires;
using RepCommon;
using RepGestionSQL;
using RepDaemon.Utilitaires;

namespace TechUtils.Utilitaires
{
    public class CheckBaseOwner : IUtilitaires
    {
        public override string ToString()
        {
            return "Réparation des permissions de la base";
        }
        /// <summary>
        /// Doubles single quotes so the value can sit inside a SQL string literal, for example ab'c
        /// becomes ab''c; null passes through as null.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// First pass reads every table and view of the public schema with its owner and lists
        /// those whose owner differs from SQLServerURL.User; second pass runs ALTER TABLE ... OWNER
        /// TO for each, counting successes and failures separately.
        /// </summary>
        private void DoCheckTableOwner()
        {
            CancelCheck();
            Log("Vérification du propriétaire des tables et des vues...", LogType.Step);
            int nbChecked = 0;
            int nbFixed = 0;
            int nbErrors = 0;
            // relkind 'r' selects ordinary tables and 'v' views; the current_database() test
            // compares against SQLServerURL.Path, so the query returns no rows when connected to a
            // different database.
            IDataReader infoQuery = CreateQuery(
                string.Format(
                    "SELECT c.relname::information_schema.sql_identifier AS table_name, pg_get_userbyid(c.relowner) AS owner " +
                    "FROM pg_namespace nc, pg_class c " +
                    "WHERE c.relnamespace = nc.oid " +
                    "AND (c.relkind = 'v'::\"char\" OR c.relkind = 'r'::\"char\") " +
                    "AND NOT pg_is_other_temp_schema(nc.oid) " +
                    "AND nc.nspname::information_schema.sql_identifier = 'public' " +
                    "AND current_database()::information_schema.sql_identifier = '{0}'"
                , EscapeLiteral(Configuration.SQLServerURL.Path))
            ).ExecuteReader();
            try
            {
                List<string> tableObjectsErroned = new List<string>();
                while (infoQuery.Read())
                {
                    CancelCheck();
                    nbChecked++;
                    string tableName = infoQuery.GetString(0);
                    string tableOwner = infoQuery.GetString(1);
                    // C# string != is an ordinal comparison, so an owner name that differs only by
                    // case counts as a mismatch.
                    if (tableOwner != Configuration.SQLServerURL.User)
                        tableObjectsErroned.Add(tableName);
                }
                foreach (string tableName in tableObjectsErroned)
                {
                    Log(string.Format(
                        "Correction du propriétaire de la table «{0}», vers {1} ..."
                        , tableName, Configuration.SQLServerURL.User),
                        LogType.Infos);
                    IDbCommand correction = CreateQuery(string.Format(
                        "ALTER TABLE {0} OWNER TO {1}"
                        , tableName, Configuration.SQLServerURL.User));
                    // Each correction has its own try, so one failure is logged and counted in
                    // nbErrors while the remaining corrections still run.
                    try
                    {
                        correction.ExecuteNonQuery();
                        nbFixed++;
                    }
                    catch (Exception exec)
                    {
                        nbErrors++;
                        Log(exec.Message, LogType.Infos);
                    }
                }
            }
            finally
            {
                infoQuery.Close();
            }
            Log(string.Format("{0} tables et vues contrôlées, {1} correction(s) effectuée(s), {2} erreur(s) de correction !", nbChecked, nbFixed, nbErrors), LogType.Infos);
        }
        /// <summary>
        /// Same two-pass shape for functions. f.oid::regprocedure::text yields the name with its
        /// argument types, such as f(integer, text), which ALTER needs to pick the right overload;
        /// prokind = 'a' marks aggregates, which need ALTER AGGREGATE rather than ALTER FUNCTION.
        /// </summary>
        private void DoCheckFunctionsOwner()
        {
            CancelCheck();
            Log("Vérification du propriétaire des fonctions...", LogType.Step);
            int nbChecked = 0;
            int nbFixed = 0;
            int nbErrors = 0;
            IDataReader infoQuery = CreateQuery(
                string.Format(
                    "SELECT f.oid::regprocedure::text, pg_get_userbyid(f.proowner) AS owner, f.prokind = 'a' AS aggregat " +
                    "FROM pg_proc AS f " +
                    "LEFT JOIN pg_namespace ncf ON (ncf.oid = f.pronamespace) " +
                    "WHERE ncf.nspname::information_schema.sql_identifier = 'public' " +
                    "AND current_database()::information_schema.sql_identifier = '{0}'"
                , EscapeLiteral(Configuration.SQLServerURL.Path))
            ).ExecuteReader();
            try
            {
                List<string> functionErroneds = new List<string>();
                while (infoQuery.Read())
                {
                    CancelCheck();
                    nbChecked++;
                    string functionPrototype = infoQuery.GetString(0);
                    string functionOwner = infoQuery.GetString(1);
                    bool aggregat = infoQuery.GetBoolean(2);
                    if (functionOwner != Configuration.SQLServerURL.User)
                    {
                        string objectTypeSql = "FUNCTION";
                        if (aggregat)
                            objectTypeSql = "AGGREGATE";
                        // Example: an aggregate listed as s(integer) is stored as "AGGREGATE
                        // s(integer)", which fills the {0} of "ALTER {0} OWNER TO {1}".
                        functionErroneds.Add(objectTypeSql + " " + functionPrototype);
                    }
                }
                foreach (string functionErroned in functionErroneds)
                {
                    Log(string.Format(
                        "Correction du propriétaire de «{0}», vers {1} ..."
                        , functionErroned, Configuration.SQLServerURL.User),
                        LogType.Infos);
                    IDbCommand correction = 
                        CreateQuery(string.Format(
                            "ALTER {0} OWNER TO {1}"
                            , functionErroned, Configuration.SQLServerURL.User));
                    try
                    {
                        correction.ExecuteNonQuery();
                        nbFixed++;
                    }
                    catch (Exception exec)
                    {
                        nbErrors++;
                        Log(exec.Message, LogType.Infos);
                    }
                }
            }
            finally
            {
                infoQuery.Close();
            }
            Log(string.Format("{0} fonctions contrôlées, {1} correction(s) effectuée(s), {2} erreur(s) de correction !", nbChecked, nbFixed, nbErrors), LogType.Infos);
        }

        /// <summary>
        /// Grants all privileges on each entry of Schema to the read-write user; a failed grant is
        /// logged with the table name and the loop continues.
        /// </summary>
        private void DoFixRights()
        {
            CancelCheck();
            Log("Attribution des droits d'écriture sur les tables...", LogType.Step);
            foreach (InfoTable table in Schema)
            {
                CancelCheck();
                IDbCommand cmd = CreateQuery(String.Format(
                    "GRANT ALL PRIVILEGES ON TABLE {0} TO {1}",
                    table.Table, Configuration.SQLServerURL.User));
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    Log(String.Format("Erreur lors de l'attribution sur {0} : ", table.Table) + e.Message, LogType.Infos);
                }
            }
        }
        /// <summary>
        /// Same loop for the read-only user taken from SQLServerROURL, granting SELECT only.
        /// </summary>
        private void DoFixReadOnlyRights()
        {
            CancelCheck();
            Log("Attribution des droits de lecture sur les tables...", LogType.Step);
            foreach (InfoTable table in Schema)
            {
                CancelCheck();
                IDbCommand cmd = CreateQuery(String.Format(
                    "GRANT SELECT ON TABLE {0} TO {1}",
                    table.Table, Configuration.SQLServerROURL.User));
                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    Log(String.Format("Erreur lors de l'attribution sur {0} : ", table.Table) + e.Message, LogType.Infos);
                }
            }
        }

        public override void Run(ProgressTraitment Traitment)
        {
            try
            {
                SqlConnexion(true);

                string createUser = 
                    String.Format("CREATE USER {0} WITH PASSWORD '{1}';", 
                            Configuration.SQLServerURL.User,
                            EscapeLiteral(Configuration.SQLServerURL.Password));
                string createROUser =
                    String.Format("CREATE USER {0} WITH PASSWORD '{1}';",
                            Configuration.SQLServerROURL.User,
                            EscapeLiteral(Configuration.SQLServerROURL.Password));
                string createDB =
                    String.Format("CREATE DATABASE {0} OWNER {1}",
                            Configuration.SQLServerURL.Path,
                            Configuration.SQLServerURL.User);
                string rights =
                    String.Format("GRANT ALL PRIVILEGES ON DATABASE \"{0}\" TO \"{1}\" WITH GRANT OPTION;",
                            Configuration.SQLServerURL.Path,
                            Configuration.SQLServerURL.User);
                executeSQL(createUser);
                // Replacing CREATE with ALTER turns the statement into ALTER USER ... WITH
                // PASSWORD, so a user that already existed (and made CREATE fail silently) still
                // gets the configured password.
                executeSQL(createUser.Replace("CREATE", "ALTER"));
                executeSQL(createROUser);
                executeSQL(createROUser.Replace("CREATE", "ALTER"));
                // The database grant runs before CREATE DATABASE; where the database does not
                // exist yet, the grant fails silently and the database is then created already
                // owned by this user.
                executeSQL(rights);
                executeSQL(createDB);
                // Ownership is fixed before the grants, and every step checks for cancellation
                // before it starts.
                DoCheckTableOwner();
                DoCheckFunctionsOwner();
                DoFixRights();
                DoFixReadOnlyRights();
            }
            finally
            {
                SqlDeconnexion();
            }
            Log("Contrôle terminé !", LogType.Titre);
        }
        /// <summary>
        /// Runs one statement and ignores any error it raises, which suits setup statements
        /// expected to fail when the object already exists.
        /// </summary>
        public void executeSQL(string Query)
        {
            // Masks the password before logging, including doubled quotes inside it: CREATE USER u
            // WITH PASSWORD 'a''b'; is logged as CREATE USER u WITH PASSWORD '****';.
            string loggedQuery = Query == null ? null : System.Text.RegularExpressions.Regex.Replace(Query, "PASSWORD '(?:[^']|'')*'", "PASSWORD '****'");
            Log(string.Format("Contrôle {0}", loggedQuery), LogType.Infos);
            IDbCommand cmd = CreateQuery(Query);
            try
            {
                cmd.ExecuteNonQuery();
            }
            catch
            {
                // Ne rien faire
            }
        }
    }
}
