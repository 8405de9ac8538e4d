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
        [XmlAttribute("titre")]
        public string Title = "";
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
