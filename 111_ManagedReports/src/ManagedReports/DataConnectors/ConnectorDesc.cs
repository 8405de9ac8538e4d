using System.Collections.Generic;
using System.Xml.Serialization;
using ManagedReports.Elements;

namespace ManagedReports.DataConnectors
{
    /// <summary>
    /// Description d'une lecture de données : les requêtes (From), les champs à lire (Field) et le
    /// tri (SortBy).
    /// </summary>
    public class ConnectorDesc
    {
        public From[] FromQueries = new From[0];
        public List<Field> Fields = new List<Field>();
        public SortingField[] SortBy;

        public ConnectorDesc()
        {
        }

        public ConnectorDesc(From[] FromQueries, Field[] Fields, SortingField[] SortBy)
        {
            this.FromQueries = FromQueries ?? new From[0];
            if (Fields != null) this.Fields.AddRange(Fields);
            this.SortBy = SortBy;
        }

        /// <summary>
        /// Une requête : Join est sa clause FROM (tables et jointures), Where sa condition,
        /// EntityField l'expression de la clé de ses lignes. Les lignes des requêtes non
        /// principales complètent, par clé, celles des requêtes principales (Primary).
        /// </summary>
        public class From
        {
            public string Id;
            public string EntityField;
            public string Join;
            public string Where;
            public bool Primary;

            public From(string Id, string EntityField, string Join, string Where)
                : this(Id, EntityField, Join, Where, false)
            {
            }

            public From(string Id, string EntityField, string Join, string Where, bool Primary)
            {
                this.Id = Id;
                this.EntityField = EntityField;
                this.Join = Join;
                this.Where = Where;
                this.Primary = Primary;
            }
        }

        /// <summary>
        /// Un champ lu : l'élément du catalogue nommé par UID (la partie avant "/"), ou
        /// CustomElement ; RequestId nomme sa requête ("*" : toutes, vide : la première).
        /// WindowedBy donne les regroupements sur lesquels un élément agrégé se calcule.
        /// </summary>
        public class Field
        {
            [XmlAttribute("uid")]
            public string UID = "";
            [XmlAttribute("titre")]
            public string Title;
            [XmlAttribute("requete")]
            public string RequestId;
            [XmlElement("element")]
            public EMSQLElement CustomElement;
            [XmlIgnore]
            public WindowField[] WindowedBy;
            [XmlIgnore]
            public EMElement Element;

            /// <summary>UID de l'élément du catalogue (sans le suffixe "/n" ajouté à la construction).</summary>
            [XmlIgnore]
            public string ElementUID
            {
                get { int i = UID.IndexOf('/'); return i < 0 ? UID : UID.Substring(0, i); }
            }
        }

        /// <summary>Regroupement d'une fenêtre : un élément du catalogue par UID, ou un élément SQL.</summary>
        public class WindowField
        {
            public readonly string UID;
            public readonly EMSQLElement Element;

            public WindowField(string UID, EMSQLElement Element)
            {
                this.UID = UID;
                this.Element = Element;
            }
        }

        /// <summary>Tri sur un élément (du catalogue par UID, ou CustomElement), croissant ou non.</summary>
        public class SortingField
        {
            [XmlAttribute("uid")]
            public string ElementUID;
            [XmlAttribute("croissant")]
            public bool Ascending = true;
            [XmlElement("element")]
            public EMSQLElement CustomElement;
            [XmlIgnore]
            public EMElement Element;

            public SortingField()
            {
            }

            public SortingField(EMElement Element, bool Ascending)
            {
                this.Element = Element;
                this.ElementUID = Element.UID;
                this.Ascending = Ascending;
            }
        }
    }
}
