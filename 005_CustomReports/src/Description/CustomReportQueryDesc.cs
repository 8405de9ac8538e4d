using System.Xml.Serialization;

namespace CustomReports.Description
{
    /// <summary>
    /// Requête d'un groupe : sa clause FROM (_Join), sa condition (_Where, où ##FILTRE0## ou
    /// {{selector}} reçoit les identifiants demandés) et l'expression de la clé de ses lignes.
    /// </summary>
    public class CustomReportQueryDesc
    {
        [XmlAttribute("id")]
        public string _Id = "";
        [XmlAttribute("principale")]
        public bool _Primary;
        [XmlElement("entite")]
        public string _EntityField = "";
        [XmlElement("from")]
        public string _Join = "";
        [XmlElement("where")]
        public string _Where = "";
    }

    /// <summary>Vue préparée avant les requêtes : _ViewName est remplacée par une table temporaire faite de _ViewQuery.</summary>
    public class CustomReportViewPreparation
    {
        [XmlAttribute("nom")]
        public string _ViewName = "";
        [XmlText]
        public string _ViewQuery = "";
    }
}
