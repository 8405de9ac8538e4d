using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using mellaNia.ExportationEDI;
using mellaNia.TacheCron;
using NetworkLayer.Utilitaires;
using Xunit;

namespace Magasin.Tests.Cron
{
    public class EdiTests
    {
        [Fact]
        public void ExportInvrpt_StockDuMagasinEtDeLaMarque_MessageEdifact()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "edi-" + Guid.NewGuid().ToString("N"));
            ExportComptaTests.AvecContexte(PririfenTests.Catalogue +
                "UPDATE modele SET no_marque = 9;" +
                "INSERT INTO critmod (no_critmod, libelle, no_modele, quarantaine) VALUES (12, 'Bleu', 10, 0);" +
                "INSERT INTO code (no_code, code, type) VALUES (32, '3012345678918', 1);" +
                "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (32, 12, 20);" +
                "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, quarantaine) VALUES (101, 12, 20, 1, 0, 0);", (ctx, b) =>
            {
                var args = new CronArgsExportEDI { TypeExportEdit = TypeExportEdit.Invrpt_35_Stock, URL = new VNWURL { Path = dossier },
                    IdentificationDeLEmetteur = "3000000000001", IdentificationDuDestinataire = "3000000000002",
                    Magasins = new List<CronArgsExportEDI.DonneParMagasin> { new CronArgsExportEDI.DonneParMagasin { Actif = true, No_Magasin = "1", IdentificationDuMagasin = "3000000000007" } },
                    Marques = new List<CronArgsExportEDI.DonneParMarque> { new CronArgsExportEDI.DonneParMarque { Actif = true, No_Marque = "9", IdentificationDuFournisseur = "3000000000009" } } };
                var res = new TacheCronExportEDI().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);

                using (var zip = new ZipFile(Assert.Single(Directory.GetFiles(dossier))))
                {
                    ZipEntry e = null;
                    foreach (ZipEntry x in zip) e = x;
                    Assert.StartsWith("INVRPT_", e.Name);
                    string[] s;
                    using (var r = new StreamReader(zip.GetInputStream(e))) s = r.ReadToEnd().TrimEnd().Split(new[] { "\r\n" }, StringSplitOptions.None);
                    Assert.Equal("UNA:+.? '", s[0]);
                    Assert.StartsWith("UNB+UNOA:3+3000000000001:14+3000000000002:14+", s[1]);
                    Assert.Equal("UNH+1+INVRPT:D:96A:UN:EAN008'", s[2]);
                    Assert.Equal("NAD+SU+3000000000009::9'", s[7]);
                    Assert.Equal("NAD+BY+3000000000007::9'", s[8]);
                    // L'article sans stock (Invrpt stock) n'est pas repris.
                    Assert.Equal(new[] { "LIN+1++3012345678901:EN'", "QTY+145:5'", "UNT+10+1'" }, new[] { s[9], s[10], s[11] });
                    Assert.StartsWith("UNZ+1+", s[12]);
                    Assert.Equal(13, s.Length);
                }
            });
            Directory.Delete(dossier, true);
        }
    }
}
