/*
 * Stores a definition's text per culture as serializable t elements; the indexer writes under the
 * exact culture name, while reads fall back from that name to the two-letter language, then to the
 * first entry.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Serialization;

namespace CustomReports.Description
{
    /// <summary>
    /// Texte d'une définition par culture (éléments &lt;t lang="fr"&gt;). Une culture absente rend
    /// le texte de sa langue, sinon le premier texte.
    /// </summary>
    public class MultiLangText
    {
        public class Texte
        {
            [XmlAttribute("lang")]
            public string Lang = "";
            [XmlText]
            public string Valeur = "";
        }

        [XmlElement("t")]
        public List<Texte> Textes = new List<Texte>();

        public string this[CultureInfo Culture]
        {
            get { return Translate(Culture); }
            set
            {
                // A null culture stores under the empty lang key; an existing entry for the same
                // key is overwritten, never duplicated.
                string lang = Culture == null ? "" : Culture.Name;
                Texte t = Textes.FirstOrDefault(x => x.Lang == lang);
                if (t == null) Textes.Add(t = new Texte { Lang = lang });
                t.Valeur = value;
            }
        }

        public string Translate(CultureInfo Culture)
        {
            // For fr-CA, looks for "fr-CA", then "fr"; a null culture skips both lookups.
            Texte t = Culture == null ? null : Textes.FirstOrDefault(x => x.Lang == Culture.Name) ?? Textes.FirstOrDefault(x => x.Lang == Culture.TwoLetterISOLanguageName);
            t = t ?? Textes.FirstOrDefault();
            // An empty list yields "" rather than null.
            return t == null ? "" : t.Valeur;
        }
    }
}
