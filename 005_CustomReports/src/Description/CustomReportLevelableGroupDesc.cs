using System.Collections.Generic;
using System.Xml.Serialization;
using ManagedReports.DataConnectors;
using VReport.Constantes;

namespace CustomReports.Description
{
    /// <summary>
    /// Groupe à niveaux : les lignes lues sont triées par les clés des niveaux ; une ligne de niveau
    /// s'écrit chaque fois que sa clé change. Les conditions cachent les lignes d'un niveau.
    /// </summary>
    public class CustomReportLevelableGroupDesc : CustomReportGroupDesc
    {
        [XmlElement("niveau")]
        public CustomReportLevelDesc[] _Levels = new CustomReportLevelDesc[0];
        [XmlElement("condition")]
        public CustomReportConditionDesc[] _Conditions;

        public override IEnumerable<ConnectorDesc.Field> CollectFields(bool WithLevels)
        {
            List<ConnectorDesc.Field> champs = new List<ConnectorDesc.Field>(_Fields);
            if (!WithLevels) return champs;
            for (int i = 0; i < _Levels.Length; i++)
            {
                _Levels[i].CollectFields(champs);
                if (_Conditions != null)
                    foreach (CustomReportConditionDesc c in _Conditions)
                    {
                        if (c._Field1 != null && c._Level1 == i) champs.Add(c._Field1);
                        if (c._Field2 != null && c._Level2 == i) champs.Add(c._Field2);
                    }
            }
            return champs;
        }
    }

    /// <summary>Niveau d'un groupe : sa clé (_Entity : UID d'élément ou SQL), ses champs et son tri.</summary>
    public class CustomReportLevelDesc
    {
        [XmlAttribute("entite")]
        public string _Entity = "";
        [XmlElement("titre")]
        public MultiLangText _Title = new MultiLangText();
        [XmlElement("champ")]
        public List<ConnectorDesc.Field> _Fields = new List<ConnectorDesc.Field>();
        [XmlElement("tri")]
        public ConnectorDesc.SortingField[] _SortFields;

        private ConnectorDesc.Field _EntityField;

        /// <summary>Champ de la clé du niveau (technique, non affiché).</summary>
        [XmlIgnore]
        public ConnectorDesc.Field EntityField
        {
            get { return _EntityField ?? (_EntityField = CustomReportGroupDesc.CreateEntityField(_Entity, "{NIVEAU}")); }
        }

        /// <summary>Ajoute la clé du niveau puis ses champs.</summary>
        public void CollectFields(List<ConnectorDesc.Field> Champs)
        {
            if (EntityField != null) Champs.Add(EntityField);
            Champs.AddRange(_Fields);
        }
    }

    /// <summary>
    /// Condition d'affichage des lignes du niveau _Level1 : _Field1 (lu au niveau _Level1)
    /// comparé à _Field2 (lu au niveau _Level2) ou, sans _Field2, à _Value.
    /// </summary>
    public class CustomReportConditionDesc
    {
        [XmlElement("champ1")]
        public ConnectorDesc.Field _Field1;
        [XmlAttribute("niveau1")]
        public int _Level1;
        [XmlElement("champ2")]
        public ConnectorDesc.Field _Field2;
        [XmlAttribute("niveau2")]
        public int _Level2;
        [XmlAttribute("operateur")]
        public ConditionOperator _Operator = ConditionOperator.coE;
        [XmlAttribute("valeur")]
        public string _Value = "";
    }
}
