using System.Linq;
using System.Xml.Serialization;
using CustomReports.Description;
using ManagedReports.DataConnectors;
using TemplateObjet;
using VReport.Constantes;

namespace CustomReports.Charts
{
    /// <summary>Lissage des dates d'une série : par jour, semaine, mois ou année.</summary>
    public enum CCDateSmoothing
    {
        None,
        Daily,
        Weekly,
        Monthly,
        Yearly
    }

    /// <summary>Au-delà de _MaxData points : garder les plus hauts, les plus bas, ou moitié-moitié.</summary>
    public enum CCOtherDataSelections
    {
        Max,
        Min,
        HalfMinHalfMax
    }

    /// <summary>Série d'un graphique : son champ (valeurs), son titre et son lissage des dates.</summary>
    public class CustomChartSerieDesc
    {
        [XmlElement("titre")]
        public MultiLangText _Title = new MultiLangText();
        [XmlElement("champ")]
        public ConnectorDesc.Field _Field;
        [XmlAttribute("lissage")]
        public CCDateSmoothing _DateSmoothing = CCDateSmoothing.None;
    }

    /// <summary>
    /// Graphique personnalisé : les requêtes, le champ des abscisses (_Field, sinon la clé des
    /// lignes), les séries, le tri et le nombre de points gardés.
    /// </summary>
    [XmlRoot("graphique")]
    public class CustomChartDesc : SerializableXml<CustomChartDesc>, ICustomDescriptable
    {
        [XmlElement("titre")]
        public MultiLangText _Title = new MultiLangText();
        [XmlElement("requete")]
        public CustomReportQueryDesc[] _Queries;
        [XmlElement("abscisse")]
        public ConnectorDesc.Field _Field;
        [XmlAttribute("type-entite")]
        public ElementFieldType _EntityType = ElementFieldType.ftDef;
        [XmlElement("serie")]
        public CustomChartSerieDesc[] _Series;
        [XmlElement("tri")]
        public ConnectorDesc.SortingField[] _SortFields;
        [XmlAttribute("max")]
        public int _MaxData = 50;
        [XmlAttribute("selection")]
        public CCOtherDataSelections _MaxDataMethod = CCOtherDataSelections.Max;

        [XmlIgnore]
        public MultiLangText Title { get { return _Title; } }

        /// <summary>Retire les séries sans champ et les requêtes sans clause FROM.</summary>
        public void Clean()
        {
            if (_Series != null) _Series = _Series.Where(s => s != null && s._Field != null).ToArray();
            if (_Queries != null) _Queries = _Queries.Where(q => q != null && !string.IsNullOrEmpty(q._Join)).ToArray();
        }
    }
}
