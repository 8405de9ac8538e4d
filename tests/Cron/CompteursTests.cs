using System;
using System.IO;
using melnoZo;
using melnoZo.GestionCompter;
using NetworkLayer.Utilitaires;
using Xunit;

namespace Magasin.Tests.Cron
{
    public class CompteursTests
    {
        [Fact]
        public void CompteurFichier_PassagesEcritsParHeure_LigneExistanteMiseAJour_SourceSupprimee()
        {
            string dossier = Path.Combine(Path.GetTempPath(), "compteur-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dossier);
            File.WriteAllText(Path.Combine(dossier, "Comptage1.txt"), "05/03/2026;10:00;1;12\n05/03/2026;10:00;2;4\nligne abimee\n05/03/2026;11:00;1;7\n");
            File.WriteAllText(Path.Combine(dossier, "autre.csv"), "05/03/2026;12:00;1;99\n");
            // La ligne du capteur 1 de 10 h existe déjà : elle est mise à jour, pas doublée.
            ExportComptaTests.AvecContexte("INSERT INTO compterpassage (heure, date, idcapteur, passage, no_magasin, idmachine) VALUES ('2026-03-05 10:00', '2026-03-05', 1, 3, 1, '3');", (ctx, b) =>
            {
                TypeCompters.BuildinCompter();
                var option = new OptionCompter { Nom = "Fichier", IdMachine = 3, No_Magasin = "1", NameFiles = "comptage*.txt", URL = new VNWURL { Path = dossier }, DeleteServeur = true };
                option.OptionsCapteurs.Add(new OptionCompter.OptionCapteur { IdCapteur = 2, Sens = TSens.Sortie });
                var res = new TacheCompter().Execute(ctx, new CronArgsCompter { OptionCompter = option }.ToXml(), "");

                // La ligne illisible est notée au journal (information), les autres sont écrites.
                Assert.False(res.IsError, res.Message);
                Assert.Equal(1L, b.Scalaire("SELECT count(*) FROM lignelogapplicatif WHERE message LIKE 'comptage1.txt ligne 3 illisible%'"));
                Assert.Equal("1 10 12|1 11 7|2 10 -4", b.Scalaire("SELECT string_agg(idcapteur || ' ' || extract(hour FROM heure) || ' ' || passage, '|' ORDER BY idcapteur, heure) FROM compterpassage WHERE no_magasin = 1 AND idmachine = '3'"));
                Assert.Equal(new[] { "autre.csv" }, Array.ConvertAll(Directory.GetFiles(dossier), Path.GetFileName));
            });
            Directory.Delete(dossier, true);
        }
    }
}
