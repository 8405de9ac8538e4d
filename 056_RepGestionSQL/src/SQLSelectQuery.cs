/*
 * Builds the SELECT text anew on each read of Query from the field lists and clause strings, so
 * later edits show up in the next read. The base text stays null and is not read by this getter.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace RepGestionSQL
{
    /// <summary>
    /// Requête SELECT construite par morceaux : champs, FROM, WHERE (WhereClause, SecondWhereClause et
    /// FiltersClause joints par AND), ORDER BY. Quand un champ est un agrégat, les autres champs forment le GROUP BY.
    /// </summary>
    public class SQLSelectQuery : SQLQuery
    {
        /// <summary>
        /// A field counts as an aggregate when one of these names is followed by an opening
        /// parenthesis anywhere in it: "COALESCE(SUM(x), 0)" matches, but "count_total" does not.
        /// </summary>
        private static readonly Regex _Agregat = new Regex(@"\b(COUNT|SUM|MIN|MAX|AVG|BOOL_OR|BOOL_AND|ARRAY_ACCUM|ARRAY_AGG|STRING_AGG|SDIV)\s*\(", RegexOptions.IgnoreCase);

        private readonly List<string> _SelectFields = new List<string>();
        private readonly List<string> _OrderByFields = new List<string>();
        public string FromClause = "";
        public string WhereClause = "";
        public string SecondWhereClause = "";
        public string FiltersClause = "";

        public SQLSelectQuery(int UID)
            : base(UID, null)
        {
        }

        public void AddSelectField(params string[] Fields)
        {
            _SelectFields.AddRange(Fields);
        }

        public void AddOrderByField(params string[] Fields)
        {
            _OrderByFields.AddRange(Fields);
        }

        public override string Query
        {
            get
            {
                StringBuilder Sql = new StringBuilder("SELECT ");
                Sql.Append(string.Join(", ", _SelectFields));
                if (!string.IsNullOrEmpty(FromClause)) Sql.Append(" FROM ").Append(FromClause);
                List<string> Where = new List<string>();
                // Each non-blank clause is wrapped in parentheses so that an OR inside keeps its
                // scope: "a=1 OR b=2" with filter "c=3" gives WHERE (a=1 OR b=2) AND (c=3).
                foreach (string Clause in new string[] { WhereClause, SecondWhereClause, FiltersClause })
                    if (!string.IsNullOrEmpty(Clause) && Clause.Trim() != "") Where.Add("(" + Clause + ")");
                if (Where.Count > 0) Sql.Append(" WHERE ").Append(string.Join(" AND ", Where));
                List<string> GroupBy = new List<string>();
                foreach (string Field in _SelectFields)
                    if (!_Agregat.IsMatch(Field)) GroupBy.Add(Field);
                // GROUP BY is added only when the fields mix aggregates and plain columns:
                // "client" with "SUM(montant)" gives GROUP BY client, while all-aggregate or
                // aggregate-free lists add none.
                if (GroupBy.Count > 0 && GroupBy.Count < _SelectFields.Count) Sql.Append(" GROUP BY ").Append(string.Join(", ", GroupBy));
                if (_OrderByFields.Count > 0) Sql.Append(" ORDER BY ").Append(string.Join(", ", _OrderByFields));
                return Sql.ToString();
            }
        }
    }
}
