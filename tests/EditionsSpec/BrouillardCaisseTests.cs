using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EditionsSpec.Brouillard;
using Filters;
using global::RepGestionSQL;
using Magasin.Tests.evroBex;
using Magasin.Tests.RepGestionSQL;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using UglyToad.PdfPig;
using VReport.Renderer;
using Xunit;
using BOptions = RepGestionBase.Utilitaire.TacheCron.CronArgsBrouillard.BrouillardOptions;

namespace Magasin.Tests.EditionsSpec
{
    public class BrouillardCaisseTests
    {
        private static readonly CultureInfo Fr = new CultureInfo("fr-FR");

        // Une journée de la caisse 2 du magasin de Lille : deux tickets (un pull à 30, un retour à -10), réglés en
        // espèces et par carte, et le fond de caisse.
        internal const string Journee =
            "INSERT INTO monnaies (no_monnaies, nom, symbole, quarantaine) VALUES (1, 'Euro', 'EUR', 0);" +
            "INSERT INTO magasin (no_magasin, nom, code_magasin, no_monnaies, no_pays, quarantaine) VALUES (1, 'Lille', 1, 1, 1, 0);" +
            "INSERT INTO reglement (no_reglement, flag, libelle, libellecourt, no_monnaies, quarantaine, type_reg) VALUES (1, 524288, 'Espèces', 'ESP', 1, 0, 'ES'), (2, 2097152, 'Carte', 'CB', 1, 0, 'CB');" +
            "INSERT INTO entvte (no_entvte, no_magasin, caisse, date_vte, findejournee, controle, quarantaine, fondcaisse) VALUES (10, 1, 2, '2026-03-10', true, '', 0, 150);" +
            "INSERT INTO ligvte (no_ligvte, no_entvte, n_debit, typevente) VALUES (100, 10, 1, 0), (101, 10, 2, 0);" +
            "INSERT INTO detvte (no_detvte, no_ligvte, qt_vte, pv, pvt, date_vte, statutvte, quarantaine) VALUES (1000, 100, 1, 30, 30, '2026-03-10', 0, 0), (1001, 101, -1, 10, -10, '2026-03-10', 0, 0);" +
            "INSERT INTO modreg (no_modreg, no_ligvte, no_reglement, rg, valeurdevise, date_dif, quarantaine) VALUES (2000, 100, 1, 30, 0, '2026-03-10', 0), (2001, 101, 2, -10, 0, '2026-03-10', 0);";

        [Fact]
        public void Brouillard_UneCaisse_VentesEtReglements_EnPDF()
        {
            using (var b = new BaseDeTest(TestsSchema.Magasin() + Journee))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                var jour = new DateTime(2026, 3, 10);
                var edt = new BrouillardCaisse(new ParamsValues());
                edt.BrouillardOptions = BOptions.VENTES_EDITION;
                edt.Filters = FilterComponent.CreateForEntvte(pool, new ParamsValues(), jour, jour, false, 2, 2, new List<string> { "1" });
                var f = (global::VReport.Formaters.VReportFormater)edt.Build(pool, new ProgressTraitment(null, "test"), Fr);

                // Une seule page, celle de la caisse (pas de total pour une page) : ventes, retours et règlements.
                Assert.Equal(1, f.Datas.Lines.Count);
                var page = f.Datas.Lines[0].Children.SelectMany(p => p.Children).ToDictionary(l => l.Libelle, l => l.Values);
                Assert.Equal(30m, page["Ventes"][1]);
                Assert.Equal(-10m, Convert.ToDecimal(page["Retours"][1]));
                Assert.Equal(30m, page["ESP"][1]);
                string fichier = Path.GetTempFileName();
                try
                {
                    new PDF(f).Render(new ProgressTraitment(null, "test"), null, fichier);
                    using (PdfDocument doc = PdfDocument.Open(fichier))
                    {
                        string texte = string.Join(" ", doc.GetPage(1).GetWords().Select(w => w.Text));
                        Assert.Contains("Lille", texte);
                        Assert.Contains("ESP", texte);
                        Assert.Contains("30,00", texte);
                    }
                }
                finally { File.Delete(fichier); }
            }
        }
    }
}
