using System.Collections.Generic;
using System.Xml.Serialization;
using VReport.Constantes;

namespace ManagedReports.Elements
{
    /// <summary>
    /// Élément d'analyse du catalogue : un UID, un titre, un type (mise en forme), ses expressions
    /// SQL. LibRequest (SELECT clé, code, libellé) donne le libellé des valeurs ; un élément agrégé
    /// (SUM, COUNT...) se calcule sur la fenêtre de ses regroupements ; NeededRight nomme le droit
    /// sans lequel ses valeurs restent vides.
    /// </summary>
    public class EMElement
    {
        [XmlAttribute("uid")]
        public string UID = "";
        /// <summary>Titre par langue (le titre du catalogue vaut pour toutes).</summary>
        [XmlIgnore]
        public VReport.Configuration.MultiLangString Title = "";
        [XmlAttribute("titre")]
        public string TitreXml { get { return Title; } set { Title = value; } }
        /// <summary>Requête de la quarantaine propre à l'élément ("(none)" : aucune).</summary>
        [XmlAttribute("quarantaine")]
        public string QuaRequest;
        /// <summary>Requêtes des libellés des lignes (SELECT clé, code, libellé).</summary>
        [XmlElement("libs")]
        public EMSQLQuery[] SQLGetRowLibs;
        [XmlAttribute("type")]
        public ElementFieldType Type = ElementFieldType.ftDef;
        [XmlAttribute("agregat")]
        public VReportAgregatMode Agregate = VReportAgregatMode.None;
        [XmlAttribute("droit")]
        public string NeededRight;
        [XmlElement("lib")]
        public string LibRequest;
        [XmlElement("sql")]
        public List<EMSQLField> SqlFields = new List<EMSQLField>();
    }
}
