/*
 * Exercises the IPS exchange against a ServeurIPS on a free local port: a queued member request
 * pulled into the database, a batch refused when signed with another key, model and article
 * revisions pushed with deletions, and the main service finding its sites in the database on its
 * own. Ecouter seeds shop 1 and site 2, queues one batch, starts an ipsPopFromServer, polls until
 * the caller's condition holds or 20 s pass, stops processing and the listener, then hands the
 * server and test database to the caller's assertions. The last test works in the database named
 * by MAGASIN_DB, tags its rows with 9032 and deletes them in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NetworkLayer.Utilitaires;
using Npgsql;
using RepClient;
using sydaZo.GestionSites;
using Stubs.IPS;
using sydaZo.Importation.Requests;
using sydaZo.IPSIO;
using Xunit;

namespace Magasin.Tests.sydaZo
{
    public class IPSTests
    {
        /// <summary>
        /// Le service écoute le site IPS 2 (magasin 1) signé de la clé donnée ; le site garde la création d'un client.
        /// Rend le stand-in une fois l'écoute arrêtée (dès que Fini le dit, 20 s au plus).
        /// </summary>
        private static void Ecouter(string Cle, Func<ServeurIPS, bool> Fini, Action<ServeurIPS, Magasin.Tests.RepGestionSQL.BaseDeTest> Verifier)
        {
            // Site 2 is tied to shop 1, which is why a pulled member lands in a family of shop 1;
            // b is the test database the caller's assertions query.
            Cron.ExportComptaTests.AvecContexte("INSERT INTO magasin (no_magasin, code_magasin, quarantaine) VALUES (1, 7, 0);" +
                "INSERT INTO si_site (no_si_site, no_magasin, quarantaine, main_domain_name) VALUES (2, 1, 0, 'ips.example');", (ctx, b) =>
            {
                var daemon = ctx.RepEnvironment.Daemon;
                // The licence id L1 and the site's AuthID A1 are the same values the server is
                // built with below, alongside the key "cle".
                daemon.Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='L1'></licence>");
                using (var serveur = new ServeurIPS(Magasin.Tests.PortLibre.Donner(), "cle", "L1", "A1"))
                {
                    var msg = new SOAPMsg();
                    msg.Requests.Add(new SOAPRequestMembre { Nom = "Durand", Prenom = "Ana", Mail = "ana@example.org" });
                    // One batch with a single member request, serialized by ToXml, is queued
                    // before the listener starts, so the first pull can find it.
                    serveur.Lots.Add(msg.ToXml());
                    serveur.Ferme = true;
                    // SignImportKey is the only value that differs between callers; NoSiSite 2
                    // matches the seeded si_site row.
                    var site = new ipsSite(daemon) { URL = serveur.Url, SignImportKey = Cle, AuthID = "A1", NoSiSite = "2", InternalName = "ips", SiteName = "Boutique" };
                    var ecoute = new ipsPopFromServer(daemon, site);
                    ecoute.Start();
                    // Polling ends on the caller's condition or after 20000 ms; a timeout does not
                    // fail by itself, and the assertions in Verifier decide.
                    var chrono = Stopwatch.StartNew();
                    while (!Fini(serveur) && chrono.ElapsedMilliseconds < 20000) Thread.Sleep(100);
                    // Both stops come before Verifier, so the assertions run once the listener has
                    // been stopped.
                    daemon.StopGeneralTraitment();
                    ecoute.Stop();
                    Verifier(serveur, b);
                }
            });
        }

        [Fact]
        public void DemandeDuSite_ImporteePuisConfirmee()
        {
            // Waits for a first confirmation; exactly one batch, "L0", must be confirmed and none
            // left queued.
            Ecouter("cle", s => s.Confirmes.Count > 0, (serveur, b) =>
            {
                Assert.Equal("L0", Assert.Single(serveur.Confirmes));
                Assert.Empty(serveur.Lots);
                // Le client devient un membre, dans une famille du magasin du site.
                Assert.Equal("Durand|ana@example.org|1", b.Scalaire("SELECT m.nom || '|' || m.mail || '|' || f.no_magasin FROM membre AS m JOIN familleclient AS f USING (no_familleclient)"));
            });
        }

        [Fact]
        public void JetonFaux_RienNestImporte()
        {
            // Signed with "autre" while the server was built with "cle": the wait ends on a
            // "refus" journal entry, and the journal must hold no "pop" entry, the batch must
            // still be queued and no member row may exist.
            Ecouter("autre", s => s.Journal.Contains("refus"), (serveur, b) =>
            {
                Assert.DoesNotContain("pop", serveur.Journal);
                Assert.Single(serveur.Lots);
                Assert.Equal(0L, b.Scalaire("SELECT count(*) FROM membre"));
            });
        }

        /// <summary>
        /// Un nouvel envoi au site (service redémarré) relit ses révisions : ce qu'il a reçu ne repart pas ; le modèle
        /// retiré du site (si_critmod.published 0) et son article partent en suppressions.
        /// </summary>
        [Fact]
        public void Envoi_DepuisLesRevisionsDuSite_RetraitEnSuppression()
        {
            // Models 5 and 6 each have one critmod (10, 11) published on site 2 with the same
            // modification time, and one article each (20, 21) in shop 1.
            Cron.ExportComptaTests.AvecContexte("INSERT INTO magasin (no_magasin, code_magasin, quarantaine) VALUES (1, 7, 0);" +
                "INSERT INTO si_site (no_si_site, no_magasin, quarantaine, main_domain_name) VALUES (2, 1, 0, 'ips.example');" +
                "INSERT INTO modele (no_modele, code_modele, libelle, quarantaine) VALUES (5, 'R1', 'Robe', 0), (6, 'J1', 'Jupe', 0);" +
                "INSERT INTO critmod (no_critmod, no_modele, libelle, quarantaine) VALUES (10, 5, '', 0), (11, 6, '', 0);" +
                "INSERT INTO si_critmod (no_critmod, no_si_site, published, t_lastmodif) VALUES (10, 2, 1, '2026-01-01 10:00:00.123456'), (11, 2, 1, '2026-01-01 10:00:00.123456');" +
                "INSERT INTO article (no_article, no_critmod, no_magasin, stock, pva, quarantaine) VALUES (20, 10, 1, 1, 10, 0), (21, 11, 1, 2, 20, 0);", (ctx, b) =>
            {
                var daemon = ctx.RepEnvironment.Daemon;
                daemon.Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='L1'></licence>");
                using (var serveur = new ServeurIPS(Magasin.Tests.PortLibre.Donner(), "cle", "L1", "A1"))
                {
                    // Each call builds a new ipsPushToServer for site 2 in shop 1, as a restarted
                    // service would, and waits until the server's cumulative push count reaches n,
                    // or 20 s.
                    Action<int> Envoyer = n =>
                    {
                        var envoi = new ipsPushToServer(daemon, new ipsSite(daemon) { URL = serveur.Url, SignImportKey = "cle", AuthID = "A1", NoSiSite = "2", NoMagasin = "1", InternalName = "ips", SiteName = "Boutique" });
                        envoi.Start();
                        var chrono = Stopwatch.StartNew();
                        while (serveur.Pousses.Count < n && chrono.ElapsedMilliseconds < 20000) Thread.Sleep(100);
                        daemon.StopGeneralTraitment();
                        envoi.Stop();
                    };
                    Envoyer(2);
                    Assert.Contains("<no_critmod>10</no_critmod>", serveur.Pousses[0]);
                    Assert.Contains("<no_critmod>11</no_critmod>", serveur.Pousses[0]);
                    // Critmod 11 is unpublished with a later modification time, the change the
                    // second run must turn into deletions.
                    b.Scalaire("UPDATE si_critmod SET published = 0, t_lastmodif = '2026-02-01' WHERE no_critmod = 11");
                    // Waiting for a total of 4 means two more pushes; the exact count of 4 shows
                    // the second run resent nothing already received.
                    Envoyer(4);
                    Assert.Equal(4, serveur.Pousses.Count);
                    // Pushes 2 and 3 carry no modifications: the models push deletes critmod 11
                    // and the articles push deletes article 21, the article of that critmod.
                    Assert.Equal("<Push Pousseur=\"modeles\"><Modifications /><Suppressions><Ligne><no_critmod>11</no_critmod></Ligne></Suppressions></Push>", serveur.Pousses[2]);
                    Assert.Equal("<Push Pousseur=\"articles\"><Modifications /><Suppressions><Ligne><no_article>21</no_article></Ligne></Suppressions></Push>", serveur.Pousses[3]);
                }
            });
        }

        /// <summary>
        /// Le service principal démarré sur une base qui tient un site iCatalog (si_site.config : son adresse, sa clé)
        /// écoute ce site de lui-même : la demande déposée sur le site (en texte, comme une visite) devient un membre dès
        /// la première écoute, le lot est confirmé ; il pousse au site le modèle publié et son article (stock, prix) ;
        /// l'arrêt du service arrête l'écoute et l'envoi.
        /// </summary>
        [Fact]
        public void ServiceDemarre_EcouteLesSitesDeLaBase()
        {
            // A fresh GUID in the mail lets the final lookup find only the member this run created
            // in a shared database.
            string Base = Environment.GetEnvironmentVariable("MAGASIN_DB"), Mail = Guid.NewGuid().ToString("N") + "@example.org";
            // Each call opens its own connection, runs the statements as one command, and disposes
            // both.
            Action<string> Sql = s => { using (var c = new NpgsqlConnection(Base)) using (var cmd = new NpgsqlCommand(s, c)) { c.Open(); cmd.ExecuteNonQuery(); } };
            var Db = new NpgsqlConnectionStringBuilder(Base);
            var Config = new RepConfig { ListenAddress = "127.0.0.1", ListenPort = 0, NoMagasin = "1", NUR = 1, IsMasterRep = true };
            // The service's SQL address is rebuilt from the connection string's parts; a missing
            // password becomes an empty string.
            Config.SQLServerURL = new VNWURL { Host = Db.Host, Port = (ushort)Db.Port, User = Db.Username, Password = Db.Password ?? "", Path = Db.Database };
            var Service = new global::RepDaemon.RepDaemon(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "repdconf.xml"), Config);
            Service.Daemon.Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='L1'></licence>");
            using (var serveur = new ServeurIPS(Magasin.Tests.PortLibre.Donner(), "cle", "L1", "A1"))
            {
                // The member request is posted as raw XML to the server's "lot" path before the
                // service starts, as a visit to the site would; xsi:type selects
                // SOAPRequestMembre.
                using (var visite = new System.Net.WebClient())
                    visite.UploadString(serveur.Url + "lot", "<SOAPMsg xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><Requests>" +
                        "<SOAPRequest xsi:type=\"SOAPRequestMembre\"><Nom>Durand</Nom><Prenom>Ana</Prenom><Mail>" + Mail + "</Mail></SOAPRequest></Requests></SOAPMsg>");
                serveur.Ferme = true;
                Service.AppliquerSchema();
                // Every row uses 9032 so the finally block can delete exactly these rows; the
                // site's config is SiteExtendedConfig XML pointing at the server, with quotes
                // doubled for the SQL literal.
                Sql("INSERT INTO magasin (no_magasin, code_magasin, quarantaine) VALUES (9032, 9032, 1);" +
                    "INSERT INTO si_site (no_si_site, no_magasin, quarantaine, main_domain_name, config) VALUES (9032, 9032, 0, 'ips.example', '" +
                    new SiteExtendedConfig { URL = serveur.Url, SignImportKey = "cle", AuthID = "A1" }.ToXml().Replace("'", "''") + "');" +
                    "INSERT INTO modele (no_modele, code_modele, libelle, quarantaine) VALUES (9032, 'M9032', 'Robe', 0);" +
                    "INSERT INTO critmod (no_critmod, no_modele, libelle, quarantaine) VALUES (9032, 9032, 'Rouge', 0);" +
                    "INSERT INTO si_critmod (no_critmod, no_si_site, published, t_lastmodif) VALUES (9032, 9032, 1, now());" +
                    "INSERT INTO article (no_article, no_critmod, no_magasin, stock, pva, quarantaine) VALUES (9032, 9032, 9032, 4, 19.90, 0);");
                try
                {
                    Assert.True(Service.Start(), Convert.ToString(Service.LastStartError));
                    // Waits for one confirmation and at least two pushes, or 20 s.
                    var chrono = Stopwatch.StartNew();
                    while ((serveur.Confirmes.Count == 0 || serveur.Pousses.Count < 2) && chrono.ElapsedMilliseconds < 20000) Thread.Sleep(100);
                    // The timer is restarted so it measures only Stop, which must return within 10
                    // s although the server was set Ferme.
                    chrono.Restart();
                    Service.Stop();
                    Assert.True(chrono.ElapsedMilliseconds < 10000); // L'attente du site fermé cesse avec le service
                    Assert.Equal("L0", Assert.Single(serveur.Confirmes));
                    Assert.Contains(serveur.Pousses, p => p.Contains("<no_critmod>9032</no_critmod><no_modele>9032</no_modele><code_modele>M9032</code_modele><libelle>Robe</libelle>"));
                    Assert.Contains(serveur.Pousses, p => p.Contains("<no_article>9032</no_article><no_critmod>9032</no_critmod><stock>4</stock><pva>19.90</pva>"));
                    Assert.Equal(new[] { "articles", "modeles" }, serveur.Revisions.Keys.OrderBy(k => k));
                    using (var b = new NpgsqlConnection(Base))
                    using (var cmd = new NpgsqlCommand("SELECT f.no_magasin FROM membre AS m JOIN familleclient AS f USING (no_familleclient) WHERE m.mail = @mail", b))
                    {
                        b.Open();
                        cmd.Parameters.AddWithValue("mail", Mail);
                        // The member found by its unique mail belongs to a family of shop 9032,
                        // the shop of the site in config.
                        Assert.Equal(9032L, Convert.ToInt64(cmd.ExecuteScalar()));
                    }
                }
                finally
                {
                    // Runs even when an assertion fails; rows go from articles and site links up
                    // to the site and shop, each deleted before the rows it refers to.
                    Sql("DELETE FROM article WHERE no_article = 9032; DELETE FROM si_critmod WHERE no_si_site = 9032;" +
                        "DELETE FROM critmod WHERE no_critmod = 9032; DELETE FROM modele WHERE no_modele = 9032;" +
                        "DELETE FROM membre WHERE no_familleclient IN (SELECT no_familleclient FROM familleclient WHERE no_magasin = 9032);" +
                        "DELETE FROM familleclient WHERE no_magasin = 9032; DELETE FROM si_site WHERE no_si_site = 9032; DELETE FROM magasin WHERE no_magasin = 9032;");
                }
            }
        }
    }
}
