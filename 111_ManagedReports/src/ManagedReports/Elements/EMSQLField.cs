using System.Xml.Serialization;

namespace ManagedReports.Elements
{
    /// <summary>
    /// Expression SQL d'un élément d'analyse : SQLField, ou la sous-requête SQLSubSelect quand elle
    /// est donnée. SQLForceTable nomme la table que l'expression exige dans la requête.
    /// </summary>
    public class EMSQLField
    {
        [XmlAttribute("sql")]
        public string SQLField = "";
        [XmlAttribute("table")]
        public string SQLForceTable;
        [XmlAttribute("subselect")]
        public string SQLSubSelect;

        public EMSQLField()
        {
        }

        public EMSQLField(string SQLField)
        {
            this.SQLField = SQLField;
        }

        private static readonly System.Text.RegularExpressions.Regex _Tables = new System.Text.RegularExpressions.Regex(@"\b([A-Za-z_]\w*)\.[A-Za-z_]");

        /// <summary>
        /// Tables que l'expression nomme (table.colonne ; avec une sous-requête, SQLForceTable seule), et SQLForceTable.
        /// </summary>
        [XmlIgnore]
        public string[] NeededTables
        {
            get
            {
                System.Collections.Generic.List<string> t = new System.Collections.Generic.List<string>();
                if (!string.IsNullOrEmpty(SQLForceTable)) t.Add(SQLForceTable.ToLowerInvariant());
                if (string.IsNullOrEmpty(SQLSubSelect))
                    foreach (System.Text.RegularExpressions.Match m in _Tables.Matches(SQLField ?? ""))
                        if (!t.Contains(m.Groups[1].Value.ToLowerInvariant())) t.Add(m.Groups[1].Value.ToLowerInvariant());
                return t.ToArray();
            }
        }

        /// <summary>Expression à placer dans la requête.</summary>
        public string Expression
        {
            get { return string.IsNullOrEmpty(SQLSubSelect) ? SQLField : "(" + SQLSubSelect + ")"; }
        }
    }
}
