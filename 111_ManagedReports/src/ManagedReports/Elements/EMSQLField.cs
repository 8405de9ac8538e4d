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

        /// <summary>Expression à placer dans la requête.</summary>
        public string Expression
        {
            get { return string.IsNullOrEmpty(SQLSubSelect) ? SQLField : "(" + SQLSubSelect + ")"; }
        }
    }
}
