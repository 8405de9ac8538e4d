/*
 * Holds parameter values in a dictionary guarded by a lock. When a key has no stored value, it
 * falls back to the default declared in a ParamsSet. Get<T> converts the stored object to the
 * requested type. The typed helpers and the Comportement and Theme wrappers all read through it,
 * so a SetValue call takes effect on their next read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;

namespace TemplateObjet.ParamsControl
{
    /// <summary>
    /// Valeurs des paramètres, par clé (sans distinction de casse). Les valeurs lues de la base ou
    /// d'un fichier arrivent souvent en texte : Get&lt;T&gt; les convertit (culture invariante ;
    /// couleurs en nom, « #rrggbb » ou entier ARGB ; polices au format de FontConverter).
    /// </summary>
    public class ParamsValues : IParamsValues
    {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "ParamsBar" and "paramsbar" are the same entry,
        /// and a later SetValue replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, object> _Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private ParamsComportement _Comportement;
        private ParamsTheme _Theme;

        public readonly ParamsSet Set;

        public ParamsValues() : this(ParamsSet.Global) { }

        public ParamsValues(ParamsSet Set)
        {
            // A null set falls back to ParamsSet.Global, so GetValue never has to check Set for
            // null.
            this.Set = Set ?? ParamsSet.Global;
        }

        public string Username { get; set; } = "";
        public string No_Profil { get; set; } = "";
        public string No_Magasin { get; set; } = "";
        public CultureInfo ProfilCulture { get; set; } = LoadResources.LoadPack.CurrentCulture;
        public bool Drafting { get; set; }
        public global::IOLicence.IOLicence Licence { get; set; }
        public string XmlFilter { get { return GetString("XmlFilter"); } }
        public DateTime LimitDateVte { get { return GetDateTime("LimitDateVte"); } }

        /// <summary>
        /// The wrapper is created on first use and kept. It holds this instance, not a copy of its
        /// values.
        /// </summary>
        public ParamsComportement Comportement { get { return _Comportement ?? (_Comportement = new ParamsComportement(this)); } }
        /// <summary>Les valeurs sont déjà celles du poste quand il en a : même lecture que Comportement.</summary>
        public ParamsComportement LocalComportement { get { return Comportement; } }
        public ParamsTheme Theme { get { return _Theme ?? (_Theme = new ParamsTheme(this)); } }

        public void SetValue(string Key, object Value)
        {
            lock (_Values) _Values[Key] = Value;
        }

        public bool HasValue(string Key)
        {
            lock (_Values) return _Values.ContainsKey(Key);
        }

        public object GetValue(string Key)
        {
            object v;
            // The lock covers only the dictionary lookup; the declared default is read from Set
            // outside it. A key stored with null returns null rather than the declared default.
            lock (_Values) if (_Values.TryGetValue(Key, out v)) return v;
            Param p = Set[Key];
            return p == null ? null : p.DefaultValue;
        }

        public T Get<T>(string Key, T Default)
        {
            object v = GetValue(Key);
            if (v == null || v is DBNull) return Default;
            // A value already of type T is returned unchanged. Otherwise a Nullable type is
            // unwrapped, so int? is converted the same way as int.
            if (v is T) return (T)v;
            Type t = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            string s = v as string;
            if (t == typeof(Color))
            {
                // A non-text colour is taken as an ARGB integer. Text is tried first as an
                // integer, so "-65536" (0xFFFF0000) gives opaque red. Any other text goes to
                // ColorTranslator.FromHtml, such as "#ff0000" or "Red".
                if (s == null) return (T)(object)Color.FromArgb(Convert.ToInt32(v));
                int argb;
                return (T)(object)(int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out argb) ? Color.FromArgb(argb) : ColorTranslator.FromHtml(s));
            }
            if (t == typeof(Font) && s != null) return (T)new FontConverter().ConvertFromInvariantString(s);
            // Enums are parsed by name, ignoring case, from text, and built from the numeric value
            // otherwise.
            if (t.IsEnum) return (T)(s != null ? Enum.Parse(t, s, true) : Enum.ToObject(t, v));
            // Only "1" or "true" in any case count as true in text; "yes" or "0" give false.
            if (t == typeof(bool) && s != null) return (T)(object)(s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase));
            // Text dates parse with the invariant culture, so the profile culture never changes
            // how they are read.
            if (t == typeof(DateTime) && s != null) return (T)(object)DateTime.Parse(s, CultureInfo.InvariantCulture);
            // Anything else goes through Convert.ChangeType, for example "12" to the int 12. A
            // value that cannot be converted throws an exception instead of returning Default.
            return (T)Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
        }

        public string GetString(string Key)
        {
            object v = GetValue(Key);
            // Does not go through Get<T>. Null or DBNull gives "", and numbers are formatted
            // invariantly, so 1.5m gives "1.5".
            return v == null || v is DBNull ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public bool GetBool(string Key) { return Get(Key, false); }
        public int GetInt(string Key) { return Get(Key, 0); }
        /// <summary>
        /// Same result as GetInt.
        /// </summary>
        public int GetInt32(string Key) { return GetInt(Key); }
        public DateTime GetDateTime(string Key) { return Get(Key, DateTime.MinValue); }
    }
}
