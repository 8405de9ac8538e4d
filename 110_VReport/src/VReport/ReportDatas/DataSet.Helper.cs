using System.Collections.Generic;

namespace VReport.ReportDatas
{
    public partial class DataSet
    {
        /// <summary>Lignes de données dans l'ordre où elles ont été ajoutées.</summary>
        protected List<object[]> Rows { get { return _Rows; } }
    }
}
