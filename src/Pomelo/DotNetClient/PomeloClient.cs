// Pomelo client: one TCP connection to the game server. A background
// thread receives; every callback, push and state change is queued and run by Update() on the
// caller's thread.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SimpleJSON;

namespace Pomelo.DotNetClient
{
    public class PomeloClient : IDisposable
    {
        public event Action<NetWorkState> NetWorkStateChangedEvent;

        /// <summary>
        /// sync guards queue, callbacks, pushHandlers, socket, nextId, disposed and ended. sendLock
        /// only orders writes to the socket, so a slow Send never holds up Enqueue or Update.
        /// </summary>
        private readonly object sync = new object();
        private readonly object sendLock = new object();
        /// <summary>
        /// Update and Dispose replace this list rather than clearing it, so a batch Update has
        /// already taken is never changed while it runs.
        /// </summary>
        private List<Action> queue = new List<Action>();
        private Dictionary<uint, Action<JSONNode>> callbacks = new Dictionary<uint, Action<JSONNode>>();
        private Dictionary<string, Action<JSONNode>> pushHandlers = new Dictionary<string, Action<JSONNode>>();
        private Action<JSONNode> handshakeCallback;
        private Socket socket;
        /// <summary>
        /// Ids start at 1 and grow by one per request. A notify writes no id.
        /// </summary>
        private uint nextId = 1;
        /// <summary>
        /// disposed is set only by Dispose and ended only by End. After either, Send does nothing,
        /// because the socket is null or ended is checked.
        /// </summary>
        private bool disposed;
        private bool ended;

        /// <summary>
        /// Connects (blocking the calling thread), then queues CONNECTED and the callback. A failed
        /// connection queues ERROR.
        /// </summary>
        public void initClient(string host, int port, Action callback)
        {
            // CONNECTING is queued before the blocking connect, so the next Update raises it ahead
            // of CONNECTED or ERROR.
            Report(NetWorkState.CONNECTING);
            TcpClient client = new TcpClient();
            try
            {
                client.Connect(host, port);
            }
            catch (Exception)
            {
                // No socket has been stored yet, so End only queues ERROR and closes nothing.
                client.Close();
                End(NetWorkState.ERROR);
                return;
            }
            Socket s = client.Client;
            lock (sync)
            {
                // Dispose may have run while Connect blocked. Then the new socket is closed and
                // nothing is reported, since Dispose already queued CLOSED.
                if (disposed)
                {
                    s.Close();
                    return;
                }
                socket = s;
            }
            Report(NetWorkState.CONNECTED);
            if (callback != null)
            {
                Enqueue(callback);
            }
            // The reader starts only after CONNECTED and the callback are queued, so those run
            // ahead of anything it receives. As a background thread it does not keep the process
            // alive.
            Thread reader = new Thread(() => Receive(s));
            reader.IsBackground = true;
            reader.Start();
        }

        /// <summary>
        /// Sends the handshake; the callback gets the server's handshake answer.
        /// </summary>
        public void connect(JSONNode user, Action<JSONNode> callback)
        {
            // The server's answer arrives on the reader thread, which queues this callback with
            // it. A null user is sent as an empty object.
            handshakeCallback = callback;
            string body = "{\"sys\":{\"type\":\"unity-socket\",\"version\":\"0.3.0\"},\"user\":" + ToJson(user) + "}";
            Send(PackageProtocol.encode(PackageType.HANDSHAKE, Encoding.UTF8.GetBytes(body)));
        }

        public void request(string route, JSONNode msg, Action<JSONNode> callback)
        {
            uint id;
            lock (sync)
            {
                // The id and its callback are stored before the bytes go out, so a response that
                // arrives quickly on the reader thread still finds its callback.
                id = nextId++;
                callbacks[id] = callback;
            }
            SendMessage(MessageType.REQUEST, id, route, msg);
        }

        public void notify(string route, JSONNode msg)
        {
            SendMessage(MessageType.NOTIFY, 0, route, msg);
        }

        public void on(string route, Action<JSONNode> callback)
        {
            lock (sync)
            {
                // Each route has one handler, and a later call replaces the earlier one.
                pushHandlers[route] = callback;
            }
        }

        /// <summary>
        /// Runs what was queued before this call. If the client is disposed meanwhile, the rest is
        /// dropped and only CLOSED is left for a later Update.
        /// </summary>
        public void Update()
        {
            List<Action> run;
            bool wasDisposed;
            lock (sync)
            {
                if (queue.Count == 0)
                {
                    return;
                }
                // The queue is swapped out under the lock and run outside it. Actions may
                // therefore call request, notify or Dispose without deadlock, and anything they
                // queue waits for the next Update.
                run = queue;
                queue = new List<Action>();
                wasDisposed = disposed;
            }
            foreach (Action action in run)
            {
                // wasDisposed is true when this batch is the one Dispose left, holding only
                // CLOSED, and that batch must run. If an action disposes the client midway, the
                // rest of the batch is skipped.
                if (disposed && !wasDisposed)
                {
                    break;
                }
                action();
            }
        }

        public void Dispose()
        {
            Socket s;
            lock (sync)
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                s = socket;
                socket = null;
                // Pending response callbacks are dropped, and the queue becomes a single CLOSED.
                // Enqueue refuses anything later, so CLOSED is the last state Update raises.
                callbacks.Clear();
                queue = new List<Action>();
                queue.Add(() => Raise(NetWorkState.CLOSED));
            }
            // Closing the socket makes the reader's Receive fail. Its End then does nothing
            // because disposed is already set.
            Close(s);
        }

        private void Receive(Socket s)
        {
            StateObject state = new StateObject();
            List<byte> pending = new List<byte>();
            try
            {
                while (true)
                {
                    // Receive blocks, and a count of 0 means the server closed the connection.
                    int n = s.Receive(state.buffer);
                    if (n <= 0)
                    {
                        break;
                    }
                    // Bytes collect in pending because one read can hold part of a package or
                    // several packages.
                    pending.AddRange(new ArraySegment<byte>(state.buffer, 0, n));
                    while (pending.Count >= PackageProtocol.HEADER_LENGTH)
                    {
                        // Header bytes 1 to 3 hold the body length, big-endian. For example, bytes
                        // 04 00 01 2C give a 300-byte body and a frame of HEADER_LENGTH + 300
                        // bytes.
                        int total = PackageProtocol.HEADER_LENGTH + ((pending[1] << 16) | (pending[2] << 8) | pending[3]);
                        if (pending.Count < total)
                        {
                            break;
                        }
                        byte[] frame = pending.GetRange(0, total).ToArray();
                        pending.RemoveRange(0, total);
                        // A kick ends the connection with DISCONNECTED at once, and any bytes
                        // after it are dropped.
                        if (!Handle(PackageProtocol.decode(frame)))
                        {
                            End(NetWorkState.DISCONNECTED);
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // This is reached when the server closes the socket or Receive throws, including after
            // Dispose closes it. End reports at most once, and never after Dispose.
            End(NetWorkState.DISCONNECTED);
        }

        /// <summary>
        /// Returns false for a kick.
        /// </summary>
        private bool Handle(Package package)
        {
            switch (package.type)
            {
                case PackageType.HANDSHAKE:
                    JSONNode answer = Parse(package.body, 0);
                    // The ack goes out from the reader thread right away, before the callback runs
                    // at a later Update.
                    Send(PackageProtocol.encode(PackageType.HANDSHAKE_ACK));
                    Action<JSONNode> cb = handshakeCallback;
                    if (cb != null)
                    {
                        Enqueue(() => cb(answer));
                    }
                    break;
                case PackageType.DATA:
                    // Decoding happens here on the reader thread. Only the handler lookup and call
                    // wait for Update.
                    Message msg = Decode(package.body);
                    Enqueue(() => Dispatch(msg));
                    break;
                case PackageType.KICK:
                    // HEARTBEAT and HANDSHAKE_ACK packages fall through and are ignored.
                    return false;
            }
            return true;
        }

        private void Dispatch(Message msg)
        {
            Action<JSONNode> cb;
            lock (sync)
            {
                if (msg.type == MessageType.RESPONSE)
                {
                    // A response callback is removed as it is taken, so each id is answered at
                    // most once. An unknown id, or one cleared by Dispose, finds nothing.
                    callbacks.TryGetValue(msg.id, out cb);
                    callbacks.Remove(msg.id);
                }
                else
                {
                    // Every other message kind goes to the handler registered with on for its
                    // route. With no handler, the message is dropped.
                    pushHandlers.TryGetValue(msg.route, out cb);
                }
            }
            if (cb != null)
            {
                // The callback runs outside the lock so it can send new requests.
                cb(msg.data);
            }
        }

        /// <summary>
        /// Flag byte (type << 1), varint id for request/response, length-prefixed route for the
        /// others, then the JSON text.
        /// </summary>
        private Message Decode(byte[] body)
        {
            // The type sits in bits 1 to 3 of the flag byte, so 0x04 gives RESPONSE and 0x06 gives
            // PUSH.
            MessageType type = (MessageType)((body[0] >> 1) & 0x7);
            int offset = 1;
            uint id = 0;
            if (type == MessageType.REQUEST || type == MessageType.RESPONSE)
            {
                int shift = 0;
                byte b;
                do
                {
                    b = body[offset++];
                    // Each byte carries seven bits, low group first, with the high bit set while
                    // more bytes follow. For example, AC 02 gives 0x2C + (2 << 7) = 300.
                    id |= (uint)(b & 0x7F) << shift;
                    shift += 7;
                } while ((b & 0x80) != 0);
            }
            string route = null;
            if (type != MessageType.RESPONSE)
            {
                // The route length takes a single byte.
                int length = body[offset++];
                route = Encoding.UTF8.GetString(body, offset, length);
                offset += length;
            }
            return new Message(type, id, route, Parse(body, offset));
        }

        private void SendMessage(MessageType type, uint id, string route, JSONNode msg)
        {
            List<byte> bytes = new List<byte>();
            bytes.Add((byte)((int)type << 1));
            if (type == MessageType.REQUEST)
            {
                do
                {
                    byte b = (byte)(id & 0x7F);
                    id >>= 7;
                    // For example, id 300 is written as AC 02: the low seven bits 0x2C with the
                    // continue bit set, then 2.
                    bytes.Add(id != 0 ? (byte)(b | 0x80) : b);
                } while (id != 0);
            }
            byte[] routeBytes = Encoding.UTF8.GetBytes(route);
            // Requests and notifies both carry their route after a one-byte length, matching what
            // Decode reads for anything but a response.
            bytes.Add((byte)routeBytes.Length);
            bytes.AddRange(routeBytes);
            bytes.AddRange(Encoding.UTF8.GetBytes(ToJson(msg)));
            Send(PackageProtocol.encode(PackageType.DATA, bytes.ToArray()));
        }

        private void Send(byte[] data)
        {
            Socket s;
            lock (sync)
            {
                s = socket;
                if (s == null || ended)
                {
                    return;
                }
            }
            try
            {
                // sendLock keeps whole frames from the Update thread and from the reader thread
                // (the handshake ack) from interleaving. It is taken outside sync, so a blocking
                // send never holds up Enqueue.
                lock (sendLock)
                {
                    s.Send(data);
                }
            }
            catch (SocketException)
            {
                // A failed send ends the connection the same way a failed receive does.
                End(NetWorkState.DISCONNECTED);
            }
            catch (ObjectDisposedException)
            {
                End(NetWorkState.DISCONNECTED);
            }
        }

        /// <summary>
        /// Ends the connection once, reporting the given state unless the client was disposed.
        /// </summary>
        private void End(NetWorkState state)
        {
            Socket s;
            lock (sync)
            {
                // Because of ended, only the first failure among receive, send or kick is
                // reported.
                if (ended || disposed)
                {
                    return;
                }
                ended = true;
                s = socket;
            }
            Report(state);
            Close(s);
        }

        private static void Close(Socket s)
        {
            if (s == null)
            {
                return;
            }
            try
            {
                // Shutdown can throw on a socket that is no longer connected. That is ignored so
                // that Close still runs.
                s.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            s.Close();
        }

        private void Report(NetWorkState state)
        {
            // State changes are queued like callbacks, so handlers see them on Update's thread, in
            // order with the other actions.
            Enqueue(() => Raise(state));
        }

        private void Raise(NetWorkState state)
        {
            Action<NetWorkState> handler = NetWorkStateChangedEvent;
            if (handler != null)
            {
                handler(state);
            }
        }

        private void Enqueue(Action action)
        {
            lock (sync)
            {
                // After Dispose nothing more is queued, which keeps CLOSED the last action.
                if (!disposed)
                {
                    queue.Add(action);
                }
            }
        }

        private static JSONNode Parse(byte[] body, int offset)
        {
            string text = Encoding.UTF8.GetString(body, offset, body.Length - offset);
            // An empty body is read as {}, so callbacks get an empty object.
            return JSON.Parse(text.Length > 0 ? text : "{}");
        }

        private static string ToJson(JSONNode node)
        {
            // A null message is sent as {}.
            return node != null ? node.ToString() : "{}";
        }
    }
}
