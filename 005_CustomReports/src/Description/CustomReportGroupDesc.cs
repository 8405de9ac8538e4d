using System.Collections.Generic;
using System.Xml.Serialization;
using ManagedReports.DataConnectors;
using ManagedReports.Elements;

namespace CustomReports.Description
{
    /// <summary>
    /// Groupe d'un format d'édition : ses requêtes, ses vues préparées et ses champs. L'en-tête
    /// général s'écrit « titre : valeur » ; un autre groupe, en tableau d'une ligne par ligne lue.
    /// _If (balise {{...}}) retire le groupe quand elle vaut "", "0" ou "false".
    /// </summary>
    public class CustomReportGroupDesc
    {
        [XmlAttribute("id")]
        public string Id = "";
        [XmlAttribute("si")]
        public string _If;
        [XmlElement("titre")]
        public MultiLangText _Title = new MultiLangText();
        [XmlElement("requete")]
        public CustomReportQueryDesc[] _Queries;
        [XmlElement("vue")]
        public CustomReportViewPreparation[] _ViewPreparations;
        [XmlElement("champ")]
        public List<ConnectorDesc.Field> _Fields = new List<ConnectorDesc.Field>();

        /// <summary>
        /// Champ technique d'une clé : l'élément du catalogue quand Entity est un UID ("{...}"),
        /// sinon un élément fait de ce SQL ; null quand Entity est vide.
        /// </summary>
        public static ConnectorDesc.Field CreateEntityField(string Entity, string UID, string RequestId = null)
        {
            if (string.IsNullOrEmpty(Entity)) return null;
            if (Entity.StartsWith("{")) return new ConnectorDesc.Field { UID = Entity, RequestId = RequestId };
            return new ConnectorDesc.Field
            {
                UID = UID,
                RequestId = RequestId,
                CustomElement = new EMSQLElement { UID = UID, Type = VReport.Constantes.ElementFieldType.System, SQLField = new EMSQLField(Entity) }
            };
        }

        /// <summary>Champs du groupe ; avec WithLevels, aussi ceux de ses niveaux et de ses conditions.</summary>
        public virtual IEnumerable<ConnectorDesc.Field> CollectFields(bool WithLevels)
        {
            return _Fields;
        }
    }
}
