using System.Linq;
using System.Net;
using EmbeddedHttpServer;
using EmbeddedHttpServer.Utils;
using Mono.Nat;
using Xunit;

namespace Magasin.Tests.EmbeddedHttpServer
{
    public class UPnPBoxManagerTests
    {
        [Fact]
        public void Redirections_CreeesPuisRetirees_SansToucherCelleDUnAutrePoste()
        {
            using (HttpServer server = new HttpServer())
            {
                server.Start("127.0.0.1", 0);
                server.Start("127.0.0.1", 0);
                int libre = server.CurrentlyListenOn[0].Port, pris = server.CurrentlyListenOn[1].Port;
                RouterStandIn routeur = new RouterStandIn(IPAddress.Parse("203.0.113.7"));
                routeur.CreatePortMap(new Mapping(Protocol.Tcp, pris + 1, pris) { Description = "autre poste" });
                NatUtility.AddDevice(routeur);
                UPNPBoxManager upnp = new UPNPBoxManager(server, true, "Caisse 1");
                upnp.Start();
                Assert.Equal("Polaris (Caisse 1)", routeur.GetSpecificMapping(Protocol.Tcp, libre).Description);
                Assert.Equal("autre poste", routeur.GetSpecificMapping(Protocol.Tcp, pris).Description);
                upnp.Stop();
                Assert.Equal(new[] { "autre poste" }, routeur.Mappings.Values.Select(m => m.Description));
            }
        }
    }
}
