/*
 * Wraps a driver reader so that typed getters convert whatever the column holds instead of
 * requiring its exact type. The typed getters read the raw value, turn DBNull into null through
 * _Valeur, then pass it to Convert with the invariant culture, so numbers are parsed and written
 * with a dot whatever the machine's regional settings. Navigation, metadata, indexers and raw byte
 * or char access go to the wrapped reader unchanged.
 */
using System;
using System.Data;
using System.Globalization;

namespace RepGestionSQL
{
    /// <summary>
    /// Lecteur remis aux traitements : les Get* convertissent la valeur de la colonne au type demandé
    /// (GetString d'un entier rend son texte ; d'un NULL, "" pour une colonne de texte, que les appelants comparent à "",
    /// null pour une autre) ; un NULL lu par un Get* typé rend la
    /// valeur par défaut du type (0, faux, DateTime.MinValue), comme une somme sans ligne.
    /// </summary>
    public class SQLDataReader : IDataReader
    {
        private readonly IDataReader _Reader;

        public SQLDataReader(IDataReader Reader)
        {
            _Reader = Reader;
        }

        /// <summary>
        /// Turns DBNull into null because Convert.ToX(null) returns the type's default, which is
        /// how a NULL becomes 0, false or DateTime.MinValue in the getters below.
        /// </summary>
        private object _Valeur(int i)
        {
            object v = _Reader.GetValue(i);
            return v == DBNull.Value ? null : v;
        }

        public string GetString(int i)
        {
            object v = _Reader.GetValue(i);
            if (v == DBNull.Value) return _Reader.GetFieldType(i) == typeof(string) ? "" : null;
            // Dates get a fixed, culture-independent text with 24-hour time and no fractional
            // seconds, instead of the machine's format.
            if (v is DateTime) return ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Other values go through Convert with the invariant culture: a decimal 1.5 gives
            // "1.5", never "1,5".
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A text value counts as true when it is "1" or starts with t in any case: "true" and "T"
        /// give true, while "0", "false" or "yes" give false. Other types go through
        /// Convert.ToBoolean.
        /// </summary>
        public bool GetBoolean(int i) { object v = _Valeur(i); return v == null ? false : v is string ? ((string)v == "1" || ((string)v).StartsWith("t", StringComparison.OrdinalIgnoreCase)) : Convert.ToBoolean(v, CultureInfo.InvariantCulture); }
        public byte GetByte(int i) { return Convert.ToByte(_Valeur(i), CultureInfo.InvariantCulture); }
        public char GetChar(int i) { return Convert.ToChar(_Valeur(i), CultureInfo.InvariantCulture); }
        public short GetInt16(int i) { return Convert.ToInt16(_Valeur(i), CultureInfo.InvariantCulture); }
        public int GetInt32(int i) { return Convert.ToInt32(_Valeur(i), CultureInfo.InvariantCulture); }
        public long GetInt64(int i) { return Convert.ToInt64(_Valeur(i), CultureInfo.InvariantCulture); }
        public float GetFloat(int i) { return Convert.ToSingle(_Valeur(i), CultureInfo.InvariantCulture); }
        public double GetDouble(int i) { return Convert.ToDouble(_Valeur(i), CultureInfo.InvariantCulture); }
        public decimal GetDecimal(int i) { return Convert.ToDecimal(_Valeur(i), CultureInfo.InvariantCulture); }
        public DateTime GetDateTime(int i) { return Convert.ToDateTime(_Valeur(i), CultureInfo.InvariantCulture); }
        /// <summary>
        /// NULL gives Guid.Empty; a value that is not already a Guid is turned into text and
        /// parsed, so a malformed string throws.
        /// </summary>
        public Guid GetGuid(int i) { object v = _Valeur(i); return v == null ? Guid.Empty : v is Guid ? (Guid)v : new Guid(Convert.ToString(v)); }

        /// <summary>
        /// La valeur de la colonne ; un tableau de dates vient en NpgsqlDate[] (comme le lisent les exports de clients).
        /// </summary>
        public object GetValue(int i) { return _Reader is System.Data.Common.DbDataReader && _Reader.GetDataTypeName(i) == "date[]" && !_Reader.IsDBNull(i) ? ((System.Data.Common.DbDataReader)_Reader).GetProviderSpecificValue(i) : _Reader.GetValue(i); }
        /// <summary>
        /// GetValues and the indexers below return the driver's raw values, DBNull included,
        /// without the conversions or the date-array handling of GetValue.
        /// </summary>
        public int GetValues(object[] values) { return _Reader.GetValues(values); }
        public bool IsDBNull(int i) { return _Reader.IsDBNull(i); }
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) { return _Reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length); }
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) { return _Reader.GetChars(i, fieldoffset, buffer, bufferoffset, length); }
        public IDataReader GetData(int i) { return _Reader.GetData(i); }
        public string GetDataTypeName(int i) { return _Reader.GetDataTypeName(i); }
        public Type GetFieldType(int i) { return _Reader.GetFieldType(i); }
        public string GetName(int i) { return _Reader.GetName(i); }
        public int GetOrdinal(string name) { return _Reader.GetOrdinal(name); }
        public int FieldCount { get { return _Reader.FieldCount; } }
        public object this[int i] { get { return _Reader[i]; } }
        public object this[string name] { get { return _Reader[name]; } }
        public int Depth { get { return _Reader.Depth; } }
        public bool IsClosed { get { return _Reader.IsClosed; } }
        public int RecordsAffected { get { return _Reader.RecordsAffected; } }
        public bool Read() { return _Reader.Read(); }
        public bool NextResult() { return _Reader.NextResult(); }
        public DataTable GetSchemaTable() { return _Reader.GetSchemaTable(); }
        public void Close() { _Reader.Close(); }
        public void Dispose() { _Reader.Dispose(); }
    }
}
