namespace VReport.Configuration
{
    /// <summary>
    /// Niveau de regroupement d'un rapport : les lignes de données de même clé (la valeur du
    /// niveau) forment une ligne. LibRequest (SELECT clé, code, libellé) donne le libellé de chaque
    /// clé ; ShowCondition décide si la ligne paraît, StyleCondition si StyleOnCondition lui est
    /// appliqué ; SortDescription trie les lignes (par libellé sinon) ; ProvideTotal ajoute une
    /// ligne de total.
    /// </summary>
    public partial class LevelParameter : ElementParameter
    {
        public string LibRequest = "";
        public bool ProvideTotal;
        public readonly ReportStyle StyleOnCondition = new ReportStyle();
        public readonly ReportCondition StyleCondition = new ReportCondition();
        public readonly ReportCondition ShowCondition = new ReportCondition();
        public DataSetSorter SortDescription;
    }
}
