using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using RepCommon;
using TemplateObjet;

namespace RepGestionBase.Replication
{
    /// <summary>
    /// Critère de mise en quarantaine d'une table : une condition SQL, ou une colonne prise dans une liste de
    /// valeurs, ou une colonne de date antérieure à une date (avec une condition de plus si donnée).
    /// InstructionsWrite relit les clés visées et rend l'instruction qui les met en quarantaine.
    /// </summary>
    public class InstructionsTable
    {
        public readonly string Table;
        public readonly string Where;

        public InstructionsTable(string Table, string Where)
        {
            this.Table = Table.Trim();
            this.Where = Where;
        }

        public InstructionsTable(string Table, string Colonne, IEnumerable Valeurs, string Condition = null)
            : this(Table, _Et(string.Format("{0}.{1} IN({2})", Table, Colonne, StringSQL.GenerationIN(Valeurs)), Condition))
        {
        }

        public InstructionsTable(string Table, string Colonne, DateTime Avant, string Condition = null)
            : this(Table, _Et(string.Format("{0}.{1} < '{2}'", Table, Colonne, StringSQL.FormatSQLDate(Avant)), Condition))
        {
        }

        private static string _Et(string Critere, string Condition)
        {
            return string.IsNullOrEmpty(Condition) ? Critere : Critere + " AND (" + Condition + ")";
        }

        public InstQuarantaineMasse InstructionsWrite(ProgressTraitment Traitment, IDbConnection SqlConnection)
        {
            List<string> Nos = new List<string>();
            using (IDbCommand Command = SqlConnection.CreateCommand())
            {
                Command.CommandTimeout = 0;
                // Un ORDER BY final de la condition (« date < '…' ORDER BY no_bon ») se place après elle.
                int Ordre = Where.LastIndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase);
                if (Ordre < 0)
                    Command.CommandText = string.Format("SELECT no_{0} FROM {0} WHERE quarantaine = 0 AND ({1})", Table, Where);
                else
                    Command.CommandText = string.Format("SELECT no_{0} FROM {0} WHERE quarantaine = 0 AND ({1}) {2}", Table, Where.Substring(0, Ordre), Where.Substring(Ordre));
                using (IDataReader Reader = Command.ExecuteReader())
                    while (Reader.Read())
                    {
                        if (Traitment != null) Traitment.CancelCheck();
                        Nos.Add(Convert.ToString(Reader.GetValue(0)));
                    }
            }
            return new InstQuarantaineMasse(Table, Nos);
        }
    }
}
