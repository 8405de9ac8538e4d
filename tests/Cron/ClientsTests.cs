/*
 * Runs the client import and export cron tasks on a test database from
 * ExportComptaTests.AvecContexte. The exchange format is ClientPrivate<licence>.Txt, made of
 * semicolon-separated lines holding the member, the address, the card fields and an update time.
 * Import skips the running licence's file, creates members and cards from the other files, and
 * leaves records alone when a line is not newer. Export writes one zipped file named after the
 * running licence, holding only cards that fit the supported format.
 */
using System;
using System.IO;
using global::torbeZo;
using melbeRia;
using NetworkLayer.Utilitaires;
using Xunit;

namespace Magasin.Tests.Cron
{
    public class ClientsTests
    {
        // Une ligne ClientPrivate : fiche, adresse, puis les cartes (validité, émission, remise, codes, numéros) et la date de mise à jour.
        private static string Ligne(string Nom, string Code, string Maj)
        {
            // Only the name, the card code and the final update time change between calls; the
            // fixed fields hold values that the import assertions check: birth year 1980, mail,
            // city Paris and rebate 10.00.
            return "ident1;" + Nom + ";Marie;0601020304;;2;1;2;3;4;5;6;1980;1981;1982;0;0;0;marie@exemple.fr;1234567890123;1;" +
                "1 rue Haute;;;75001;Paris;;;1;2020-01-02;;;;%nil%;2020-01-02;10.00;" + Code + ";77;" + Maj;
        }

        [Fact]
        public void ImportClients_FichierDUneAutreLicence_MembreEtCarteCrees_PuisLigneAncienneIgnoree()
        {
            // Card type 5 uses code format 9999, which is also the prefix of both test card codes.
            string option = new SerialiseurOption(new TRemise { ActionCarte = TypeCarte.TCarteClient, EncodageDefaut = false, FormatCode = "9999" }).ToXml();
            string dossier = Path.Combine(Path.GetTempPath(), "clients-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            // Le fichier de cette licence (L1) n'est pas repris.
            File.WriteAllText(Path.Combine(dossier, "ClientPrivateL1.Txt"), Ligne("MOI", "9999000000011", "2030-01-01 00:00:00") + "\n");
            File.WriteAllText(Path.Combine(dossier, "ClientPrivateL2.Txt"), Ligne("DUPONT", "9999000000028", "2026-05-04 10:00:00") + "\n");
            // The option XML goes into a SQL literal, so its single quotes are doubled.
            ExportComptaTests.AvecContexte("INSERT INTO typecarte (no_typecarte, libelle, paramobject, quarantaine) VALUES (5, 'club', '" + option.Replace("'", "''") + "', 0);", (ctx, b) =>
            {
                // The running licence is L1, so only ClientPrivateL2.Txt is read and the MOI line
                // never becomes a member.
                ctx.RepEnvironment.Daemon.Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='L1' name='essai'></licence>");
                var args = new CronArgsImportClient { URL = new VNWURL { Path = dossier } };
                var res = new TacheImportClient().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);

                Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM membre"));
                // The city arrives as Paris and is stored as paris.
                Assert.Equal("DUPONT|1980|marie@exemple.fr|paris", b.Scalaire("SELECT m.nom || '|' || m.aa1 || '|' || m.mail || '|' || a.ville FROM membre m JOIN familleclient f USING (no_familleclient) JOIN adresses a ON a.no_adresses = f.no_adresses"));
                // Le code de la carte importée est de type 3 (ARTICLE), un code de carte de fidélité.
                Assert.Equal("5|10.00|9999000000028:3|2026-05-04 10:00:00", b.Scalaire("SELECT ca.no_typecarte || '|' || ca.p_rem || '|' || c.code || ':' || c.type || '|' || ca.t_lastmaj FROM carte ca JOIN codecarte USING (no_carte) JOIN code c USING (no_code)"));

                // Une ligne qui n'est pas plus récente que la fiche n'y touche pas.
                File.WriteAllText(Path.Combine(dossier, "ClientPrivateL2.Txt"), Ligne("DURAND", "9999000000028", "2026-05-04 10:00:00") + "\n");
                // This run has the same update time as the stored record, so an equal time does
                // not count as newer and DURAND does not replace DUPONT.
                res = new TacheImportClient().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                Assert.Equal("DUPONT", b.Scalaire("SELECT string_agg(nom, ',') FROM membre"));
            });
            Directory.Delete(dossier, true);
        }
        [Fact]
        public void ExportClients_CartesDuFormatSupporte_FichierDeCetteLicence()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "clients-" + Guid.NewGuid().ToString("N"));
            // One member with two type 5 cards: card 7 with code 9999000000028 and card 8 with
            // code 1234000000028; only card 7 appears in the output.
            ExportComptaTests.AvecContexte(
                "INSERT INTO adresses (no_adresses, adresse1, adresse2, adresse3, code_postal, ville, tel1, fax, no_pays, t_lastmaj) VALUES (1, '1 rue Haute', '', '', '75001', 'paris', '', '', 1, '2026-05-01');" +
                "INSERT INTO familleclient (no_familleclient, no_adresses, date_create, t_lastmaj) VALUES (1, 1, '2020-01-02', '2026-05-01');" +
                "INSERT INTO membre (no_membre, no_familleclient, ident, nom, prenom, tel1, tel2, sexe, jj1, jj2, jj3, mm1, mm2, mm3, aa1, aa2, aa3, crit1, crit2, crit3, mail, motdepasse, flag, quarantaine, t_lastmaj) " +
                "VALUES (1, 1, 'id1', 'DUPONT; fils', 'Marie', '0601020304', '', 2, 1, 2, 3, 4, 5, 6, 1980, 1981, 1982, 0, 0, 0, 'marie@exemple.fr', 'abc', 1, 0, '2026-05-04 10:00:00');" +
                "INSERT INTO carte (no_carte, no_membre, no_typecarte, p_rem, date_emit, quarantaine, t_lastmaj) VALUES (7, 1, 5, 10, '2020-01-02', 0, '2026-05-01'), (8, 1, 5, 0, '2020-01-02', 0, '2026-05-01');" +
                "INSERT INTO code (no_code, code, type) VALUES (1, '9999000000028', 3), (2, '1234000000028', 3);" +
                "INSERT INTO codecarte (no_carte, no_code) VALUES (7, 1), (8, 2);", (ctx, b) =>
            {
                ctx.RepEnvironment.Daemon.Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='L1' name='essai'></licence>");
                ctx.RepEnvironment.Daemon.Config.ZonePath = dossier;
                var res = new TacheExportClient().Execute(ctx, new CronArgsExportClient { URL = new VNWURL { Path = dossier } }.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                string[] lignes;
                // Le fichier part compressé (ClientPrivateL1.zip), comme l'importation des autres licences le relit.
                using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(Assert.Single(Directory.GetFiles(dossier, "ClientPrivateL1.zip"))))
                using (var r = new StreamReader(zip.GetInputStream(zip.GetEntry("ClientPrivateL1.Txt"))))
                    lignes = r.ReadToEnd().TrimEnd().Split('\n');
                // The semicolon in 'DUPONT; fils' becomes a comma, which keeps the field count.
                // The password abc fills the field the import line fills with 1234567890123, and
                // the rebate is written as 10. Card number 7 takes the place of 77, and the final
                // time is the member's 2026-05-04 10:00:00, not the card's.
                Assert.Equal(new[] { "id1;DUPONT, fils;Marie;0601020304;;2;1;2;3;4;5;6;1980;1981;1982;0;0;0;marie@exemple.fr;abc;1;" +
                    "1 rue Haute;;;75001;paris;;;1;2020-01-02;;;;%nil%;2020-01-02;10;9999000000028;7;2026-05-04 10:00:00" }, lignes);
            });
            Directory.Delete(dossier, true);
        }
    }
}
