using System.Collections.Generic;
using VReport.Configuration;

namespace VReport.ReportDatas
{
    /// <summary>
    /// Ligne calculée d'un rapport : une clé d'un niveau, son libellé, la somme de ses données par
    /// colonne et ses lignes filles (niveau suivant).
    /// </summary>
    public class DataSetLine
    {
        private readonly List<ColumnParameter> _Columns;
        public readonly int Level;
        public readonly object Key;
        public string Libelle = "";
        public readonly object[] Values;
        public readonly List<DataSetLine> Children = new List<DataSetLine>();
        /// <summary>Style à appliquer (condition de style vraie), sinon null.</summary>
        public ReportStyle Style;

        public DataSetLine(List<ColumnParameter> Columns, int Level, object Key)
        {
            _Columns = Columns;
            this.Level = Level;
            this.Key = Key;
            Values = new object[Columns.Count];
        }

        /// <summary>Valeur de la colonne d'UID donné ("{UID}" ou "UID"), null si aucune colonne ne le porte.</summary>
        public object GetValue(string UID)
        {
            for (int i = 0; i < _Columns.Count; i++)
                if (_Columns[i].UID == UID || "{" + _Columns[i].UID + "}" == UID)
                    return Values[i];
            return null;
        }
    }
}
