// Stand-in for the Mono.Nat library (port mapping on a UPnP router), which no package registry serves.
namespace Mono.Nat
{
    /// <summary>
    /// A port forwarded by the router: PublicPort on its external address to PrivatePort on this
    /// machine. A Lifetime of 0 asks for a mapping with no end.
    /// </summary>
    public class Mapping
    {
        public Protocol Protocol;
        public int PrivatePort;
        public int PublicPort;
        public int Lifetime;
        public string Description = "";

        public Mapping(Protocol protocol, int privatePort, int publicPort) : this(protocol, privatePort, publicPort, 0)
        {
        }

        public Mapping(Protocol protocol, int privatePort, int publicPort, int lifetime)
        {
            Protocol = protocol;
            PrivatePort = privatePort;
            PublicPort = publicPort;
            Lifetime = lifetime;
        }
    }
}
