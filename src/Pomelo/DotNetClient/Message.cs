/*
 * Holds one message: its kind, route name, numeric id and JSON payload, all set together by the
 * constructor.
 */
using SimpleJSON;

namespace Pomelo.DotNetClient
{
    public struct Message
    {
        public MessageType type;
        public string route;
        public uint id;
        public JSONNode data;

        public Message(MessageType type, uint id, string route, JSONNode data)
        {
            this.type = type;
            this.id = id;
            this.route = route;
            this.data = data;
        }
    }
}
