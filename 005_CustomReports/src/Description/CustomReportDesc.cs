using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ManagedReports.DataConnectors;
using TemplateObjet;

namespace CustomReports.Description
{
    /// <summary>
    /// Format d'édition personnalisé : l'entité éditée (_Entity : UID d'élément ou SQL de sa clé),
    /// l'en-tête général, les groupes, les options et la mise en page.
    /// </summary>
    [XmlRoot("definition")]
    public class CustomReportDesc : SerializableXml<CustomReportDesc>, ICustomDescriptable
    {
        [XmlElement("titre")]
        public MultiLangText _Title = new MultiLangText();
        [XmlAttribute("entite")]
        public string _Entity = "";
        /// <summary>Tous les identifiants dans une seule édition (sinon une édition par identifiant).</summary>
        [XmlAttribute("agregee")]
        public bool _AggregatingSelector;
        /// <summary>Les droits de l'utilisateur sur les éléments s'appliquent (sinon tous les droits).</summary>
        [XmlAttribute("droits")]
        public bool _UseElementRights;
        [XmlAttribute("paysage")]
        public bool _Landscape;
        [XmlElement("entete")]
        public CustomReportGroupDesc _GeneralHeaders = new CustomReportGroupDesc();
        [XmlElement("groupe", typeof(CustomReportGroupDesc))]
        [XmlElement("groupe-niveaux", typeof(CustomReportLevelableGroupDesc))]
        public List<CustomReportGroupDesc> _Groups = new List<CustomReportGroupDesc>();
        [XmlElement("option")]
        public CustomReportOptionDesc[] _OptionsDescription;
        [XmlElement("couleurs")]
        public CustomReportColorsModule _ColorsModule = new CustomReportColorsModule();

        [XmlIgnore]
        public MultiLangText Title { get { return _Title; } }

        private ConnectorDesc.Field _EntityField;

        /// <summary>Champ de la clé de l'entité, lu par toutes les requêtes ; null sans entité.</summary>
        [XmlIgnore]
        public ConnectorDesc.Field EntityField
        {
            get { return _EntityField ?? (_EntityField = CustomReportGroupDesc.CreateEntityField(_Entity, "{ENTITE}", "*")); }
        }

        /// <summary>
        /// Prépare la copie de travail : retire les groupes et champs dont la condition _If est
        /// fausse, résout les balises {{...}} des requêtes (valeurs SQL) et des titres (valeurs lisibles).
        /// </summary>
        public void Cleanup(CustomBuildArgs Args)
        {
            Func<string, bool, string> r = (s, humain) => Args.Report.ResolveStaticSuperVars(Args, s, humain);
            Func<string, bool> faux = si => { string v = r(si, false); return v == "" || v == "0" || v.Equals("false", StringComparison.OrdinalIgnoreCase); };
            _Groups.RemoveAll(g => g._If != null && faux(g._If));
            foreach (CustomReportGroupDesc g in new[] { _GeneralHeaders }.Concat(_Groups))
            {
                if (g == null) continue;
                foreach (CustomReportQueryDesc q in g._Queries ?? new CustomReportQueryDesc[0])
                {
                    q._Join = r(q._Join, false);
                    q._Where = r(q._Where, false);
                    q._EntityField = r(q._EntityField, false);
                }
                foreach (CustomReportViewPreparation v in g._ViewPreparations ?? new CustomReportViewPreparation[0])
                    v._ViewQuery = r(v._ViewQuery, false);
                foreach (MultiLangText.Texte t in g._Title.Textes) t.Valeur = r(t.Valeur, true);
                foreach (ConnectorDesc.Field f in g.CollectFields(true))
                    if (f.Title != null) f.Title = r(f.Title, true);
            }
            foreach (MultiLangText.Texte t in _Title.Textes) t.Valeur = r(t.Valeur, true);
        }
    }
}
