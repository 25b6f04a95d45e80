// Pomelo client: connection states reported through
// PomeloClient.NetWorkStateChangedEvent.
namespace Pomelo.DotNetClient
{
    public enum NetWorkState
    {
        CLOSED,
        CONNECTING,
        CONNECTED,
        DISCONNECTED,
        TIMEOUT,
        ERROR
    }
}
