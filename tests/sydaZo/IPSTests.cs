using System;
using System.Diagnostics;
using System.Threading;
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
            Cron.ExportComptaTests.AvecContexte("INSERT INTO magasin (no_magasin, code_magasin, quarantaine) VALUES (1, 7, 0);" +
                "INSERT INTO si_site (no_si_site, no_magasin, quarantaine, main_domain_name) VALUES (2, 1, 0, 'ips.example');", (ctx, b) =>
            {
                var daemon = ctx.RepEnvironment.Daemon;
                daemon.Licence = global::IOLicence.IOLicence.CreateLicenceFromString("<licence id='L1'></licence>");
                using (var serveur = new ServeurIPS(new Random().Next(20000, 40000), "cle", "L1", "A1"))
                {
                    var msg = new SOAPMsg();
                    msg.Requests.Add(new SOAPRequestMembre { Nom = "Durand", Prenom = "Ana", Mail = "ana@example.org" });
                    serveur.Lots.Add(msg.ToXml());
                    serveur.Ferme = true;
                    var site = new ipsSite(daemon) { URL = serveur.Url, SignImportKey = Cle, AuthID = "A1", NoSiSite = "2", InternalName = "ips", SiteName = "Boutique" };
                    var ecoute = new ipsPopFromServer(daemon, site);
                    ecoute.Start();
                    var chrono = Stopwatch.StartNew();
                    while (!Fini(serveur) && chrono.ElapsedMilliseconds < 20000) Thread.Sleep(100);
                    daemon.StopGeneralTraitment();
                    ecoute.Stop();
                    Verifier(serveur, b);
                }
            });
        }

        [Fact]
        public void DemandeDuSite_ImporteePuisConfirmee()
        {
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
            Ecouter("autre", s => s.Journal.Contains("refus"), (serveur, b) =>
            {
                Assert.DoesNotContain("pop", serveur.Journal);
                Assert.Single(serveur.Lots);
                Assert.Equal(0L, b.Scalaire("SELECT count(*) FROM membre"));
            });
        }
    }
}
