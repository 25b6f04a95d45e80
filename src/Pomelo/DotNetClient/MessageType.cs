// Pomelo client: the message kinds of a data package.
namespace Pomelo.DotNetClient
{
    public enum MessageType
    {
        REQUEST = 0,
        NOTIFY = 1,
        RESPONSE = 2,
        PUSH = 3
    }
}
