// Stand-in for the Mono.Nat library (port mapping on a UPnP router), which no package registry serves.
namespace Mono.Nat
{
    public enum Protocol
    {
        Tcp,
        Udp
    }
}
