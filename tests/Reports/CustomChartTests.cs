/*
 * Builds CustomChart graphs over a small sales table, with one series summing pvt per value of the
 * entity field. With a date entity and monthly smoothing, each month gets a single key on the 15th
 * whose value is the average of that month's daily totals. That result is also rendered as a
 * jqPlot script. With a code entity and _MaxData = 2, only the two highest keys are kept, in their
 * read order.
 */
using System.Globalization;
using System.IO;
using CustomReports;
using CustomReports.Charts;
using CustomReports.Description;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using ManagedReports.DataConnectors;
using ManagedReports.Elements;
using VReport.Constantes;
using Xunit;

namespace Magasin.Tests.Reports
{
    public class CustomChartTests
    {
        /// <summary>
        /// Daily totals: 3 January = 4 + 6 = 10 (store 1), 20 January = 30 (store 2), 1 February =
        /// 5 and 2 February = 1 (both store 3).
        /// </summary>
        private const string Ventes =
            "CREATE TABLE entvte (no_entvte int PRIMARY KEY, date_vte date, no_magasin int);" +
            "CREATE TABLE detvte (no_entvte int, pvt numeric(12,2));" +
            "INSERT INTO entvte VALUES (1, '2026-01-03', 1), (2, '2026-01-20', 2), (3, '2026-02-01', 3), (4, '2026-02-02', 3);" +
            "INSERT INTO detvte VALUES (1, 4), (1, 6), (2, 30), (3, 5), (4, 1);";

        /// <summary>
        /// The query joins entvte and detvte and groups by Entite. The single series is the {CA}
        /// element, which sums d.pvt and is smoothed by month.
        /// </summary>
        private static CustomChartDesc Graphique(string Entite, ElementFieldType Type)
        {
            var somme = new EMSQLElement { UID = "{CA}", Agregate = VReportAgregatMode.Agregate, SQLField = new EMSQLField("SUM(d.pvt)") };
            var desc = new CustomChartDesc
            {
                _EntityType = Type,
                _Queries = new[] { new CustomReportQueryDesc { _Id = "v", _EntityField = Entite, _Join = "entvte AS e JOIN detvte AS d USING(no_entvte)" } },
                _Series = new[] { new CustomChartSerieDesc { _Field = new ConnectorDesc.Field { UID = "{CA}", CustomElement = somme }, _DateSmoothing = CCDateSmoothing.Monthly } },
            };
            desc._Title[CultureInfo.InvariantCulture] = "CA";
            return desc;
        }

        [Fact]
        public void Dates_LisseesParMois_MoyenneDesJours()
        {
            using (var b = new BaseDeTest(Ventes))
            {
                var ctx = new ContexteDeTest(new SqlConnectionsPool(b.ConnectionString));
                // Built with an empty element library, so the series relies only on the custom
                // element given in its description.
                var chart = new CustomChart(Graphique("e.date_vte", ElementFieldType.DateTime)).Build(ctx, new EMElementLibrary(), null);
                var ds = chart.ResultsSet;
                // Janvier : jours à 10 et 30, moyenne 20 ; février : 5 et 1, moyenne 3.
                int jan = System.Array.IndexOf(ds.Keys, "2026-01-15"), fev = System.Array.IndexOf(ds.Keys, "2026-02-15");
                // Series values come back as strings with two decimals. January averages 10 and 30
                // into 20.00.
                Assert.Equal("20.00", ds.SeriesData[0][jan]);
                Assert.Equal("3.00", ds.SeriesData[0][fev]);

                var sortie = new StringWriter();
                // The jqPlot formatter writes its script into the StringWriter. The month keys
                // appear as quoted strings, and the chart is bound to the id customchart0.
                chart.RenderInto(ctx, new CustomChartJqPlotFormater(ctx.UserParam, sortie), CultureInfo.InvariantCulture);
                Assert.Contains("\"2026-01-15\"", sortie.ToString());
                Assert.Contains("$.jqplot('customchart0'", sortie.ToString());
            }
        }

        [Fact]
        public void AuDelaDeMaxData_GardeLesPlusHauts()
        {
            using (var b = new BaseDeTest(Ventes))
            {
                var ctx = new ContexteDeTest(new SqlConnectionsPool(b.ConnectionString));
                var desc = Graphique("e.no_magasin", ElementFieldType.Code);
                // _MaxData = 2 leaves room for two of the three store keys. Store 3's 5 + 1 = 6 is
                // the lowest and is dropped.
                desc._MaxData = 2;
                var ds = new CustomChart(desc).Build(ctx, new EMElementLibrary(), null).ResultsSet;
                // Magasins 1 (10), 2 (30), 3 (6) : les deux plus hauts restent, dans l'ordre de lecture.
                Assert.Equal(new[] { "1", "2" }, ds.Keys);
                Assert.Equal(new[] { "10.00", "30.00" }, ds.SeriesData[0]);
            }
        }
    }
}
