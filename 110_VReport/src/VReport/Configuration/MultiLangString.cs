using System.Collections.Generic;
using System.Globalization;

namespace VReport.Configuration
{
    /// <summary>
    /// Texte par culture ; une culture sans texte rend celui de la culture neutre parente, sinon le
    /// premier texte posé, sinon "".
    /// </summary>
    public class MultiLangString
    {
        private readonly Dictionary<string, string> _Textes = new Dictionary<string, string>();

        public string this[CultureInfo Culture]
        {
            get
            {
                string s;
                if (Culture != null && (_Textes.TryGetValue(Culture.Name, out s) || _Textes.TryGetValue(Culture.TwoLetterISOLanguageName, out s)))
                    return s;
                foreach (string t in _Textes.Values) return t;
                return "";
            }
            set { _Textes[Culture == null ? "" : Culture.Name] = value; }
        }

        public bool IsEmpty { get { return _Textes.Count == 0; } }

        /// <summary>Texte de la culture courante ; un texte seul devient celui de toutes les cultures.</summary>
        public static implicit operator string(MultiLangString Texte)
        {
            return Texte == null ? null : Texte[CultureInfo.CurrentCulture];
        }

        public static implicit operator MultiLangString(string Texte)
        {
            MultiLangString m = new MultiLangString();
            if (Texte != null) m[null] = Texte;
            return m;
        }
    }
}
