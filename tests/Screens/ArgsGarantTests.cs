/*
 * Drives the ArgsGarant settings screen through its private controls. It checks that saving gives
 * an empty string while the login is missing, then parses the saved XML into CronArgsGarant and
 * compares each value. Finally it reloads that XML into a second screen built the same way, which
 * looks up its labels in the database.
 */
using System.Reflection;
using ElneVel.LocalControls;
using galreTo;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using MelnoBex;
using RepGestionBase.Utilitaire.TacheCron;
using Velvovel;
using Xunit;

namespace Magasin.Tests.Screens
{
    /// <summary>
    /// Réglage de la synchronisation Garant (ArgsGarant) : enregistré en CronArgsGarant puis relu, et refusé sans identifiant.
    /// </summary>
    public class ArgsGarantTests
    {
        /// <summary>
        /// Payment 3, seller 5, sub-family 7 and referencer 1 are the keys chosen below. The two
        /// stores give the "1,2" list, and the referencer's libelle is read back after reload.
        /// </summary>
        private const string Donnees =
            "INSERT INTO magasin (no_magasin, code_magasin, nom, quarantaine) VALUES (1, 1, 'Lyon', 0), (2, 2, 'Paris', 0);" +
            "INSERT INTO vendeur (no_vendeur, nom) VALUES (5, 'Web');" +
            "INSERT INTO reglement (no_reglement, libelle) VALUES (3, 'Carte');" +
            "INSERT INTO sous_famille (no_sous_famille, code_rfs, libelle) VALUES (7, 'PORT', 'Port');" +
            "INSERT INTO param_referencier (no_param_referencier, libelle) VALUES (1, 'Garant');";

        /// <summary>
        /// Reads a private instance field by name. An unknown name leaves GetField null, so
        /// GetValue throws.
        /// </summary>
        private static T Champ<T>(object Objet, string Nom)
        {
            return (T)Objet.GetType().GetField(Nom, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Objet);
        }

        /// <summary>
        /// Every lookup control gets the pool, so choices and labels can be resolved against the
        /// test database.
        /// </summary>
        private static ArgsGarant Reglage(ISqlConnectionsPool Pool)
        {
            ArgsGarant g = new ArgsGarant();
            Champ<AvControl.AvMultiMag>(g, "avMultiMag1").SqlPool = Pool;
            foreach (string Nom in new[] { "avReferencier", "avReglement", "avVendeur", "avRFS" })
                Champ<AvTextBox.AvRechFile>(g, Nom).SqlPool = Pool;
            return g;
        }

        [Fact]
        public void Reglage_EnregistrePuisRelu_LoginObligatoire()
        {
            using (var b = new BaseDeTest(Cron.ExportComptaTests.SchemaMagasin() + Donnees))
            {
                var pool = new SqlConnectionsPool(b.ConnectionString);
                using (ArgsGarant g = Reglage(pool))
                {
                    // Un réglage vide prend tous les magasins.
                    g.LoadFromString("");
                    Champ<VTextBox>(g, "vAdresse").Text = "https://garant.example";
                    Champ<VTextBox>(g, "vPW").Text = "secret";
                    Champ<VTextBox>(g, "vCode_ad").Text = "A42";
                    Champ<AvTextBox.AvRechFile>(g, "avReferencier").Choix = "1";
                    Champ<AvTextBox.AvRechFile>(g, "avReglement").ChoixNo = 3;
                    Champ<AvTextBox.AvRechFile>(g, "avVendeur").ChoixNo = 5;
                    Champ<AvTextBox.AvRechFile>(g, "avRFS").ChoixNo = 7;
                    SendWorkControl envoi = Champ<SendWorkControl>(g, "sendWorkControl1");
                    // The FILE method with this path becomes the "file" protocol and the path of
                    // the parsed URL.
                    envoi.SelectedMethod = SendWorkMethods.FILE;
                    envoi.FilePath = "/srv/garant";
                    // Sans identifiant, rien n'est enregistré.
                    Assert.Equal("", g.SaveToString());

                    Champ<VTextBox>(g, "vLogin").Text = "magasin";
                    CronArgsGarant a = CronArgsGarant.LoadFromXML(g.SaveToString());
                    // The expected order is protocol, path, login, adherent code, referencer,
                    // payment, seller and port. The RFS choice 7 ends up in No_Port, and the empty
                    // setting gives stores 1 and 2.
                    Assert.Equal("file|/srv/garant|magasin|A42|1|3|5|7|1,2", string.Join("|", a.URL.Protocol, a.URL.Path, a.AdherentSync.UserName, a.AdherentSync.Code_Adherent,
                        a.AdherentSync.No_Param_Referencier, a.AdherentSync.No_Reglement, a.AdherentSync.No_Vendeur, a.AdherentSync.No_Port, string.Join(",", a.AdherentSync.Magasins)));

                    using (ArgsGarant relu = Reglage(pool))
                    {
                        // The round trip through ToXml must restore the send method, the path and
                        // the referencer label fetched from the database.
                        relu.LoadFromString(a.ToXml());
                        Assert.Equal(SendWorkMethods.FILE, Champ<SendWorkControl>(relu, "sendWorkControl1").SelectedMethod);
                        Assert.Equal("/srv/garant", Champ<SendWorkControl>(relu, "sendWorkControl1").FilePath);
                        Assert.Equal("Garant", Champ<AvTextBox.AvRechFile>(relu, "avReferencier").Text);
                    }
                }
            }
        }
    }
}
