// Stand-in for a UPnP router, as the Mono.Nat stand-in sees it: it keeps the port maps it is
// asked for and answers like the router (a public port taken by another machine's port is refused,
// deleting a mapping that is not there is an error).
using System;
using System.Collections.Generic;
using System.Net;

namespace Mono.Nat
{
    public class RouterStandIn : INatDevice
    {
        public readonly IPAddress ExternalIP;
        /// <summary>
        /// The mappings held, by protocol and public port.
        /// </summary>
        public readonly Dictionary<string, Mapping> Mappings = new Dictionary<string, Mapping>();

        public RouterStandIn(IPAddress externalIP)
        {
            ExternalIP = externalIP;
        }

        public IPAddress GetExternalIP()
        {
            return ExternalIP;
        }

        public Mapping GetSpecificMapping(Protocol protocol, int publicPort)
        {
            Mapping result = null;
            lock (Mappings)
            {
                Mappings.TryGetValue(protocol + ":" + publicPort, out result);
            }
            return result;
        }

        public void CreatePortMap(Mapping mapping)
        {
            lock (Mappings)
            {
                Mapping current;
                if (Mappings.TryGetValue(mapping.Protocol + ":" + mapping.PublicPort, out current) && current.PrivatePort != mapping.PrivatePort)
                {
                    throw new InvalidOperationException("ConflictInMappingEntry");
                }
                Mappings[mapping.Protocol + ":" + mapping.PublicPort] = mapping;
            }
        }

        public void DeletePortMap(Mapping mapping)
        {
            lock (Mappings)
            {
                if (!Mappings.Remove(mapping.Protocol + ":" + mapping.PublicPort))
                {
                    throw new InvalidOperationException("NoSuchEntryInArray");
                }
            }
        }
    }
}
