/*
 * Lets a catalogue element hold a single SQL expression through SQLField, which reads and replaces
 * the first entry of SqlFields; setting null empties the list.
 */
using System.Xml.Serialization;

namespace ManagedReports.Elements
{
    /// <summary>Élément d'analyse fait d'une seule expression SQL.</summary>
    public class EMSQLElement : EMElement
    {
        [XmlIgnore]
        public EMSQLField SQLField
        {
            get { return SqlFields.Count == 0 ? null : SqlFields[0]; }
            set
            {
                SqlFields.Clear();
                if (value != null) SqlFields.Add(value);
            }
        }
    }
}
