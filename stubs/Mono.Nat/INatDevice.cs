// Stand-in for the Mono.Nat library (port mapping on a UPnP router), which no package registry serves.
using System.Net;

namespace Mono.Nat
{
    /// <summary>
    /// A router found by NatUtility.
    /// </summary>
    public interface INatDevice
    {
        IPAddress GetExternalIP();
        /// <summary>
        /// The mapping on this public port, or null.
        /// </summary>
        Mapping GetSpecificMapping(Protocol protocol, int publicPort);
        void CreatePortMap(Mapping mapping);
        void DeletePortMap(Mapping mapping);
    }
}
