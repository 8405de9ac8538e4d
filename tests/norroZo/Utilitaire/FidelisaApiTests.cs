/*
 * Drives FidelisaApi against a ServeurFidelisa started on a free local port with a shared key,
 * backed by a small membre, address, pays and code schema. Each test puts the server URL and key
 * into ParamsValues, opens a pooled connection and releases it in finally. One test consumes a
 * gain and checks that it is gone from GetGains. The other sends the same member twice, expects a
 * single remote client, then reads and moves points on a card found through its local code.
 */
using System;
using System.Linq;
using global::RepGestionBase;
using global::RepGestionSQL;
using Magasin.Tests.RepGestionSQL;
using norroZo.Utilitaire;
using Stubs.Fidelisa;
using TemplateObjet;
using TemplateObjet.ParamsControl;
using Xunit;

namespace Magasin.Tests.norroZo.Utilitaire
{
    public class FidelisaApiTests
    {
        /// <summary>
        /// Member 1 belongs to familleclient 1, whose address leads to pays 1. Code 10 is linked to
        /// card 7, and its text is stored with a trailing space.
        /// </summary>
        private const string Schema =
            "CREATE TABLE membre (no_membre bigserial PRIMARY KEY, nom text, prenom text, sexe text, jj1 text, mm1 text, aa1 text, flag integer, memo text, tel1 text, mail text, no_familleclient bigint);" +
            "CREATE TABLE familleclient (no_familleclient bigserial PRIMARY KEY, no_adresses bigint);" +
            "CREATE TABLE adresses (no_adresses bigserial PRIMARY KEY, adresse1 varchar, adresse2 varchar, code_postal varchar, ville varchar, no_pays bigint);" +
            "CREATE TABLE pays (no_pays bigserial PRIMARY KEY, codeiso text);" +
            "CREATE TABLE cachemembre (cle text, no_membre bigint);" +
            "CREATE TABLE code (no_code bigserial PRIMARY KEY, code varchar, type integer);" +
            "CREATE TABLE codecarte (no_carte bigint, no_code bigint);" +
            "INSERT INTO pays VALUES (1, 'FR'); INSERT INTO adresses VALUES (1, '2 rue Haute', '', '69001', 'Lyon', 1); INSERT INTO familleclient VALUES (1, 1);" +
            "INSERT INTO membre VALUES (1, 'Durand', 'Ana', '2', '5', '6', '1980', 1, '', '0600000000', 'ana@example.org', 1);" +
            "INSERT INTO code VALUES (10, '2900001 ', 3); INSERT INTO codecarte VALUES (7, 10);";

        [Fact]
        public void GainConsomme_RetireDuClient()
        {
            // Each test takes its own port from PortLibre.Donner, so two servers never bind the
            // same one.
            int port = Magasin.Tests.PortLibre.Donner();
            using (var serveur = new ServeurFidelisa(port, "secret"))
            using (var b = new BaseDeTest(Schema + "INSERT INTO cachemembre VALUES ('c-1', 1);"))
            {
                var param = new ParamsValues();
                param.SetValue("FidelisaURL", serveur.Url + "/");
                param.SetValue("FidelisaCle", "secret");
                serveur.Clients["c-1"] = new System.Collections.Generic.Dictionary<string, object> { { "uuid", "c-1" }, { "last_name", "Durand" }, { "updated_at", "2026-12-13 10:00:00" } };
                serveur.Gains.Add(new System.Collections.Generic.Dictionary<string, object> { { "uuid", "g-1" }, { "customer_id", "c-1" }, { "code", "BON5" }, { "discount", "5" }, { "price", "0" } });
                serveur.Gains.Add(new System.Collections.Generic.Dictionary<string, object> { { "uuid", "g-2" }, { "customer_id", "c-1" }, { "code", "BON10" }, { "discount", "10" }, { "price", "0" } });
                var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString));
                var pt = new ProgressTraitment(null, "fidelisa");
                var conn = daemon.SqlPool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, new RepEnvironment(daemon, param, "1"), conn);
                    var api = new FidelisaApi(ctx);
                    // Single with a predicate fails the test if BON5 is missing or appears twice.
                    var gain = api.GetGains(ctx, 1).Gain.Single(g => g.code == "BON5");
                    // Le gain pris en règlement à la validation du débit (OVentes.ApresTicket) est consommé sur le service.
                    api.ConsommationGain(gain.customer_id, gain.uuid);
                    // Only the other gain may remain, so consumption removes exactly the uuid
                    // given and leaves the rest.
                    Assert.Equal("BON10", string.Join(",", api.GetGains(ctx, 1).Gain.Select(g => g.code)));
                }
                finally
                {
                    daemon.SqlPool.Delock(conn);
                }
            }
        }

        [Fact]
        public void Membre_EnvoyeCreePuisMisAJour_PointsLusEtPortes()
        {
            int port = Magasin.Tests.PortLibre.Donner();
            using (var serveur = new ServeurFidelisa(port, "secret"))
            using (var b = new BaseDeTest(Schema))
            {
                var param = new ParamsValues();
                // Only this test sets FidelisaActif, and IsFidelisa is checked against it below.
                param.SetValue("FidelisaActif", true);
                param.SetValue("FidelisaURL", serveur.Url + "/");
                param.SetValue("FidelisaCle", "secret");
                var daemon = new ReplicationDaemon(new SqlConnectionsPool(b.ConnectionString));
                var pt = new ProgressTraitment(null, "fidelisa");
                var conn = daemon.SqlPool.GetConnection(pt);
                try
                {
                    var ctx = new ContexteReplicateur(pt, new RepEnvironment(daemon, param, "1"), conn);
                    Assert.True(FidelisaApi.IsFidelisa(ctx.UserParam));
                    var api = new FidelisaApi(ctx);

                    // The first call creates the remote client and stores the uuid it gets back in
                    // cachemembre for member 1.
                    var cree = api.PostClient(ctx, 1);
                    // Un second envoi met à jour le même client (uuid gardé dans cachemembre).
                    var maj = api.PostClient(ctx, 1);

                    Assert.Equal(cree.uuid, maj.uuid);
                    var client = serveur.Clients.Values.Single();
                    // One joined string checks the mapped fields. Sexe "2" goes out as gender F,
                    // and birth_year comes from aa1. third_id is no_membre. City, country and
                    // country_id come through familleclient and adresses to pays, and
                    // disallow_message comes out True for this member.
                    Assert.Equal("Durand|F|1980|1|Lyon|True|FR|1", string.Join("|", client["last_name"], client["gender"], client["birth_year"], client["third_id"], client["city"], client["disallow_message"],
                        client["country"], client["country_id"]));
                    // string_agg over every cachemembre row of member 1 equals one uuid only if
                    // the second call reused the key instead of adding a row.
                    Assert.Equal(cree.uuid, b.Scalaire("SELECT string_agg(cle, ',') FROM cachemembre WHERE no_membre = 1"));

                    // The server keys the card without the trailing space that the local code row
                    // has. The lookup by card 7 must therefore trim the code to find it.
                    serveur.AjouterCarte("2900001", "Or", 40, cree.uuid);
                    FidelisaApi.card carte = null;
                    FidelisaApi.customer titulaire = null;
                    // GetPoint fills carte and titulaire through ref and returns the card's
                    // points.
                    Assert.Equal(40, api.GetPoint(ctx, 7, ref carte, ref titulaire));
                    Assert.Equal(cree.uuid, titulaire.uuid);
                    // A negative amount debits points: 40 minus 15 leaves 25 on the server card.
                    api.PostPoint(ctx, 7, -15, "Bon d'achat");
                    Assert.Equal(25, serveur.Cartes["2900001"]["points"]);
                    // Card 8 has no codecarte row, so GetPoint returns null.
                    Assert.Null(api.GetPoint(ctx, 8, ref carte, ref titulaire));
                }
                finally
                {
                    daemon.SqlPool.Delock(conn);
                }
            }
        }
    }
}
