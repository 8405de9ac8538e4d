/*
 * Runs three store-exchange cron tasks against a shared seed catalogue: a sales import from
 * semicolon files, a sales and store export into a zip, and a loyalty client import from per-store
 * CSV files. Each test uses its own temporary folder and runs the task on a database seeded
 * through ExportComptaTests.AvecContexte. It then reads results back with single-value SQL
 * queries. Store mappings tie database store 1 to an external code, BOU01 or 12345, and only data
 * carrying the mapped code is expected to take effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using NetworkLayer.Utilitaires;
using obraVel;
using Xunit;

namespace Magasin.Tests.Cron
{
    public class PririfenTests
    {
        /// <summary>
        /// Seed shared with the Ralvemex tests: store 1 with code 7, a 20 percent tax, sub-family
        /// 5, model M10 with criterion 11, and barcode 3012345678901 bound to article 100 with 5 in
        /// stock. It also adds payment 3 with type_reg rg, on which the sales import books its
        /// payments.
        /// </summary>
        internal const string Catalogue =
            "INSERT INTO magasin (no_magasin, code_magasin, no_pays, no_societe, nom, quarantaine) VALUES (1, 7, 1, 1, 'MAG', 0);" +
            "INSERT INTO groupe_taxe (no_groupe_taxe, libelle) VALUES (1, 'TVA');" +
            "INSERT INTO taxe (no_taxe, no_groupe_taxe, no_pays, ordre, quarantaine) VALUES (1, 1, 1, 1, 0);" +
            "INSERT INTO tauxtaxe (no_taxe, date, date_debut, date_fin, taux, quarantaine) VALUES (1, '2000-01-01', '2000-01-01', '2100-01-01', 20, 0);" +
            "INSERT INTO sous_famille (no_sous_famille, libelle, no_groupe_taxe, quarantaine) VALUES (5, 'DIVERS', 1, 0);" +
            "INSERT INTO modele (no_modele, code_modele, libelle, no_groupe_taxe, no_sous_famille, quarantaine) VALUES (10, 'M10', 'Pull', 1, 5, 0);" +
            "INSERT INTO critmod (no_critmod, libelle, no_modele, quarantaine) VALUES (11, 'Rouge', 10, 0);" +
            "INSERT INTO code (no_code, code, type) VALUES (30, '3012345678901', 1);" +
            "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (30, 11, 20);" +
            "INSERT INTO article (no_article, no_critmod, no_libtaille, no_magasin, stock, qvt, quarantaine) VALUES (100, 11, 20, 1, 5, 0, 0);" +
            "INSERT INTO reglement (no_reglement, libelle, libellecourt, type_reg, quarantaine) VALUES (3, 'Règlement importé', 'RG', 'rg', 0);";

        [Fact]
        public void ImportVentes_FichierMvtstyleco_DebitsEcritsEtEquilibres()
        {
            // The GUID in N format adds 32 hex digits, so each run gets its own folder.
            string dossier = Path.Combine(Path.GetTempPath(), "vte-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            // magasin ; type ; débit ; date ; ; code ; quantité (signe inversé) ; prix unitaire ; remise
            File.WriteAllText(Path.Combine(dossier, "mvtstyleco0503.txt"),
                "x;BOU01;a;VTE;12;20260305;x;3012345678901;-2;10.00;.00\n" +
                "x;BOU01;a;VTE;12;20260305;x;;-1;5.00;1.00\n" +
                "x;BOU01;a;stk;13;20260305;x;3012345678901;-9;10.00;.00\n" +
                "x;BOU01;a;VTE;14;20260305;x;9999999999999;1;7.00;.00\n");
            ExportComptaTests.AvecContexte(Catalogue, (ctx, b) =>
            {
                ctx.RepEnvironment.Daemon.Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='L1' name='essai'></licence>");
                // No_Sous_Famille 5 receives lines without a known barcode. Suppression is checked
                // at the end by an empty folder.
                var args = new CronArgsVte { URL = new VNWURL { Path = dossier }, No_Sous_Famille = "5", Suppression = true, ForceMAJ = true,
                    MappingMagasin = new List<CronArgsPririfen.MapMagasin> { new CronArgsPririfen.MapMagasin { No_Magasin = "1", Mapping = "BOU01" } } };
                var res = new TacheVte().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);

                Assert.Equal("1|0|2026-03-05", b.Scalaire("SELECT no_magasin || '|' || caisse || '|' || date_vte FROM entvte"));
                // Deux débits (la ligne de stock est ignorée) ; un code inconnu passe sur la sous-famille.
                Assert.Equal("16384:3012345678901 2 20.00,5 1 4.00|32768:5 -1 -7.00", b.Scalaire(
                    "SELECT string_agg(d, '|' ORDER BY d) FROM (SELECT l.n_debit || ':' || string_agg(COALESCE(dv.code, dv.no_sous_famille::text) || ' ' || dv.qt_vte || ' ' || dv.pvt::numeric(10,2), ',' ORDER BY dv.no_detvte) AS d " +
                    "FROM ligvte l JOIN detvte dv USING (no_ligvte) GROUP BY l.n_debit) x"));
                // Each debit's payment on type 3 equals its detail total: 20.00 + 4.00 = 24.00 for
                // ticket 12 and -7.00 for ticket 14, listed in debit order.
                Assert.Equal("24.00|-7.00", b.Scalaire("SELECT string_agg(m.rg::numeric(10,2)::text, '|' ORDER BY l.n_debit) FROM modreg m JOIN ligvte l USING (no_ligvte) WHERE m.no_reglement = 3"));
                Assert.Empty(Directory.GetFiles(dossier));
            });
            Directory.Delete(dossier, true);
        }
        [Fact]
        public void ExportVentes_LignesZDuDebitEtFichierMagasin()
        {
            // The folder is not created here, so the export must create it or Directory.GetFiles
            // below throws.
            string dossier = Path.Combine(Path.GetTempPath(), "pririfen-" + Guid.NewGuid().ToString("N"));
            // Adds a second barcode for criterion 11, seller code 12, cash payment type ES, and
            // one debit on store 1, register 2: 2 x 10 sold for 18 and paid 18 in cash.
            ExportComptaTests.AvecContexte(Catalogue +
                "INSERT INTO code (no_code, code, type) VALUES (31, '3251110000001', 1);" +
                "INSERT INTO critcode (no_code, no_critmod, no_libtaille) VALUES (31, 11, 20);" +
                "INSERT INTO vendeur (no_vendeur, code_vendeur, quarantaine) VALUES (4, 12, 0);" +
                "INSERT INTO reglement (no_reglement, libellecourt, type_reg, quarantaine) VALUES (6, 'ES', 'ES', 0);" +
                "INSERT INTO entvte (no_entvte, no_magasin, caisse, date_vte) VALUES (1, 1, 2, '2026-03-04');" +
                "INSERT INTO ligvte (no_ligvte, no_entvte, n_debit, no_vendeur) VALUES (1, 1, 16385, 4);" +
                "INSERT INTO detvte (no_detvte, no_ligvte, no_article, no_sous_famille, pvt, qt_vte, pv, heure, quarantaine) VALUES (1, 1, 100, 5, 18, 2, 10, '2026-03-04 10:30', 0);" +
                "INSERT INTO modreg (no_modreg, no_ligvte, no_reglement, rg, quarantaine) VALUES (1, 1, 6, 18, 0);", (ctx, b) =>
            {
                var args = new CronArgsPririfen { No_Fournisseur = "3", ExportMagasin = true, ExportVente = true, Date = "05/03/2026", URL = new VNWURL { Path = dossier },
                    ListeMagasin = new List<string> { "1" }, MappingMagasin = new List<CronArgsPririfen.MapMagasin> { new CronArgsPririfen.MapMagasin { No_Magasin = "1", Mapping = "BOU01" } } };
                var res = new TachePririfen().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);

                // Assert.Single requires the export to leave exactly one file, which is opened as
                // a zip.
                using (var zip = new ZipFile(Assert.Single(Directory.GetFiles(dossier))))
                {
                    // Returns the lines of the first entry whose name starts with the prefix,
                    // trimming trailing whitespace before splitting on \n. With no such entry it
                    // returns null, and Array.ConvertAll then throws.
                    Func<string, string[]> lire = debut =>
                    {
                        foreach (ZipEntry e in zip)
                            if (e.Name.StartsWith(debut))
                                using (var r = new StreamReader(zip.GetInputStream(e))) return r.ReadToEnd().TrimEnd().Split('\n');
                        return null;
                    };
                    // Each line loses a trailing \r, so CRLF and LF output both match; the store
                    // line joins the mapped code BOU01 with the store name.
                    Assert.Equal(new[] { "BOU01;MAG" }, Array.ConvertAll(lire("Magasin"), l => l.TrimEnd('\r')));
                    string[] ventes = Array.ConvertAll(lire("VTEFIDBOU01"), l => l.TrimEnd('\r'));
                    // Article, règlement en espèces, puis la remise (2 x 10 - 18) qui équilibre le débit.
                    string debut = "Z 012 0000  03041030120000000000000";
                    // The article line carries the second barcode, quantity 00002 and unit price
                    // 10 as 00001000. The cash line carries 18 as 00001800, and the discount line
                    // carries 2 as 00000200. Amounts are eight digits in hundredths.
                    Assert.Equal(new[] {
                        debut + "3251110000001" + "00002" + "00001000" + new string(' ', 20) + "0001000001Z",
                        debut + "ESPECE       " + "00000" + "00001800" + "0000000000000 1" + new string(' ', 5) + "0001000001Z",
                        debut + "REMISE F     " + "00000" + "00000200" + "0000000000000 F" + new string(' ', 5) + "0001000001Z" }, ventes);
                }
            });
            Directory.Delete(dossier, true);
        }
        [Fact]
        public void ImportClients_FichierDuMagasin_MembreCreePuisPointsMisAJour()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "pririfen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            string entete = "x;carte;civilite;nom;prenom;naissance;adresse1;adresse2;cp;ville;a;b;c;points\n";
            // The card is given with leading zeros and the birth year with two digits; the assert
            // below expects 990000000017 and 1985.
            File.WriteAllText(Path.Combine(dossier, "client12345_0305.csv"), entete + "x;000990000000017;MME;Durand;Anne;12/04/85;2 rue Basse;;69001;Lyon;;;;40\n");
            // Client99999 has no mapping, so this file must create no member.
            File.WriteAllText(Path.Combine(dossier, "client99999_0305.csv"), entete + "x;000990000000024;MR;Autre;Paul;01/01/1970;;;;;;;;5\n");
            var args = new CronArgsPririfenClient { URL = new VNWURL { Path = dossier },
                MappingMagasin = new List<CronArgsPririfen.MapMagasin> { new CronArgsPririfen.MapMagasin { No_Magasin = "1", Mapping = "12345" } } };
            ExportComptaTests.AvecContexte(PririfenTests.Catalogue, (ctx, b) =>
            {
                // A licence parsed from a minimal XML string is set on the daemon before the task
                // runs.
                ctx.RepEnvironment.Daemon.Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='L1' name='essai'></licence>");
                var res = new TachePririfenClient().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                // Seul le fichier du magasin 12345 est lu ; la carte reçoit le type par défaut et les points.
                Assert.Equal("Durand Anne mme 12/4/1985 1|990000000017 16384 40", b.Scalaire(
                    "SELECT (SELECT string_agg(m.nom || ' ' || m.prenom || ' ' || m.ident || ' ' || m.jj1 || '/' || m.mm1 || '/' || m.aa1 || ' ' || f.no_magasin, ',') FROM membre m JOIN familleclient f USING (no_familleclient)) || '|' || " +
                    "(SELECT string_agg(co.code || ' ' || c.no_typecarte || ' ' || c.n_point, ',') FROM carte c JOIN codecarte USING (no_carte) JOIN code co USING (no_code))"));

                // Le même client relu : ses points sont mis à jour, pas de second membre.
                File.WriteAllText(Path.Combine(dossier, "client12345_0306.csv"), entete + "x;990000000017;MME;Durand;Anne;12/04/85;2 rue Basse;;69001;Lyon;;;;75\n");
                // Deleting the first file leaves only the new one to read; it names the same card
                // without leading zeros and must still match the existing member.
                File.Delete(Path.Combine(dossier, "client12345_0305.csv"));
                res = new TachePririfenClient().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                // Member count 1 and 75 points: the existing card took the new total.
                Assert.Equal("1|75", b.Scalaire("SELECT (SELECT count(*) FROM membre) || '|' || (SELECT string_agg(n_point::text, ',') FROM carte)"));
            });
            Directory.Delete(dossier, true);
        }
    }
}
