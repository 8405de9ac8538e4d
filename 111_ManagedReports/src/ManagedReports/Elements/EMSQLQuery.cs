using System.Xml.Serialization;

namespace ManagedReports.Elements
{
    /// <summary>Requête nommée d'un élément (UID, texte SQL).</summary>
    public class EMSQLQuery
    {
        [XmlAttribute("uid")]
        public string UID = "";
        [XmlText]
        public string SQLQuery = "";
    }
}
