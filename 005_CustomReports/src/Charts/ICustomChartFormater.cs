using System.Globalization;

namespace CustomReports
{
    /// <summary>Rendu d'un graphique construit (CustomChart.Build) dans la culture donnée.</summary>
    public interface ICustomChartFormater
    {
        void DefineChart(CustomChart Chart, CultureInfo Culture);
    }
}
