// Pomelo client: the package kinds of the wire format.
namespace Pomelo.DotNetClient
{
    public enum PackageType
    {
        HANDSHAKE = 1,
        HANDSHAKE_ACK = 2,
        HEARTBEAT = 3,
        DATA = 4,
        KICK = 5
    }
}
