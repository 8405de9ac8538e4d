/*
 * Exercises export and import tasks through files. Sales and clients are exported by one task and
 * read into a second seeded database by another. Transfers and articles are exported as
 * fixed-width numbered files, and transfer returns are imported from such files. The
 * export-then-import tests reuse one temporary folder across two AvecContexte calls, so the file
 * written by the first call is what the second reads. Fixed-width files end with F plus nine
 * digits, counting every line of the file including the footer. The import refuses a file whose
 * count disagrees.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using evleNex;
using NetworkLayer.Utilitaires;
using global::norteRo.Metier.Mouvement;
using Xunit;

namespace Magasin.Tests.Cron
{
    public class RalvemexTests
    {
        /// <summary>
        /// One debit 16385 on store 1, register 2, dated CURRENT_DATE, paid 21 on payment 3. It has
        /// a coded line, 2 x 10 sold for 18 at cost 4, and a line on sub-family 5 only at 1 x 3.
        /// code_rfs DIV tags sub-family 5 for the export.
        /// </summary>
        private const string Vente =
            "UPDATE sous_famille SET code_rfs = 'DIV';" +
            "INSERT INTO entvte (no_entvte, no_magasin, caisse, date_vte) VALUES (1, 1, 2, CURRENT_DATE);" +
            "INSERT INTO ligvte (no_ligvte, no_entvte, n_debit) VALUES (1, 1, 16385);" +
            "INSERT INTO detvte (no_detvte, no_ligvte, code, no_article, no_critmod, no_sous_famille, qt_vte, pv, pvt, pamp, quarantaine) VALUES (1, 1, '3012345678901', 100, 11, 5, 2, 10, 18, 4, 0), (2, 1, NULL, NULL, NULL, 5, 1, 3, 3, 0, 0);" +
            "INSERT INTO modreg (no_modreg, no_ligvte, no_reglement, rg, quarantaine) VALUES (1, 1, 3, 21, 0);";

        [Fact]
        public void Ventes_ExporteesPuisImporteesDansUneAutreBase()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "ralvemex-" + Guid.NewGuid().ToString("N"));
            // Today's date, because the seed uses CURRENT_DATE and the file writes it as
            // yyyy-MM-dd.
            string jour = DateTime.Today.ToString("yyyy-MM-dd");
            ExportComptaTests.AvecContexte(PririfenTests.Catalogue + Vente, (ctx, b) =>
            {
                var args = new CronArgsRalvemexVente { URL = new VNWURL { Path = dossier }, ListeMagasin = new List<string> { "1" } };
                var res = new TacheRalvemexVente().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);
            });
            // The name joins store code 7, padded to four digits, with today's yyyyMMdd.
            string fichier = Assert.Single(Directory.GetFiles(dossier));
            Assert.Equal("ventes0007_" + DateTime.Today.ToString("yyyyMMdd") + ".csv", Path.GetFileName(fichier));
            // The first column tells rows apart: 1 on the header row, 2 on each detail row, 3 on
            // the payment row. Detail rows carry DIV, barcode, quantity, total, unit price and
            // cost from the seed. The payment row carries rg and 21.
            Assert.Equal(new[] {
                "\"1\",\"7\",\"2\",\"" + jour + "\",\"16385\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"1800-01-01\"",
                "\"2\",\"7\",\"2\",\"" + jour + "\",\"16385\",\"\",\"DIV\",\"3012345678901\",\"2\",\"18\",\"10\",\"4\",\"0\",\"False\",\"\"",
                "\"2\",\"7\",\"2\",\"" + jour + "\",\"16385\",\"\",\"DIV\",\"\",\"1\",\"3\",\"3\",\"0\",\"0\",\"False\",\"\"",
                "\"3\",\"7\",\"2\",\"" + jour + "\",\"16385\",\"\",\"rg\",\"\",\"\",\"21\",\"0\",\"\",\"\",\"\",\"\"" }, File.ReadAllLines(fichier));

            // Le fichier relu par l'importation des ventes refait le débit dans une base qui ne l'a pas.
            ExportComptaTests.AvecContexte(PririfenTests.Catalogue + "UPDATE sous_famille SET code_rfs = 'DIV';", (ctx, b) =>
            {
                // This base holds the catalogue and the DIV tag but no sale, so the debit checked
                // next can only come from the file.
                var res = new TacheRalvemexImportVente().Execute(ctx, new CronArgsRalvemexImportVente { URL = new VNWURL { Path = dossier } }.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                // Les lignes importées (levées de quarantaine sans sentence) sont en service : vues des lecteurs « quarantaine = 0 ».
                Assert.Equal("2|16385|21", b.Scalaire("SELECT e.caisse || '|' || l.n_debit || '|' || (SELECT sum(rg)::int FROM modreg WHERE quarantaine = 0) FROM entvte e JOIN ligvte l USING (no_entvte)"));
                // The coded line is linked back to article 100 through its barcode, while the
                // code-less line keeps sub-family 5 and no article.
                Assert.Equal("3012345678901 2 18 100|5 1 3 -", b.Scalaire("SELECT string_agg(COALESCE(code, no_sous_famille::text) || ' ' || qt_vte || ' ' || pvt::int || ' ' || COALESCE(no_article::text, '-'), '|' ORDER BY no_detvte) FROM detvte WHERE quarantaine = 0"));
            });
            Directory.Delete(dossier, true);
        }
        /// <summary>
        /// Transfer 41 goes from store 1 (code 7) to store 2 (code 8). The sending side has sens -1
        /// and tag tag41 and moves 3 of article 100. The receiving side has sens 1 and tag tag41r
        /// and holds 0.
        /// </summary>
        internal const string Transfert =
            "INSERT INTO magasin (no_magasin, code_magasin, no_pays, no_societe, nom, quarantaine) VALUES (2, 8, 1, 1, 'DEPOT', 0);" +
            "INSERT INTO mvtent (no_mvtent, code_ent, date_ent) VALUES (1, 41, CURRENT_DATE);" +
            "INSERT INTO mvtmagasin (no_mvtmagasin, no_mvtent, no_magasin, no_magasinlien, typeent, sens, datevaleur, tag, maj) VALUES (1, 1, 1, 2, 1, -1, CURRENT_DATE, 'tag41', 0), (2, 1, 2, 1, 128, 1, CURRENT_DATE, 'tag41r', 0);" +
            "INSERT INTO mvtlig (no_mvtlig, code_ligne, no_critmod, no_mvtmagasin) VALUES (1, 1, 11, 1), (2, 1, 11, 2);" +
            "INSERT INTO mvtdet (no_mvtdet, no_article, no_mvtlig, qt_mvt) VALUES (1, 100, 1, 3), (2, 100, 2, 0);";

        [Fact]
        public void ExportSed_TransfertsEtArticles_ALargeurFixeNumerotes()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "sed-" + Guid.NewGuid().ToString("N"));
            ExportComptaTests.AvecContexte(PririfenTests.Catalogue + Transfert, (ctx, b) =>
            {
                // CodeSociete SOC appears in the file names and in each record after its prefix.
                var args = new CronArgsRalvemex { ExportArticle = true, ExportTranfert = true, CodeSociete = "SOC", No_Magasin = "1", URL = new VNWURL { Path = dossier } };
                var res = new TacheRalvemex().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                // Un second passage prend les numéros suivants des compteurs.
                res = new TacheRalvemex().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);
            });
            // Two runs give ART and TRA files numbered 00001 and 00002; the names are sorted
            // because GetFiles returns them in no fixed order.
            Assert.Equal(new[] { "ARTSOC00001.txt", "ARTSOC00002.txt", "TRASOC00001.txt", "TRASOC00002.txt" }, Array.ConvertAll(Directory.GetFiles(dossier), Path.GetFileName).OrderBy(n => n));
            // The article record holds SOC, the barcode, the model code and label, and nine zeros;
            // footer F000000002 counts both lines.
            Assert.Equal(new[] { "ARTSOC  3012345678901       M10                 Pull                                    000000000", "F000000002" }, File.ReadAllLines(Path.Combine(dossier, "ARTSOC00001.txt")));
            string[] tra = File.ReadAllLines(Path.Combine(dossier, "TRASOC00001.txt"));
            // Header, one detail line and the footer.
            Assert.Equal(3, tra.Length);
            // Relu aux positions de l'importation des retours (TacheRalvemexImport).
            Assert.Equal("EOE", tra[0].Substring(0, 3));
            // Header layout: kind at 0-3, tag in 20 characters at 8-28, sending then receiving
            // store code in four digits each at 28-36 (7 then 8), and the yyyyMMdd date at 54-62.
            Assert.Equal("tag41", tra[0].Substring(8, 20).ToLower().Trim());
            Assert.Equal(DateTime.Today.ToString("yyyyMMdd"), tra[0].Substring(54, 8));
            Assert.Equal("00070008", tra[0].Substring(28, 8));
            // Detail layout: barcode in 16 characters from 35 and quantity in nine digits from 51,
            // here the 3 sent.
            Assert.Equal("3012345678901", tra[1].Substring(35, 16).Trim());
            Assert.Equal(3, Convert.ToInt32(tra[1].Substring(51, 9)));
            // Footer count 3 = header + detail + footer.
            Assert.Equal(3, Convert.ToInt32(tra[2].Substring(1, 9)));
            Directory.Delete(dossier, true);
        }
        [Fact]
        public void ImportRetourTransfert_NombreDeLignesFaux_FichierRefuseEtSignale()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "dx-" + Guid.NewGuid().ToString("N"));
            // The lines below follow the export layout: 8 + 20 + 4 + 22 puts the date at 54, and 8
            // + 20 + 7 puts the barcode at 35 and the quantity at 51.
            Directory.CreateDirectory(dossier);
            // Le pied annonce 5 lignes, le fichier en a 3 : le retour est refusé, le transfert reste tel quel.
            File.WriteAllLines(Path.Combine(dossier, "dx0001.txt"), new[] {
                "EOESOC  " + "tag41".PadRight(20) + "0007" + "0008".PadRight(22) + DateTime.Today.ToString("yyyyMMdd"),
                "EOLSOC  " + "tag41".PadRight(20) + "0000001" + "3012345678901".PadRight(16) + "000000002",
                "F000000005" });
            // A lone footer whose count matches its single line; the message must still not name
            // this file.
            File.WriteAllText(Path.Combine(dossier, "autre.txt"), "F000000001");
            ExportComptaTests.AvecContexte(PririfenTests.Catalogue + Transfert, (ctx, b) =>
            {
                var res = new TacheRalvemexImport().Execute(ctx, new CronArgsRalvemexImport { URL = new VNWURL { Path = dossier } }.ToXml(), "");
                Assert.True(res.IsError);
                // The error message begins with the refused file name followed by a space.
                Assert.StartsWith("dx0001.txt ", res.Message);
                Assert.Contains("Erreur sur le nombre de ligne du fichier", res.Message);
                Assert.DoesNotContain("autre.txt", res.Message);
                // Both transfer details keep 3 and 0, and no filecontrol row is written, so the
                // refused file is not recorded as handled.
                Assert.Equal("1:3,2:0", b.Scalaire("SELECT string_agg(no_mvtdet || ':' || qt_mvt, ',' ORDER BY no_mvtdet) FROM mvtdet"));
                // count(*) is a PostgreSQL bigint, so the expected value is a long.
                Assert.Equal(0L, b.Scalaire("SELECT count(*) FROM filecontrol"));
            });
            Directory.Delete(dossier, true);
        }
        [Fact]
        public void ImportRetourTransfert_RetourDuTagTransfereUneFois()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "dx-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            // Le logisticien renvoie 2 des 3 pièces du transfert repéré tag41 (un code inconnu en plus).
            File.WriteAllLines(Path.Combine(dossier, "dx0001.txt"), new[] {
                "EOESOC  " + "tag41".PadRight(20) + "0007" + "0008".PadRight(22) + DateTime.Today.ToString("yyyyMMdd"),
                "EOLSOC  " + "tag41".PadRight(20) + "0000001" + "3012345678901".PadRight(16) + "000000002",
                "EOLSOC  " + "tag41".PadRight(20) + "0000002" + "999".PadRight(16) + "000000001",
                "F000000004" });
            // Store 2 is added without an article row for the model, and size 20 plus article
            // prices are set before the transfer is written.
            ExportComptaTests.AvecContexte(PririfenTests.Catalogue +
                "INSERT INTO magasin (no_magasin, code_magasin, no_pays, no_societe, nom, quarantaine) VALUES (2, 8, 1, 1, 'DEPOT', 0);" +
                "INSERT INTO libtaille (no_libtaille, libelle, ordre) VALUES (20, 'M', 2);" +
                "UPDATE article SET pa = 8, pa_hc = 7, pamp = 6, pva = 20, qvs = 0;", (ctx, b) =>
            {
                // Le transfert direct du magasin 1 vers le dépôt, écrit par MetierMvt ; son émission porte le repère.
                var ligne = new MetierMvt.LigneTra { No_CritMod = "11", No_MagasinE = "1", No_MagasinR = "2", No_Collection = "1", DateTra = DateTime.Today };
                // Three units of size 20 go from store 1 to store 2 in a single line keyed l.
                ligne.Tailles.Add("2", new MetierMvt.LigneTra.CTailles(2) { Qte = 3, No_LibTaille = 20 });
                MetierMvt.ImportationTransfert(ctx, new Dictionary<string, MetierMvt.LigneTra> { { "l", ligne } }, new Dictionary<string, MetierMvt>(), "Transfert", 1,
                    MetierMvt.TypeUniversalMvt.EmissionTra, MetierMvt.PolitiqueDeSaisie.TransfertDirect);
                // Tags the sending side so that the file's tag41 refers to this transfer.
                b.Scalaire("UPDATE mvtmagasin SET tag = 'tag41' WHERE sens = -1");

                var args = new CronArgsRalvemexImport { URL = new VNWURL { Path = dossier } }.ToXml();
                var res = new TacheRalvemexImport().Execute(ctx, args, "");
                Assert.False(res.IsError, res.Message);
                // Les 2 pièces repartent du dépôt vers le magasin 1 par un nouveau transfert : sorties au dépôt, attendues au magasin.
                Assert.Equal("2,-1:2/2|1,1:2/0", b.Scalaire("SELECT string_agg(mm.no_magasin || ',' || mm.sens || ':' || d.qt_cde || '/' || d.qt_mvt, '|' ORDER BY mm.no_mvtmagasin) FROM mvtmagasin AS mm JOIN mvtlig USING (no_mvtmagasin) JOIN mvtdet AS d USING (no_mvtlig) WHERE mm.no_mvtent > (SELECT min(no_mvtent) FROM mvtent)"));
                // Store 1 had 5 and sent 3, leaving 2 with the return still pending; the depot
                // holds 3 - 2 = 1.
                Assert.Equal("2|1", b.Scalaire("SELECT stock || '|' || (SELECT stock FROM article WHERE no_magasin = 2) FROM article WHERE no_article = 100"));
                // Unknown barcode 999 is logged once and does not make the task fail.
                Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM lignelogapplicatif WHERE message LIKE '%code barres inconnue 999'"));

                // Le même fichier, noté traité, est ignoré au passage suivant.
                res = new TacheRalvemexImport().Execute(ctx, args, "");
                Assert.False(res.IsError, res.Message);
                // One filecontrol row and two mvtent rows, the original transfer and the single
                // return, so the second run added nothing.
                Assert.Equal("1|2", b.Scalaire("SELECT (SELECT count(*) FROM filecontrol) || '|' || (SELECT count(*) FROM mvtent)"));
            });
            Directory.Delete(dossier, true);
        }
        [Fact]
        public void Clients_PointsEnBons_ExportesPuisImportesDansUneAutreBase()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "ralvemex-" + Guid.NewGuid().ToString("N"));
            // One member in a client family of store 1, with a 120-point card of type 5 whose
            // barcode is 990000000017.
            ExportComptaTests.AvecContexte(PririfenTests.Catalogue +
                "INSERT INTO pays (no_pays, pays, province) VALUES (1, 'france', '');" +
                "INSERT INTO adresses (no_adresses, adresse1, adresse2, adresse3, code_postal, ville, tel1, fax, no_pays) VALUES (1, '1 rue Haute', '', '', '75001', 'paris', '', '', 1);" +
                "INSERT INTO familleclient (no_familleclient, no_adresses, date_create, no_magasin) VALUES (1, 1, '2020-01-02', 1);" +
                "INSERT INTO membre (no_membre, no_familleclient, ident, nom, prenom, tel1, tel2, sexe, jj1, mm1, aa1, mail, motdepasse, quarantaine) VALUES (1, 1, 'id1', 'dupont', 'marie', '0601020304', '', 2, 1, 4, 1980, 'marie@exemple.fr', 'abc', 0);" +
                "INSERT INTO carte (no_carte, no_membre, no_typecarte, n_point, date_emit, quarantaine) VALUES (7, 1, 5, 120, '2020-01-02', 0);" +
                "INSERT INTO code (no_code, code, type) VALUES (1001, '990000000017', 3);" +
                "INSERT INTO codecarte (no_carte, no_code) VALUES (7, 1001);", (ctx, b) =>
            {
                var res = new TacheRalvemexClient().Execute(ctx, new CronArgsRalvemexClient { URL = new VNWURL { Path = dossier } }.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                // 120 points : deux bons de 50, il en reste 20 sur la carte.
                Assert.Equal("20|2|100", b.Scalaire("SELECT (SELECT n_point FROM carte) || '|' || count(*) || '|' || sum(montant)::int FROM bon"));
                // The two voucher codes are compared in code order.
                Assert.Equal("980000000012,980000000029", b.Scalaire("SELECT string_agg(c.code, ',' ORDER BY c.code) FROM bon JOIN code c USING (no_code)"));
            });
            // This base has only the catalogue and pays 1, so the member, card and vouchers
            // checked next come from the exported folder.
            ExportComptaTests.AvecContexte(PririfenTests.Catalogue + "INSERT INTO pays (no_pays, pays, province) VALUES (1, 'france', '');", (ctx, b) =>
            {
                var res = new TacheRalvemexImportClient().Execute(ctx, new CronArgsRalvemexImportClient { URL = new VNWURL { Path = dossier }, No_Magasin = "1", No_Type_Carte = "5" }.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                // Le client, sa carte à points et ses deux bons de 50 dans la base qui les reçoit.
                Assert.Equal("dupont marie@exemple.fr|20|980000000012 50,980000000029 50", b.Scalaire("SELECT (SELECT string_agg(nom || ' ' || mail, ',') FROM membre) || '|' || (SELECT string_agg(n_point::text, ',') FROM carte) || '|' || " +
                    "(SELECT string_agg(c.code || ' ' || b.montant::int, ',' ORDER BY c.code) FROM bon b JOIN code c USING (no_code))"));
            });
            Directory.Delete(dossier, true);
        }
    }
}
