using System.Globalization;

namespace CustomReports.Data
{
    /// <summary>
    /// Résultat d'un graphique : les abscisses (Keys) et, par série, une valeur par abscisse
    /// (culture invariante, deux décimales ; null sans valeur).
    /// </summary>
    public class CustomChartDataSet
    {
        public CultureInfo RenderCulture;
        public CustomChart Chart;
        public string[] Keys = new string[0];
        public string[][] SeriesData = new string[0][];
    }
}
