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
            return "ident1;" + Nom + ";Marie;0601020304;;2;1;2;3;4;5;6;1980;1981;1982;0;0;0;marie@exemple.fr;1234567890123;1;" +
                "1 rue Haute;;;75001;Paris;;;1;2020-01-02;;;;%nil%;2020-01-02;10.00;" + Code + ";77;" + Maj;
        }

        [Fact]
        public void ImportClients_FichierDUneAutreLicence_MembreEtCarteCrees_PuisLigneAncienneIgnoree()
        {
            string option = new SerialiseurOption(new TRemise { ActionCarte = TypeCarte.TCarteClient, EncodageDefaut = false, FormatCode = "9999" }).ToXml();
            string dossier = Path.Combine(Path.GetTempPath(), "clients-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            // Le fichier de cette licence (L1) n'est pas repris.
            File.WriteAllText(Path.Combine(dossier, "ClientPrivateL1.Txt"), Ligne("MOI", "9999000000011", "2030-01-01 00:00:00") + "\n");
            File.WriteAllText(Path.Combine(dossier, "ClientPrivateL2.Txt"), Ligne("DUPONT", "9999000000028", "2026-05-04 10:00:00") + "\n");
            ExportComptaTests.AvecContexte("INSERT INTO typecarte (no_typecarte, libelle, paramobject, quarantaine) VALUES (5, 'club', '" + option.Replace("'", "''") + "', 0);", (ctx, b) =>
            {
                ctx.RepEnvironment.Daemon.Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='L1' name='essai'></licence>");
                var args = new CronArgsImportClient { URL = new VNWURL { Path = dossier } };
                var res = new TacheImportClient().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);

                Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM membre"));
                Assert.Equal("DUPONT|1980|marie@exemple.fr|paris", b.Scalaire("SELECT m.nom || '|' || m.aa1 || '|' || m.mail || '|' || a.ville FROM membre m JOIN familleclient f USING (no_familleclient) JOIN adresses a ON a.no_adresses = f.no_adresses"));
                Assert.Equal("5|10.00|9999000000028|2026-05-04 10:00:00", b.Scalaire("SELECT ca.no_typecarte || '|' || ca.p_rem || '|' || c.code || '|' || ca.t_lastmaj FROM carte ca JOIN codecarte USING (no_carte) JOIN code c USING (no_code)"));

                // Une ligne qui n'est pas plus récente que la fiche n'y touche pas.
                File.WriteAllText(Path.Combine(dossier, "ClientPrivateL2.Txt"), Ligne("DURAND", "9999000000028", "2026-05-04 10:00:00") + "\n");
                res = new TacheImportClient().Execute(ctx, args.ToXml(), "");
                Assert.False(res.IsError, res.Message);
                Assert.Equal("DUPONT", b.Scalaire("SELECT string_agg(nom, ',') FROM membre"));
            });
            Directory.Delete(dossier, true);
        }
    }
}
