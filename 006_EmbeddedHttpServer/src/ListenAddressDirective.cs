/*
 * Turns a listen setting into endpoint entries, each holding an address, a port and a TLS flag. A
 * bare IP or a keyword (any, all, lan, wan) becomes one entry per matching address on the default
 * port, with plain http. Any other text is parsed as an absolute URI. Its host goes through the
 * same keyword path, or through DNS if that finds nothing, and the port and the https flag come
 * from the URI. Entries are keyed by their ToString URL in a concurrent dictionary, so each
 * endpoint is kept once, even when ResolveBinds feeds in a comma- or space-separated list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace EmbeddedHttpServer
{
    /// <summary>
    /// Une instruction de fonctionnement du serveur (listen)
    /// </summary>
    public struct ListenAddressDirective
    {
        public IPAddress Address;
        public int Port;
        /// <summary>
        /// True only when the URI scheme was "https"; entries built from a bare IP or keyword
        /// always get false.
        /// </summary>
        public bool SSL;

        public ListenAddressDirective(IPAddress address, int port, bool SSL)
        {
            this.Address = address;
            this.Port = port;
            this.SSL = SSL;
        }

        /// <summary>
        /// Obtiens la liste des IP sur la machine
        /// </summary>
        public static IPAddress[] GetLocalIP()
        {
            List<IPAddress> results = new List<IPAddress>();
            // Interfaces are not filtered by state or type, so adapters that are down, and
            // loopback adapters, add their addresses too.
            foreach (NetworkInterface Adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ip in Adapter.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == AddressFamily.InterNetwork || ip.Address.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        results.Add(ip.Address);
                    }
                }
            }
            return results.ToArray();
        }

        /// <summary>
        /// Returns null only for text that is neither an IP literal nor a known keyword, which
        /// tells the caller to try URI parsing. The lan and wan keywords may return an empty array,
        /// which the caller treats as handled and adds nothing.
        /// </summary>
        private static IPAddress[] GetAdressesFromKeyword(string keyword)
        {
            {
                IPAddress fixedAdress = null;
                // A literal address is checked before the keywords and yields a single entry.
                if (IPAddress.TryParse(keyword, out fixedAdress))
                {
                    return new IPAddress[] { fixedAdress };
                }
            }
            // Keywords are matched after trimming and lowercasing, so " LAN " is accepted.
            switch (keyword.Trim().ToLower())
            {
                case "any":
                case "all":
                    // Both wildcards are returned so the server listens on IPv4 and IPv6 alike.
                    return new IPAddress[] { IPAddress.Any, IPAddress.IPv6Any };
                case "lan":
                    {
                        var results = new List<IPAddress>();
                        IPAddress[] ips = GetLocalIP();
                        for (int q = 0; q < ips.Length; q++)
                        {
                            IPAddress ip = ips[q];
                            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                // For example fe80::1 is link-local, so lan keeps it and wan drops
                                // it.
                                if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal)
                                {
                                    results.Add(ip);
                                }
                            }
                            else if (ip.AddressFamily == AddressFamily.InterNetwork)
                            {
                                string ips2 = ip.ToString();
                                if (ips2.StartsWith("10.") || ips2.StartsWith("192.168."))
                                {
                                    results.Add(ip);
                                }
                            }
                        }
                        return results.ToArray();
                    }
                case "wan":
                    {
                        var results = new List<IPAddress>();
                        IPAddress[] ips = GetLocalIP();
                        for (int q = 0; q < ips.Length; q++)
                        {
                            IPAddress ip = ips[q];
                            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                                if (!ip.IsIPv6LinkLocal && !ip.IsIPv6SiteLocal)
                                {
                                    results.Add(ip);
                                }
                            }
                            else if (ip.AddressFamily == AddressFamily.InterNetwork)
                            {
                                string ips2 = ip.ToString();
                                if (!ips2.StartsWith("10.") && !ips2.StartsWith("192.168"))
                                {
                                    results.Add(ip);
                                }
                            }
                        }
                        return results.ToArray();
                    }
            }
            return null;
        }

        /// <summary>
        /// defaultPort applies only to bare keywords and IPs, because URIs carry their own port.
        /// The order of the returned array is not defined.
        /// </summary>
        public static ListenAddressDirective[] FromString(string listenDirective, int defaultPort = 3000)
        {
            var results = new ConcurrentDictionary<string, EmbeddedHttpServer.ListenAddressDirective>();
            AddFromString(results, listenDirective, defaultPort);
            return results.Values.ToArray();
        }

        public static void AddFromString(ConcurrentDictionary<string, ListenAddressDirective> results, string listenDirective, int defaultPort = 3000)
        {
            var ips = GetAdressesFromKeyword(listenDirective);
            if (ips != null)
            {
                foreach (IPAddress ip in ips)
                {
                    var lad = new ListenAddressDirective(ip, defaultPort, false);
                    // The URL string is the key, so a duplicate endpoint is dropped silently and
                    // the first entry wins.
                    results.TryAdd(lad.ToString(), lad);
                }
                return;
            }
            Uri targetUri = null;
            if (Uri.TryCreate(listenDirective, UriKind.Absolute, out targetUri))
            {
                ips = GetAdressesFromKeyword(targetUri.Host);
                if (ips != null)
                {
                    foreach (IPAddress ip in ips)
                    {
                        var lad = new ListenAddressDirective(ip, targetUri.Port, targetUri.Scheme == "https");
                        results.TryAdd(lad.ToString(), lad);
                    }
                    return;
                }

                // DNS fallback adds one entry per address returned. A failed lookup throws out of
                // this method.
                foreach (IPAddress ip in System.Net.Dns.GetHostAddresses(targetUri.Host))
                {
                    var lad = new ListenAddressDirective(ip, targetUri.Port, targetUri.Scheme == "https");
                    results.TryAdd(lad.ToString(), lad);
                }
            }
        }
        /// <summary>
        /// Consecutive separators produce empty items. These match no IP, keyword or absolute URI,
        /// so they add nothing. A null list returns an empty array.
        /// </summary>
        public static ListenAddressDirective[] ResolveBinds(string bindList, int defaultPort)
        {
            var results = new ConcurrentDictionary<string, ListenAddressDirective>();
            if (bindList != null)
            {
                foreach (string item in bindList.Split(new char[] { ',', ' ' }))
                {
                    AddFromString(results, item.Trim(), defaultPort);
                }
            }
            return results.Values.ToArray();
        }
        public override string ToString()
        {
            StringBuilder result = new StringBuilder();
            result.Append("http");
            if (SSL)
            {
                result.Append("s");
            }
            result.Append("://");
            if (Address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                result.Append("[");
                result.Append(Address.ToString());
                result.Append("]");
            }
            else
            {
                result.Append(Address.ToString());
            }
            result.Append(":");
            result.Append(Port);
            result.Append("/");
            return result.ToString();
        }
    }
}
