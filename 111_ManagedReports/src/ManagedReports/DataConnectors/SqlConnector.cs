/*
 * Builds and runs one SQL SELECT per query of the description and merges the results into rows
 * keyed by each query's key expression. BuildQuery selects the fields that belong to a query and
 * turns each element into its first SQL expression, or NULL when the element has no expression or
 * the user lacks its right. If any field of the query is windowed, aggregates are wrapped in an
 * OVER clause; otherwise a GROUP BY covers the positions of the non-aggregated columns. Sorting is
 * added, then placeholder and text replacements are applied. FetchDatas runs primary queries first
 * to create rows and lets the other queries fill in only the values still missing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using IOLicence;
using ManagedReports.Elements;
using RepGestionBase;
using RepGestionSQL;
using RepMetier;
using VReport.Constantes;

namespace ManagedReports.DataConnectors
{
    /// <summary>
    /// Connecteur SQL : une requête par From,
    /// SELECT clé, champs FROM Join WHERE Where ORDER BY tri. Un élément agrégé se calcule sur la
    /// fenêtre de ses regroupements (OVER (PARTITION BY ...)) ; sans fenêtre, la requête est
    /// regroupée par la clé et les champs non agrégés. Les champs d'un élément dont le droit manque
    /// à Rights valent NULL.
    /// </summary>
    public class SqlConnector : GenericConnector
    {
        /// <summary>
        /// A null value allows every element (see Autorise).
        /// </summary>
        private readonly Rights _Rights;
        /// <summary>
        /// Never null after the constructor.
        /// </summary>
        private readonly List<ChampsRemplacement> _Remplacements;

        /// <summary>Remplacement d'un texte des requêtes (ex. une vue par sa table temporaire).</summary>
        public class ChampsRemplacement
        {
            public readonly string Champ;
            public readonly string Remplacement;

            public ChampsRemplacement(string Champ, string Remplacement)
            {
                this.Champ = Champ;
                this.Remplacement = Remplacement;
            }

            /// <summary>
            /// Replacements apply in list order, each on the result of the previous one, with
            /// case-sensitive matching.
            /// </summary>
            public static string Appliquer(IEnumerable<ChampsRemplacement> Remplacements, string Sql)
            {
                if (Remplacements != null && Sql != null)
                    foreach (ChampsRemplacement r in Remplacements) Sql = Sql.Replace(r.Champ, r.Remplacement);
                return Sql;
            }
        }

        public SqlConnector(EMElementLibrary Library, Rights Rights, List<ChampsRemplacement> Remplacement)
            : base(Library)
        {
            _Rights = Rights;
            _Remplacements = Remplacement ?? new List<ChampsRemplacement>();
        }

        private bool Autorise(EMElement e)
        {
            // An element is allowed when there is none, when it needs no right, when no rights
            // object was given, or when all rights are held.
            return e == null || string.IsNullOrEmpty(e.NeededRight) || _Rights == null || _Rights.IsAll || _Rights[CSTRights.FromName(e.NeededRight)];
        }

        private string Expression(EMElement e)
        {
            // Writing NULL keeps the field's column, so column positions stay the same and the
            // field reads as null.
            if (e == null || e.SqlFields.Count == 0 || !Autorise(e)) return "NULL";
            return e.SqlFields[0].Expression;
        }

        private string Filtrer(string Sql)
        {
            if (string.IsNullOrEmpty(Sql)) return Sql;
            // Placeholders are filled before the text replacements, so those replacements also
            // apply to inserted values. A placeholder without a value stays in the text.
            foreach (var f in AutoFilters) Sql = Sql.Replace("{{" + f.Key + "}}", f.Value);
            return ChampsRemplacement.Appliquer(_Remplacements, Sql);
        }

        /// <summary>Texte SQL de la requête From et la liste des champs qu'elle lit.</summary>
        public string BuildQuery(ConnectorDesc.From From, out List<ConnectorDesc.Field> Champs)
        {
            // The first query, or any query when there are none, also takes fields with an empty
            // RequestId. The test compares references.
            bool premiere = Desc.FromQueries.Length == 0 || Desc.FromQueries[0] == From;
            Champs = Desc.Fields.Where(f => f != null && (f.RequestId == "*" || f.RequestId == From.Id || (string.IsNullOrEmpty(f.RequestId) && premiere))).ToList();
            // One windowed field makes every aggregate of this query windowed. An aggregate
            // without WindowedBy then gets OVER () over all rows.
            bool fenetres = Champs.Any(f => f.WindowedBy != null && f.WindowedBy.Length > 0);
            // The key is always column c0.
            List<string> select = new List<string> { From.EntityField };
            // Regroupement par position des colonnes non agrégées (une constante y est admise).
            List<string> groupe = new List<string> { "1" };
            bool agrege = false;
            foreach (ConnectorDesc.Field f in Champs)
            {
                string expr = Expression(f.Element);
                // An aggregate whose expression became NULL, for lack of a right, is handled as a
                // plain grouped column.
                if (f.Element != null && f.Element.Agregate != VReportAgregatMode.None && expr != "NULL")
                {
                    if (fenetres)
                    {
                        // Groupings that resolve to NULL are dropped, and if none remain the
                        // window covers the whole result.
                        IEnumerable<string> part = (f.WindowedBy ?? new ConnectorDesc.WindowField[0]).Select(w => Expression(w.Element ?? Library[w.UID])).Where(p => p != "NULL");
                        expr += " OVER (" + (part.Any() ? "PARTITION BY " + string.Join(", ", part) : "") + ")";
                    }
                    else agrege = true;
                }
                else groupe.Add((select.Count + 1).ToString(CultureInfo.InvariantCulture));
                select.Add(expr);
            }
            StringBuilder sql = new StringBuilder("SELECT ");
            // Window aggregates repeat their value on every detail row, and DISTINCT collapses the
            // identical rows.
            if (fenetres) sql.Append("DISTINCT ");
            // Each alias cN matches the expression's index in select, which the sort below relies
            // on.
            sql.Append(string.Join(", ", select.Select((s, i) => s + " AS c" + i)));
            sql.Append(" FROM ").Append(From.Join);
            if (!string.IsNullOrEmpty(From.Where)) sql.Append(" WHERE ").Append(From.Where);
            // GROUP BY is added only when at least one aggregate has no window.
            if (agrege) sql.Append(" GROUP BY ").Append(string.Join(", ", groupe));
            List<string> tri = new List<string>();
            if (Desc.SortBy != null)
                foreach (ConnectorDesc.SortingField s in Desc.SortBy)
                {
                    string e = Expression(s.Element);
                    // The match is on the exact expression text.
                    int i = select.IndexOf(e);
                    // Trié sur une colonne lue (obligatoire avec DISTINCT), sinon sur l'expression.
                    if (i >= 0) tri.Add("c" + i + (s.Ascending ? "" : " DESC"));
                    else if (e != "NULL" && !fenetres && !agrege) tri.Add(e + (s.Ascending ? "" : " DESC"));
                }
            // The key always sorts after the sort fields, and alone when there are none.
            tri.Add("c0");
            sql.Append(" ORDER BY ").Append(string.Join(", ", tri));
            // Replacements run over the whole text, so placeholders in Join, Where and field
            // expressions are all filled.
            return Filtrer(sql.ToString());
        }

        public override IEnumerable<MetierData> FetchDatas(ContexteMetier Ctx)
        {
            List<ConnectorData> lignes = new List<ConnectorData>();
            Dictionary<string, List<ConnectorData>> parCle = new Dictionary<string, List<ConnectorData>>();
            // When no query is marked primary, the first query creates the rows and later queries
            // complete them.
            bool principales = Desc.FromQueries.Any(q => q.Primary);
            // Les requêtes principales d'abord : elles font les lignes ; les autres les complètent.
            foreach (ConnectorDesc.From q in Desc.FromQueries.OrderBy(q => principales && !q.Primary))
            {
                List<ConnectorDesc.Field> champs;
                string sql = BuildQuery(q, out champs);
                // Without primaries, a later query creates rows if the queries before it returned
                // none, because the count is taken before the query runs.
                bool complete = principales ? !q.Primary : lignes.Count > 0 && q != Desc.FromQueries[0];
                Ctx.SQLReader(sql, delegate(SQLReaderResult r)
                {
                    object id = r.DataReader.GetValue(0);
                    // The key is compared as invariant text, and a DBNull key gives "", so all
                    // null keys share one entry.
                    string cle = Convert.ToString(id, CultureInfo.InvariantCulture);
                    List<ConnectorData> cibles;
                    // Each result row creates its own row, even when its key repeats. The key's
                    // list gathers all such rows, but the values of this result row go only to the
                    // new row.
                    if (!complete)
                    {
                        ConnectorData d = new ConnectorData(id is DBNull ? null : id);
                        lignes.Add(d);
                        if (!parCle.TryGetValue(cle, out cibles)) parCle[cle] = cibles = new List<ConnectorData>();
                        cibles.Add(d);
                        cibles = new List<ConnectorData> { d };
                    }
                    else if (!parCle.TryGetValue(cle, out cibles))
                    {
                        // With primaries, completing rows whose key no primary query returned are
                        // dropped. Without primaries, they become new rows.
                        if (principales) return;
                        ConnectorData d = new ConnectorData(id is DBNull ? null : id);
                        lignes.Add(d);
                        parCle[cle] = cibles = new List<ConnectorData> { d };
                    }
                    // A value is written only when it is absent or null, so the first non-null
                    // value for a field wins. Column i+1 is used because column 0 holds the key
                    // and the fields follow in select order.
                    for (int i = 0; i < champs.Count; i++)
                        foreach (ConnectorData d in cibles)
                            if (!d.Values.ContainsKey(champs[i].UID) || d.Values[champs[i].UID] == null)
                                d.Values[champs[i].UID] = r.DataReader.IsDBNull(i + 1) ? null : r.DataReader.GetValue(i + 1);
                });
            }
            // Returns a finished list, so the queries run only once, inside this call.
            return lignes.Cast<MetierData>().ToList();
        }
    }
}
