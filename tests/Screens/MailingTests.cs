/*
 * Creates an SMS mailing over a test database, saves it and reloads it, then checks the recipients
 * kept by its filters. After sending, it processes the queued work against a local SMS gateway
 * stub. The static UMessageSMS.Gateway is swapped for the stub's address and restored in finally.
 * The connection taken from the daemon's pool is released there with Delock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using global::RepGestionBase;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using NetworkLayer.Utilitaires;
using norroZo.IMail;
using norteRo.Metier.Client;
using RepCommon;
using Stubs.Sms;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.Screens
{
    /// <summary>
    /// Mailing (MetierMailing) : les clients choisis par ses filtres, envoyés en SMS par le service (passerelle SMS).
    /// </summary>
    public class MailingTests
    {
        /// <summary>
        /// Members 1, 2 and 4 live at 69001, and member 3 lives at 75001. Member 2 has flag 1, and
        /// member 4 has an empty phone number.
        /// </summary>
        private const string Donnees =
            "INSERT INTO adresses (no_adresses, code_postal, ville) VALUES (1, '69001', 'Lyon'), (2, '75001', 'Paris');" +
            "INSERT INTO familleclient (no_familleclient, no_adresses, no_magasin, quarantaine) VALUES (1, 1, 1, 0), (2, 2, 1, 0);" +
            "INSERT INTO membre (no_membre, no_familleclient, nom, prenom, tel1, flag, quarantaine) VALUES " +
            "(1, 1, 'Durand', 'Anne', '0601020304', 0, 0), (2, 1, 'Martin', 'Paul', '0605060708', 1, 0), (3, 2, 'Petit', 'Zoé', '0611121314', 0, 0), (4, 1, 'Roux', 'Luc', '', 0, 0);";

        [Fact]
        public void MailingSMS_EnregistreRelu_PuisEnvoyeAuxClientsFiltres()
        {
            using (var b = new BaseDeTest(Cron.ExportComptaTests.SchemaMagasin() + Donnees))
            using (var passerelle = new PasserelleSms(Magasin.Tests.PortLibre.Donner()))
            {
                var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString));
                var pt = new ProgressTraitment(null, "mailing");
                var conn = daemon.SqlPool.GetConnection(pt);
                // The previous gateway is kept so that the static setting can be restored whatever
                // happens.
                VNWURL Ancienne = UMessageSMS.Gateway;
                try
                {
                    var ctx = new ContexteReplicateur(pt, new RepEnvironment(daemon, new ParamsValues(), "1"), conn);
                    // Aucun mailing n° 0 : un nouveau mailing.
                    MetierMailing m = MetierMailing.LoadFromNoMailing(ctx, "0");
                    m.SetMailingLibelle("Soldes Lyon");
                    m.GetMailingParams().Methods.Add(MetierMailing.TypeEnvoi.SMS);
                    // The value "69" keeps postcode 69001 and excludes 75001.
                    m.GetMailingParams().Filtres.Add(new MetierMailing.MailingFilter { Type = MetierMailing.MailingFilter.TypeFiltre.CodePostal, Valeur = "69" });
                    m.Sauvegarde(ctx);

                    // Relu de la base : filtres et méthodes sont gardés dans les paramètres du mailing.
                    MetierMailing relu = MetierMailing.LoadFromNoMailing(ctx, m.RetourRef());
                    Assert.Equal("Soldes Lyon", relu.GetMailingLibelle());
                    Assert.Equal(MetierMailing.TypeEnvoi.SMS, Assert.Single(relu.GetMailingParams().Methods));
                    // Le code postal 69 garde Lyon ; Paul refuse les mailings.
                    Assert.Equal(new[] { "Durand", "Roux" }, relu.GetInfoMailing(ctx, false, null).Select(i => i.Nom));
                    // With true, the flagged member 2 is counted too, so all three members at
                    // 69001 are kept.
                    Assert.Equal(3, relu.GetInfoMailing(ctx, true, null).Count);

                    // Luc n'a pas de téléphone : un seul SMS, mis en file sur le service puis remis à la passerelle.
                    Assert.Equal(1, relu.EnvoiSMS(ctx, "Bonjour #Prenom#, -20% à #Ville# !"));
                    UMessage.RegisterProcessingHandler(new UMessageSMS(), false);
                    // The gateway URL points at the stub on the loopback address, using the port
                    // of the stub's own URL.
                    UMessageSMS.Gateway = new VNWURL { Protocol = "http", Host = "127.0.0.1", Port = (ushort)new Uri(passerelle.Url).Port, Path = "envoi" };
                    // A dequeue time one minute ahead collects the work queued just before. Each
                    // Process call must return an empty collection.
                    foreach (RepQueuedWork Travail in daemon.DequeueWorks(DateTime.Now.AddMinutes(1)))
                        Assert.Empty(((UMessage)Travail).Process(ctx));
                    Assert.Equal(new[] { new KeyValuePair<string, string>("0601020304", "Bonjour Anne, -20% à Lyon !") }, passerelle.Recus);
                }
                finally
                {
                    // Restoring the static gateway keeps other tests from sending to this stub.
                    UMessageSMS.Gateway = Ancienne;
                    daemon.SqlPool.Delock(conn);
                }
            }
        }
    }
}
