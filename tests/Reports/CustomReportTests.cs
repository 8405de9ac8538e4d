/*
 * Builds a custom invoice report definition in code, stores its XML in a throwaway test database,
 * renders the invoices for two sale headers to PDF and reads the words back with PdfPig. The data
 * moves from the seeded tables into the description objects, then into XML and a row of
 * definitions. A user parameter on the shared context carries that row's uid, and CustomReport is
 * built from the same context. The test sets both the row and the parameter before it builds the
 * report, then renders, writes a temporary PDF and checks the header, the nested family sums and
 * the invoice totals page by page.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using CustomReports;
using CustomReports.Description;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using ManagedReports.DataConnectors;
using ManagedReports.Elements;
using UglyToad.PdfPig;
using VReport.Constantes;
using VReport.Renderer;
using Xunit;

namespace Magasin.Tests.Reports
{
    /// <summary>
    /// Facture personnalisée construite sur la base de test, une page par identifiant, rendue en PDF et relue.
    /// </summary>
    public class CustomReportTests
    {
        [Fact]
        public void Factures_EnteteNiveauxEtTotaux_EnPDF()
        {
            // Invoice 1 has family A (20 + 30) and family B (50), 100 in all, and invoice 2 has a
            // single line of 9, so every expected total below can be traced to these rows.
            using (var b = new BaseDeTest(
                "CREATE TABLE definitions (no_definitions bigserial PRIMARY KEY, def text, no_profil bigint, quarantaine integer, enabled integer, category integer, uid text);" +
                "CREATE TABLE entvte (no_entvte int PRIMARY KEY, code varchar(10), client varchar(30));" +
                "CREATE TABLE detvte (no_entvte int, famille varchar(10), article varchar(20), pvt numeric(12,2));" +
                "INSERT INTO entvte VALUES (1, 'F001', 'DUPONT'), (2, 'F002', 'MARTIN');" +
                "INSERT INTO detvte VALUES (1, 'A', 'Chemise', 20), (1, 'A', 'Pull', 30), (1, 'B', 'Jean', 50), (2, 'A', 'Cravate', 9);"))
            {
                // UserParam on this context later receives the definition uid under the report's
                // parameter name.
                var ctx = new ContexteDeTest(new SqlConnectionsPool(b.ConnectionString));
                // The entity column identifies one document, and the test expects one PDF page for
                // each selected e.no_entvte.
                var desc = new CustomReportDesc { _Entity = "e.no_entvte" };
                desc._Title[CultureInfo.InvariantCulture] = "Facture {{user}}";
                // The same {{selector}} restriction is used here and in the line query, so both
                // read only the identifiers passed to BuildAndRender.
                var q = new CustomReportQueryDesc { _Id = "q", _EntityField = "e.no_entvte", _Join = "entvte AS e", _Where = "e.no_entvte IN ({{selector}})" };
                desc._GeneralHeaders = new CustomReportGroupDesc { Id = "h", _Queries = new[] { q } };
                // Each field's Title is printed before its value, which gives the "Facture : F001
                // Client : DUPONT" text checked on page 1.
                desc._GeneralHeaders._Fields.Add(new ConnectorDesc.Field { UID = "{CODE}", Title = "Facture", CustomElement = new EMSQLElement { UID = "{CODE}", SQLField = new EMSQLField("e.code") } });
                desc._GeneralHeaders._Fields.Add(new ConnectorDesc.Field { UID = "{CLI}", Title = "Client", CustomElement = new EMSQLElement { UID = "{CLI}", SQLField = new EMSQLField("e.client") } });
                // Joining detvte turns each selected header into its sale lines, and the levels
                // below group those lines.
                var lg = new CustomReportLevelableGroupDesc { Id = "l", _Queries = new[] { new CustomReportQueryDesc { _Id = "q", _EntityField = "e.no_entvte", _Join = "entvte AS e JOIN detvte AS d USING(no_entvte)", _Where = "e.no_entvte IN ({{selector}})" } } };
                lg._Title[CultureInfo.InvariantCulture] = "Lignes";
                var niv0 = new CustomReportLevelDesc { _Entity = "d.famille" };
                niv0._Fields.Add(new ConnectorDesc.Field { UID = "{FAM}", Title = "Famille", CustomElement = new EMSQLElement { UID = "{FAM}", SQLField = new EMSQLField("'Famille ' || d.famille") } });
                // With Agregate set, SUM(d.pvt) gives the sum over the family's articles, so
                // family A is 20 + 30 = 50,00.
                niv0._Fields.Add(new ConnectorDesc.Field { UID = "{TOTFAM}", Title = "Total", CustomElement = new EMSQLElement { UID = "{TOTFAM}", Type = ElementFieldType.ftCurrency, Agregate = VReportAgregatMode.Agregate, SQLField = new EMSQLField("SUM(d.pvt)") } });
                var niv1 = new CustomReportLevelDesc { _Entity = "d.article" };
                niv1._Fields.Add(new ConnectorDesc.Field { UID = "{ART}", Title = "Article", CustomElement = new EMSQLElement { UID = "{ART}", SQLField = new EMSQLField("d.article") } });
                niv1._Fields.Add(new ConnectorDesc.Field { UID = "{PVT}", Title = "Montant", CustomElement = new EMSQLElement { UID = "{PVT}", Type = ElementFieldType.ftCurrency, SQLField = new EMSQLField("d.pvt") } });
                // The array order sets the nesting, with families first and their articles printed
                // under each family heading.
                lg._Levels = new[] { niv0, niv1 };
                // This group-level SUM covers every line of the invoice: 20 + 30 + 50 = 100,00 for
                // invoice 1 and 9,00 for invoice 2.
                lg._Fields.Add(new ConnectorDesc.Field { UID = "{TOT}", Title = "Total facture", CustomElement = new EMSQLElement { UID = "{TOT}", Type = ElementFieldType.ftCurrency, Agregate = VReportAgregatMode.Agregate, SQLField = new EMSQLField("SUM(d.pvt)") } });
                desc._Groups.Add(lg);
                // Apostrophes in the XML are doubled at the insert so that it stays a valid SQL
                // string literal.
                string xml = desc.ToXml();
                // Rangé dans definitions sous son uid, nommé par le paramètre de l'édition (uid écrit en majuscules).
                b.Scalaire("INSERT INTO definitions (def, quarantaine, enabled, category, uid) VALUES ('" + xml.Replace("'", "''") + "', 0, 1, 1, '{5f0c2b7e-1d2a-4c8e-9b41-7a6e3f0d9c12}')");
                ((TemplateObjet.ParamsControl.ParamsValues)ctx.UserParam).SetValue(CustomReport.GetParamName("facture"), "{5F0C2B7E-1D2A-4C8E-9B41-7A6E3F0D9C12}");
                var rep = new CustomReport(ctx, "facture");
                // The fr-FR culture prints comma decimals such as 50,00, and the ids "1" and "2"
                // select both invoices.
                var f = rep.BuildAndRender(ctx, new EMElementLibrary(), null, CultureInfo.GetCultureInfo("fr-FR"), "1", "2");
                string fichier = Path.GetTempFileName();
                new PDF(f).Render(null, null, fichier);
                try
                {
                    using (var doc = PdfDocument.Open(fichier))
                    {
                        Assert.Equal(2, doc.NumberOfPages);
                        // The words are joined with single spaces so that whole phrases can be
                        // matched whatever the layout.
                        string p1 = string.Join(" ", doc.GetPage(1).GetWords().Select(w => w.Text));
                        Assert.Contains("Facture : F001 Client : DUPONT", p1);
                        // Le total de famille est la somme de ses articles ; le total de la facture, de toutes ses lignes.
                        Assert.Contains("Famille A 50,00 Chemise 20,00 Pull 30,00 Famille B 50,00 Jean 50,00 Total facture : 100,00", p1);
                        // Cravate belongs to invoice 2 and must appear only on its own page.
                        Assert.DoesNotContain("Cravate", p1);
                        Assert.Contains("Total facture : 9,00", string.Join(" ", doc.GetPage(2).GetWords().Select(w => w.Text)));
                    }
                }
                finally { File.Delete(fichier); }
            }
        }
    }
}
