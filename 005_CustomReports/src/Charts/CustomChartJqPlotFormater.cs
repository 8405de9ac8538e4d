using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using TemplateObjet.ParamsControl;

namespace CustomReports
{
    /// <summary>
    /// Rendu jqPlot d'un graphique : un bloc HTML (div et script) qui trace ses séries en barres,
    /// écrit dans le flux ou le TextWriter donné.
    /// </summary>
    public class CustomChartJqPlotFormater : ICustomChartFormater
    {
        private readonly IParamsValues _UserParams;
        private readonly TextWriter _Sortie;
        private int _Numero;

        public CustomChartJqPlotFormater(IParamsValues UserParams, Stream Output)
            : this(UserParams, new StreamWriter(Output, new UTF8Encoding(false)) { AutoFlush = true })
        {
        }

        public CustomChartJqPlotFormater(IParamsValues UserParams, TextWriter Output)
        {
            _UserParams = UserParams;
            _Sortie = Output;
        }

        public void DefineChart(CustomChart Chart, CultureInfo Culture)
        {
            Data.CustomChartDataSet ds = Chart.ResultsSet;
            // Without a result set nothing is written and no id number is used.
            if (ds == null) return;
            JavaScriptSerializer js = new JavaScriptSerializer();
            // The counter gives each chart of this formatter its own div id: customchart0,
            // customchart1…
            string id = "customchart" + (_Numero++);
            // Values are parsed with the invariant culture, so they need '.' as decimal separator;
            // null stays null as a gap.
            var series = ds.SeriesData.Select(s => s.Select(v => v == null ? (decimal?)null : decimal.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToArray();
            var titres = Chart.WorkChartDescription._Series.Select(s => new { label = s._Title.Translate(Culture) }).ToArray();
            _Sortie.WriteLine("<div id=\"{0}\"></div>", id);
            // Doubled braces are literal braces for the format string. Labels and ticks go through
            // the serializer so they are JSON-quoted.
            _Sortie.WriteLine("<script type=\"text/javascript\">$(function () {{ $.jqplot('{0}', {1}, {{ title: {2}, seriesDefaults: {{ renderer: $.jqplot.BarRenderer }}, series: {3}, legend: {{ show: true }}, axes: {{ xaxis: {{ renderer: $.jqplot.CategoryAxisRenderer, ticks: {4} }} }} }}); }});</script>",
                id, js.Serialize(series), js.Serialize(Chart.GetChartName(Culture)), js.Serialize(titres), js.Serialize(ds.Keys));
            _Sortie.Flush();
        }
    }
}
