using System;
using System.Linq;
using System.Net;

namespace Parametre
{
    /// <summary>La base de données de la session : son serveur, posé à la connexion.</summary>
    public static class CurrentDB
    {
        public static string Host = "localhost";

        /// <summary>Vrai si le serveur de la base n'est pas ce poste.</summary>
        public static bool RemotePC
        {
            get
            {
                if (string.IsNullOrEmpty(Host) || Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                    || Host.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return false;
                IPAddress ip;
                if (!IPAddress.TryParse(Host, out ip)) return true;
                return !IPAddress.IsLoopback(ip) && !Dns.GetHostAddresses(Dns.GetHostName()).Contains(ip);
            }
        }
    }
}
