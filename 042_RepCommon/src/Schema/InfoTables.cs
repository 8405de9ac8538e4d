/*
 * Builds the current PostgreSQL schema in memory with three queries on one command: tables and
 * views, then their columns in ordinal order, then foreign keys recorded on both tables. A name
 * dictionary ties the later rows to tables from the first query, and rows for unknown tables are
 * skipped. Lookups by name ignore case.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace RepCommon
{
    /// <summary>
    /// Schéma de la base : les tables et vues du schéma courant avec leurs champs, lus dans information_schema.
    /// </summary>
    public class InfoTables : List<InfoTable>
    {
        /// <summary>
        /// La table nommée (sans tenir compte de la casse), ou null.
        /// </summary>
        public InfoTable ReturnObject(string Table)
        {
            return Find(t => string.Equals(t.Table, Table, StringComparison.OrdinalIgnoreCase));
        }

        public InfoTable this[string Table]
        {
            get { return ReturnObject(Table); }
        }

        /// <summary>
        /// Builds a subquery that turns a constraint's column-number array (conkey or confkey) into
        /// column names. WITH ORDINALITY keeps the array order, so entry k of the child list pairs
        /// with entry k of the parent list.
        /// </summary>
        private static string Noms(string Table, string Colonnes)
        {
            return string.Format("ARRAY(SELECT a.attname::text FROM unnest(c.{1}) WITH ORDINALITY AS k(n, o) JOIN pg_attribute AS a ON(a.attrelid = c.{0} AND a.attnum = k.n) ORDER BY k.o)", Table, Colonnes);
        }

        /// <summary>
        /// Maps each column name to its index in the table's Champs; a name not found gives -1. The
        /// cast throws if the provider does not return the array as string[].
        /// </summary>
        private static int[] Positions(InfoTable Table, object Colonnes)
        {
            return Array.ConvertAll((string[])Colonnes, Table.Champs.ReturnPos);
        }

        public static InfoTables GetShema(IDbConnection SqlConnection)
        {
            InfoTables Schema = new InfoTables();
            Dictionary<string, InfoTable> ParNom = new Dictionary<string, InfoTable>(StringComparer.OrdinalIgnoreCase);
            using (IDbCommand Command = SqlConnection.CreateCommand())
            {
                Command.CommandText = "SELECT table_name, table_type FROM information_schema.tables WHERE table_schema = current_schema() ORDER BY table_name";
                using (IDataReader Reader = Command.ExecuteReader())
                {
                    while (Reader.Read())
                    {
                        InfoTable Table = new InfoTable(Reader.GetString(0), Reader.GetString(1) == "VIEW" ? TypeTable.Vue : TypeTable.Table);
                        Schema.Add(Table);
                        ParNom[Table.Table] = Table;
                    }
                }
                Command.CommandText = "SELECT table_name, column_name, data_type, COALESCE(character_maximum_length, 0), is_nullable = 'YES' FROM information_schema.columns WHERE table_schema = current_schema() ORDER BY table_name, ordinal_position";
                using (IDataReader Reader = Command.ExecuteReader())
                {
                    while (Reader.Read())
                    {
                        InfoTable Table;
                        // Columns of tables missing from the first query are dropped. Ordering by
                        // ordinal_position keeps Champs in column order, which the key positions
                        // rely on.
                        if (ParNom.TryGetValue(Reader.GetString(0), out Table))
                            Table.Champs.Add(new DescriptionChamp(Reader.GetString(1), Reader.GetString(2), Convert.ToInt32(Reader.GetValue(3)), Reader.GetBoolean(4)));
                    }
                }
                // Clés étrangères : table fille, ses colonnes, table mère, ses colonnes, action à la suppression.
                Command.CommandText = "SELECT f.relname, " + Noms("conrelid", "conkey") + ", m.relname, " + Noms("confrelid", "confkey") + ", c.confdeltype::text FROM pg_constraint AS c JOIN pg_class AS f ON(f.oid = c.conrelid) JOIN pg_class AS m ON(m.oid = c.confrelid) WHERE c.contype = 'f' AND f.relnamespace = current_schema()::regnamespace ORDER BY f.relname, c.conname";
                using (IDataReader Reader = Command.ExecuteReader())
                {
                    while (Reader.Read())
                    {
                        InfoTable Fille, Mere;
                        if (!ParNom.TryGetValue(Reader.GetString(0), out Fille) || !ParNom.TryGetValue(Reader.GetString(2), out Mere)) continue;
                        // A confdeltype letter maps through its position in "arcnd": 'c' is index
                        // 2, Cascade. A letter not in the string gives -1, which matches no
                        // member.
                        ActionRule Action = (ActionRule)"arcnd".IndexOf(Reader.GetString(4));
                        // Each key is stored twice. The parent gets it as descending, with the
                        // child's column positions, and the child gets it as ascending, with the
                        // parent's.
                        Mere.RelationDescendante.Add(new DescriptionRelation(Fille.Table, Positions(Fille, Reader.GetValue(1)), Action));
                        Fille.RelationMontante.Add(new DescriptionRelation(Mere.Table, Positions(Mere, Reader.GetValue(3)), Action));
                    }
                }
            }
            return Schema;
        }
    }
}
