using System.Net;
using System.Net.Sockets;

namespace Magasin.Tests
{
    /// <summary>Un port TCP que le système déclare libre, pour les stand-ins que les tests écoutent.</summary>
    internal static class PortLibre
    {
        public static int Donner()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }
    }
}
