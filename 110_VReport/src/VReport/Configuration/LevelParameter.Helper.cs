using System;
using System.Globalization;
using VReport.Constantes;

namespace VReport.Configuration
{
    /// <summary>Clé d'un niveau mise en texte.</summary>
    public class FormatedKey
    {
        public string Text = "";
    }

    public partial class LevelParameter
    {
        /// <summary>Texte d'une clé du niveau, selon le type du niveau (les dates en date courte).</summary>
        public FormatedKey Format(object Key)
        {
            if (Key == null || Key is DBNull) return new FormatedKey();
            if ((Type == ElementFieldType.Date || Type == ElementFieldType.DateTime) && Key is DateTime)
                return new FormatedKey { Text = ((DateTime)Key).ToString(Type == ElementFieldType.Date ? "d" : "g", CultureInfo.CurrentCulture) };
            return new FormatedKey { Text = Convert.ToString(Key, CultureInfo.InvariantCulture) };
        }
    }
}
