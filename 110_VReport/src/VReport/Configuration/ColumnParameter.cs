namespace VReport.Configuration
{
    /// <summary>
    /// Colonne d'un rapport : ses valeurs viennent des lignes de données (DataSet.AddData), après les
    /// clés des niveaux, dans l'ordre des colonnes.
    /// </summary>
    public class ColumnParameter : ElementParameter
    {
        /// <summary>Un zéro est laissé en blanc.</summary>
        public bool ClearZeros;
        /// <summary>
        /// Les données sont des écarts qui s'ajoutent (soldes) : une valeur absente compte pour 0, la
        /// colonne d'une ligne agrégée a donc toujours une valeur.
        /// </summary>
        public bool DataAreDiff;
        /// <summary>Vrai quand la colonne prend ses valeurs telles quelles dans les données.</summary>
        public bool FromDatas;

        /// <summary>
        /// La colonne ne calcule rien : ses valeurs sont lues dans les données, sommées par ligne.
        /// </summary>
        public void CreateNoFormulaColumns()
        {
            FromDatas = true;
        }
    }
}
