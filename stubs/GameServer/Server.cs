// Stand-in for the Pomelo game server: gate and connector in one, speaking the Pomelo wire format
// on 127.0.0.1. Everything is kept in memory; moves are judged with the game's own engine, one per
// match. One lock guards all state; pushes made while handling a request go out after its response.
// Finished games are counted in the PlayFab stand-in's account store in the working directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using CSharpCChessEngine;
using PlayFab;
using Pomelo.DotNetClient;

namespace GameServer
{
    public class Server
    {
        private class Conn
        {
            public Socket Socket;
            public string Uid;
            public bool InLobby;
            public Match Match;
        }

        /// <summary>
        /// Side 0 is uid1 (red), side 1 uid2 (black). State 0 waits for both clientReady, 1 plays,
        /// 2 is over. Phase is bumped on every change so stale ready timers do nothing.
        /// </summary>
        private class Match : IEngineCallBack
        {
            public Conn[] Players = new Conn[2];
            public string[] Uids = new string[2];
            public List<Conn> Viewers = new List<Conn>();
            public bool[] Ready = new bool[2];
            public int[] Claims = new int[2];
            public int State;
            public int Phase;
            public bool Locked;
            public int LastMove = -1;
            public DateTime LastMoveTime;
            public int Result = (int)GameState.Playing;
            public IEngineApi Engine;
            public Timer ReadyTimer;

            public int SideOf(Conn c)
            {
                return Players[0] == c ? 0 : Players[1] == c ? 1 : -1;
            }

            public void reportGameOver(int gameState)
            {
                Result = gameState;
            }

            public void reportHintMove(int fx, int fy, int tx, int ty)
            {
            }

            public void reportResponse(int resp)
            {
            }

            public void updateBoard(int moveNum, bool redMove, int[] board, Move lastMove, Move redoMove, Move undoMove)
            {
            }
        }

        private readonly int port;
        private readonly int readyTimeOut;
        private readonly int moveTimeOut;
        private readonly object sync = new object();
        private readonly List<Conn> conns = new List<Conn>();
        private readonly List<Conn> queue = new List<Conn>();
        private readonly Dictionary<string, Conn> rooms = new Dictionary<string, Conn>();
        private readonly List<Match> matches = new List<Match>();
        private readonly List<JsonObject> lobbyHistory = new List<JsonObject>();
        private readonly Dictionary<string, int> avatars = new Dictionary<string, int>();
        private readonly List<KeyValuePair<Conn, byte[]>> outbox = new List<KeyValuePair<Conn, byte[]>>();
        private readonly Random random = new Random();
        private JsonArray challenges = new JsonArray();
        private TcpListener listener;

        public Server(int port = 3014, int readyTimeOut = 30000, int moveTimeOut = 60000)
        {
            this.port = port;
            this.readyTimeOut = readyTimeOut;
            this.moveTimeOut = moveTimeOut;
        }

        public void Start()
        {
            string file = Path.Combine(AppContext.BaseDirectory, "challenges.json");
            if (File.Exists(file))
            {
                challenges = JsonNode.Parse(File.ReadAllText(file)).AsArray();
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread accept = new Thread(Accept);
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            listener.Stop();
            lock (sync)
            {
                foreach (Conn c in conns)
                {
                    c.Uid = null;
                    c.Match = null;
                    c.Socket.Close();
                }
                foreach (Match m in matches)
                {
                    DropMatch(m);
                }
                conns.Clear();
                matches.Clear();
            }
        }

        private void Accept()
        {
            while (true)
            {
                Socket s;
                try
                {
                    s = listener.AcceptSocket();
                }
                catch (Exception)
                {
                    return;
                }
                Conn c = new Conn();
                c.Socket = s;
                lock (sync)
                {
                    conns.Add(c);
                }
                Console.WriteLine("connection from " + s.RemoteEndPoint);
                Thread reader = new Thread(() => Read(c));
                reader.IsBackground = true;
                reader.Start();
            }
        }

        private void Read(Conn c)
        {
            byte[] buffer = new byte[4096];
            List<byte> pending = new List<byte>();
            try
            {
                int n;
                while ((n = c.Socket.Receive(buffer)) > 0)
                {
                    pending.AddRange(new ArraySegment<byte>(buffer, 0, n));
                    while (pending.Count >= PackageProtocol.HEADER_LENGTH)
                    {
                        int total = PackageProtocol.HEADER_LENGTH + ((pending[1] << 16) | (pending[2] << 8) | pending[3]);
                        if (pending.Count < total)
                        {
                            break;
                        }
                        Package p = PackageProtocol.decode(pending.GetRange(0, total).ToArray());
                        pending.RemoveRange(0, total);
                        lock (sync)
                        {
                            Handle(c, p);
                            Flush();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            lock (sync)
            {
                Logout(c);
                conns.Remove(c);
                Flush();
            }
            c.Socket.Close();
        }

        private void Handle(Conn c, Package p)
        {
            if (p.type == PackageType.HANDSHAKE)
            {
                Send(c, PackageProtocol.encode(PackageType.HANDSHAKE, Encoding.UTF8.GetBytes("{\"code\":200,\"sys\":{\"heartbeat\":0}}")));
                return;
            }
            // HEARTBEAT and HANDSHAKE_ACK packages are dropped here, and the handshake answer
            // above sets a heartbeat of 0. A Pomelo connector instead answers each client
            // heartbeat with one of its own.
            if (p.type != PackageType.DATA)
            {
                return;
            }
            byte[] body = p.body;
            MessageType type = (MessageType)((body[0] >> 1) & 0x7);
            int offset = 1;
            uint id = 0;
            if (type == MessageType.REQUEST)
            {
                int shift = 0;
                byte b;
                do
                {
                    b = body[offset++];
                    id |= (uint)(b & 0x7F) << shift;
                    shift += 7;
                } while ((b & 0x80) != 0);
            }
            int length = body[offset++];
            string route = Encoding.UTF8.GetString(body, offset, length);
            offset += length;
            string text = Encoding.UTF8.GetString(body, offset, body.Length - offset);
            JsonObject msg = (text.Trim().Length > 0 ? JsonNode.Parse(text) : null) as JsonObject ?? new JsonObject();
            // Handlers are looked up by the last part of the route; the names are unique.
            JsonObject reply = Route(c, route.Substring(route.LastIndexOf('.') + 1), msg);
            if (type == MessageType.REQUEST)
            {
                List<byte> bytes = new List<byte>();
                bytes.Add((byte)((int)MessageType.RESPONSE << 1));
                do
                {
                    byte b = (byte)(id & 0x7F);
                    id >>= 7;
                    bytes.Add(id != 0 ? (byte)(b | 0x80) : b);
                } while (id != 0);
                bytes.AddRange(Encoding.UTF8.GetBytes((reply ?? Code(200)).ToJsonString()));
                Send(c, PackageProtocol.encode(PackageType.DATA, bytes.ToArray()));
            }
        }

        private JsonObject Route(Conn c, string name, JsonObject b)
        {
            switch (name)
            {
                case "queryEntry":
                    if (Int(b, "versionCode") != 1)
                    {
                        return new JsonObject { ["code"] = 500, ["errorCode"] = 2 };
                    }
                    return new JsonObject { ["code"] = 200, ["host"] = "127.0.0.1", ["port"] = port };
                case "isLogin":
                    return Code(Find(Str(b, "username")) != null ? 200 : 404);
                case "loginPlayFab":
                    return Login(c, Str(b, "Username"), Str(b, "SessionTicket"));
                case "loginBot":
                    return Login(c, Str(b, "username"), Str(b, "password"));
                case "logout":
                    Logout(c);
                    return Code(200);
            }
            if (c.Uid == null)
            {
                return Code(500);
            }
            Match m = c.Match;
            int side = m != null ? m.SideOf(c) : -1;
            switch (name)
            {
                case "setUserAvatar":
                    avatars[c.Uid] = Int(b, "avatarId");
                    return Code(200);
                case "getUserAvatar":
                    return GetUserAvatar(Str(b, "username"));
                case "getOnlineFriendList":
                    return GetOnlineFriendList(b["friendList"] as JsonArray);
                case "sendFriendMessage":
                    return SendFriendMessage(c, Find(Str(b, "username")), Str(b, "message"));
                case "sendMatchRequest":
                    return SendMatchRequest(c, Find(Str(b, "targetUid")));
                case "refuseMatchRequest":
                    return PushTo(Find(Str(b, "targetUid")), "onMatchInvitationRefuse", new JsonObject { ["code"] = 200, ["sender"] = c.Uid });
                case "enterLobby":
                    c.InLobby = true;
                    JsonArray history = new JsonArray();
                    foreach (JsonObject line in lobbyHistory)
                    {
                        history.Add(line.DeepClone());
                    }
                    Push(c, "onChatLobbyHistory", new JsonObject { ["code"] = 200, ["history"] = history });
                    return Code(200);
                case "leaveLobby":
                    c.InLobby = false;
                    queue.Remove(c);
                    return Code(200);
                case "pingLobby":
                    return Code(200);
                case "findOpponent":
                    FindOpponent(c);
                    return Code(200);
                case "cancelFindOpponent":
                    queue.Remove(c);
                    return Code(200);
                case "createRoom":
                    return new JsonObject { ["code"] = 200, ["rid"] = RoomOf(c) };
                case "deleteRoom":
                    DeleteRooms(c);
                    return Code(200);
                case "joinRoom":
                    return JoinRoom(c, Str(b, "rid"));
                case "chatLobby":
                    return ChatLobby(c, Str(b, "message"));
                case "getNumberOfMatchDatabase":
                    JsonArray meta = new JsonArray();
                    foreach (JsonNode game in challenges)
                    {
                        meta.Add(new JsonObject { ["gameState"] = game["gameState"].DeepClone(), ["moveSize"] = game["moves"].AsArray().Count });
                    }
                    return new JsonObject { ["code"] = 200, ["size"] = challenges.Count, ["meta"] = new JsonObject { ["matches"] = meta } };
                case "getMatchDatabase":
                    int index = Int(b, "index");
                    if (index < 0 || index >= challenges.Count)
                    {
                        return Code(404);
                    }
                    return new JsonObject { ["code"] = 200, ["data"] = challenges[index].DeepClone() };
                case "pingMatch":
                    Push(c, "onPingMatch", new JsonObject { ["code"] = 200, ["msg"] = "pong" });
                    return null;
                case "leaveMatch":
                    LeaveMatch(c);
                    return Code(200);
                case "clientReady":
                    if (side >= 0 && m.State == 0)
                    {
                        m.Ready[side] = true;
                        if (m.Ready[0] && m.Ready[1])
                        {
                            StartGame(m);
                        }
                    }
                    return null;
                case "askForReady":
                    if (m != null && m.State == 1)
                    {
                        Push(c, "onStartMatch", StartInfo(m));
                    }
                    return null;
                case "makeMove":
                case "isValidMove":
                    int move = Int(b, "move");
                    if (side < 0 || m.State != 1 || (m.Engine.isRedTurn() ? 0 : 1) != side || !m.Engine.isValidMove(move))
                    {
                        return m != null ? Sync(m, 404) : Code(500);
                    }
                    if (name == "makeMove")
                    {
                        MakeMove(m, c, move);
                    }
                    return Code(200);
                case "reportMoveTimeOut":
                    if (side >= 0 && m.State == 1 && (DateTime.UtcNow - m.LastMoveTime).TotalMilliseconds > moveTimeOut)
                    {
                        PushAll(m, "onMoveTimeOut", Code(200));
                        GameOver(m, m.Engine.isRedTurn() ? 1 : 0);
                    }
                    return null;
                case "claimWin":
                    return Claim(m, c, side, 1);
                case "claimDraw":
                    return Claim(m, c, side, 2);
                case "claimLose":
                    return Claim(m, c, side, 3);
                case "refuseClaim":
                    if (side >= 0)
                    {
                        m.Claims[0] = m.Claims[1] = 0;
                        PushPlayers(m, "onRefuseClaim", new JsonObject { ["code"] = 200, ["uid"] = c.Uid });
                    }
                    return null;
                case "cancelMatch":
                    if (side >= 0)
                    {
                        PushPlayers(m, "onCancelMatch", new JsonObject { ["code"] = 200, ["uid"] = c.Uid });
                        m.State = 2;
                        m.Phase++;
                    }
                    return null;
                case "reMatch":
                    return ReMatch(m, side);
                case "friendRequest":
                case "friendRequestAnswer":
                    string target = Str(b, "uid") ?? (side >= 0 ? m.Uids[1 - side] : null);
                    JsonObject push = new JsonObject { ["code"] = 200, ["username"] = c.Uid };
                    if (name == "friendRequestAnswer")
                    {
                        push["accept"] = Int(b, "accept");
                        return PushTo(Find(target), "onFriendRequestAnswer", push);
                    }
                    return PushTo(Find(target), "onFriendRequest", push);
                case "getFEN":
                    return m != null ? Sync(m, 200) : Code(404);
                case "getListOfMatchs":
                    JsonArray list = new JsonArray();
                    foreach (Match x in matches)
                    {
                        if (x.State == 1 && !x.Locked)
                        {
                            list.Add(new JsonObject { ["uid1"] = x.Uids[0], ["uid2"] = x.Uids[1] });
                        }
                    }
                    return new JsonObject { ["code"] = 200, ["matchs"] = list };
                case "joinToViewMatch":
                    return JoinToView(c, Str(b, "uid"));
                case "setMatchLockState":
                    if (side < 0)
                    {
                        return Code(404);
                    }
                    m.Locked = Int(b, "lock") == 1;
                    return Code(200);
            }
            return Code(404);
        }

        private JsonObject Login(Conn c, string name, string secret)
        {
            Conn other = Find(name);
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(secret) || (other != null && other != c))
            {
                return Code(500);
            }
            if (c.Uid != name)
            {
                Logout(c);
                c.Uid = name;
            }
            Console.WriteLine("login " + name);
            return Code(200);
        }

        /// <summary>
        /// Also run when a connection closes: leaves the lobby, the queue, its rooms and its match.
        /// </summary>
        private void Logout(Conn c)
        {
            if (c.Uid == null)
            {
                return;
            }
            c.InLobby = false;
            queue.Remove(c);
            DeleteRooms(c);
            LeaveMatch(c);
            c.Uid = null;
        }

        private JsonObject GetUserAvatar(string name)
        {
            int avatar;
            if (name != null && avatars.TryGetValue(name, out avatar))
            {
                return new JsonObject { ["code"] = 200, ["avatarId"] = avatar };
            }
            return Find(name) != null ? new JsonObject { ["code"] = 200, ["avatarId"] = 0 } : Code(404);
        }

        private JsonObject GetOnlineFriendList(JsonArray friends)
        {
            JsonArray result = new JsonArray();
            if (friends != null)
            {
                foreach (JsonNode f in friends)
                {
                    JsonObject friend = f as JsonObject ?? new JsonObject();
                    string name = Str(friend, "username");
                    int avatar;
                    string avatarId = name != null && avatars.TryGetValue(name, out avatar) ? avatar.ToString() : Str(friend, "avatarId") ?? "0";
                    result.Add(new JsonObject { ["username"] = name, ["online"] = Find(name) != null ? 1 : 0, ["avatarId"] = avatarId });
                }
            }
            return new JsonObject { ["code"] = 200, ["friendList"] = result };
        }

        private JsonObject SendFriendMessage(Conn c, Conn friend, string message)
        {
            if (friend == null)
            {
                return Code(501);
            }
            Push(friend, "onFriendMessage", new JsonObject { ["code"] = 200, ["sender"] = c.Uid, ["message"] = message });
            return Code(200);
        }

        private JsonObject SendMatchRequest(Conn c, Conn target)
        {
            if (target == null)
            {
                return Code(512);
            }
            if (target.Match != null && target.Match.SideOf(target) >= 0)
            {
                return Code(510);
            }
            Push(target, "onMatchInvitation", new JsonObject { ["code"] = 200, ["sender"] = c.Uid, ["rid"] = RoomOf(c) });
            return Code(200);
        }

        private JsonObject ChatLobby(Conn c, string message)
        {
            lobbyHistory.Add(new JsonObject { ["uid"] = c.Uid, ["message"] = message });
            if (lobbyHistory.Count > 50)
            {
                lobbyHistory.RemoveAt(0);
            }
            foreach (Conn other in conns)
            {
                if (other != c && other.InLobby && other.Uid != null)
                {
                    Push(other, "onChatLobby", new JsonObject { ["code"] = 200, ["uid"] = c.Uid, ["message"] = message });
                }
            }
            return Code(200);
        }

        private void FindOpponent(Conn c)
        {
            if (queue.Contains(c))
            {
                return;
            }
            if (queue.Count > 0)
            {
                Conn first = queue[0];
                NewMatch(first, c);
            }
            else
            {
                queue.Add(c);
            }
        }

        private string RoomOf(Conn c)
        {
            foreach (KeyValuePair<string, Conn> room in rooms)
            {
                if (room.Value == c)
                {
                    return room.Key;
                }
            }
            string rid;
            do
            {
                rid = string.Empty;
                for (int i = 0; i < 5; i++)
                {
                    rid += (char)('A' + random.Next(26));
                }
            } while (rooms.ContainsKey(rid));
            rooms[rid] = c;
            return rid;
        }

        private void DeleteRooms(Conn c)
        {
            foreach (string rid in new List<string>(rooms.Keys))
            {
                if (rooms[rid] == c)
                {
                    rooms.Remove(rid);
                }
            }
        }

        private JsonObject JoinRoom(Conn c, string rid)
        {
            Conn owner;
            rid = rid != null ? rid.ToUpperInvariant() : string.Empty;
            if (!rooms.TryGetValue(rid, out owner))
            {
                return Code(404);
            }
            if (owner == c)
            {
                return Code(405);
            }
            rooms.Remove(rid);
            NewMatch(owner, c);
            return Code(200);
        }

        private void NewMatch(Conn red, Conn black)
        {
            Match m = new Match();
            foreach (Conn c in new Conn[] { red, black })
            {
                LeaveMatch(c);
                queue.Remove(c);
                c.InLobby = false;
                c.Match = m;
            }
            m.Players[0] = red;
            m.Players[1] = black;
            m.Uids[0] = red.Uid;
            m.Uids[1] = black.Uid;
            m.Engine = new EngineApi();
            m.Engine.init();
            m.Engine.setGameMode(2);
            m.Engine.setCallBack(m);
            m.Engine.newGame();
            matches.Add(m);
            PushAll(m, "onFoundOpponent", new JsonObject
            {
                ["code"] = 200, ["uid1"] = red.Uid, ["uid2"] = black.Uid,
                ["readyTimeOut"] = readyTimeOut, ["moveTimeOut"] = moveTimeOut
            });
            StartReadyTimer(m);
        }

        /// <summary>
        /// After readyTimeOut, a side that sent clientReady while the other did not gets
        /// onReadyTimeOut.
        /// </summary>
        private void StartReadyTimer(Match m)
        {
            int phase = ++m.Phase;
            if (m.ReadyTimer != null)
            {
                m.ReadyTimer.Dispose();
            }
            m.ReadyTimer = new Timer(o =>
            {
                lock (sync)
                {
                    if (m.Phase == phase && m.State == 0 && m.Ready[0] != m.Ready[1])
                    {
                        Conn ready = m.Players[m.Ready[0] ? 0 : 1];
                        if (ready != null)
                        {
                            Push(ready, "onReadyTimeOut", Code(200));
                        }
                        Flush();
                    }
                }
            }, null, readyTimeOut, Timeout.Infinite);
        }

        private void StartGame(Match m)
        {
            m.State = 1;
            m.Phase++;
            m.Claims[0] = m.Claims[1] = 0;
            m.Result = (int)GameState.Playing;
            m.Engine.setGameMode(2);
            m.Engine.newGame();
            m.LastMove = -1;
            m.LastMoveTime = DateTime.UtcNow;
            PushAll(m, "onStartMatch", StartInfo(m));
        }

        private void MakeMove(Match m, Conn c, int move)
        {
            m.Engine.makeMove(move);
            m.Engine.update();
            m.LastMove = move;
            m.LastMoveTime = DateTime.UtcNow;
            PushAll(m, "onMove", new JsonObject { ["code"] = 200, ["uid"] = c.Uid, ["move"] = move });
            int result = m.Result != (int)GameState.Playing ? m.Result : (int)m.Engine.getGameState();
            if (result != (int)GameState.Playing)
            {
                GameOver(m, result == -1 ? 0 : result == 1 ? 1 : -1);
            }
        }

        private JsonObject Claim(Match m, Conn c, int side, int claim)
        {
            if (side < 0 || m.State != 1)
            {
                return Code(404);
            }
            m.Claims[side] = claim;
            PushPlayers(m, "onClaim", new JsonObject { ["code"] = 200, ["uid"] = c.Uid, ["claim"] = claim });
            int other = m.Claims[1 - side];
            if (claim == 1 && other == 3)
            {
                GameOver(m, side);
            }
            else if (claim == 3 && other == 1)
            {
                GameOver(m, 1 - side);
            }
            else if (claim == 2 && other == 2)
            {
                GameOver(m, -1);
            }
            return Code(200);
        }

        /// <summary>
        /// winner is the winning side, or -1 for a draw.
        /// </summary>
        private void GameOver(Match m, int winner)
        {
            m.State = 2;
            m.Phase++;
            PushAll(m, "onGameOver", new JsonObject
            {
                ["code"] = 200, ["draw"] = winner < 0 ? 1 : 0,
                ["win"] = winner < 0 ? string.Empty : m.Uids[winner],
                ["lose"] = winner < 0 ? string.Empty : m.Uids[1 - winner]
            });
            Record(m.Uids, winner);
        }

        /// <summary>
        /// Counts the result in the players' statistics in the PlayFab stand-in's account store
        /// (its file in this working directory): a win, a lose or a draw each, and 10 points for the
        /// winner. A player with no account there (a Bot) is skipped.
        /// </summary>
        private static void Record(string[] uids, int winner)
        {
            AccountStore.Change(text =>
            {
                JsonArray accounts = text.Length > 0 ? JsonNode.Parse(text).AsArray() : new JsonArray();
                foreach (JsonNode account in accounts)
                {
                    int side = Array.IndexOf(uids, (string)account["Username"]);
                    if (side >= 0)
                    {
                        JsonObject stats = account["Statistics"].AsObject();
                        string name = winner < 0 ? "draw" : side == winner ? "win" : "lose";
                        stats[name] = (int)stats[name] + 1;
                        stats["score"] = (int)stats["score"] + (side == winner ? 10 : 0);
                    }
                }
                return accounts.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            });
        }

        /// <summary>
        /// The first reMatch after a game swaps the colours and waits for two clientReady again.
        /// </summary>
        private JsonObject ReMatch(Match m, int side)
        {
            if (side < 0 || m.Players[0] == null || m.Players[1] == null || m.State == 1)
            {
                return Code(404);
            }
            if (m.State == 2)
            {
                Array.Reverse(m.Players);
                Array.Reverse(m.Uids);
                m.Ready[0] = m.Ready[1] = false;
                m.State = 0;
                StartReadyTimer(m);
            }
            return Code(200);
        }

        private JsonObject JoinToView(Conn c, string uid)
        {
            foreach (Match m in matches)
            {
                if (!m.Locked && m.State != 2 && uid != null && (uid == m.Uids[0] && m.Players[0] != null || uid == m.Uids[1] && m.Players[1] != null))
                {
                    LeaveMatch(c);
                    m.Viewers.Add(c);
                    c.Match = m;
                    return Sync(m, 200);
                }
            }
            return Code(404);
        }

        /// <summary>
        /// A leaving player ends the game and the others get onLeaveMatch; a viewer leaves quietly.
        /// The match goes when no player is left.
        /// </summary>
        private void LeaveMatch(Conn c)
        {
            Match m = c.Match;
            if (m == null)
            {
                return;
            }
            c.Match = null;
            if (m.Viewers.Remove(c))
            {
                return;
            }
            m.Players[m.SideOf(c)] = null;
            m.State = 2;
            m.Phase++;
            PushAll(m, "onLeaveMatch", new JsonObject { ["code"] = 200, ["uid"] = c.Uid });
            if (m.Players[0] == null && m.Players[1] == null)
            {
                foreach (Conn viewer in m.Viewers)
                {
                    viewer.Match = null;
                }
                DropMatch(m);
                matches.Remove(m);
            }
        }

        private void DropMatch(Match m)
        {
            if (m.ReadyTimer != null)
            {
                m.ReadyTimer.Dispose();
            }
            m.Engine.dispose();
        }

        private JsonObject StartInfo(Match m)
        {
            return new JsonObject { ["code"] = 200, ["fen"] = m.Engine.getFen(), ["uid1"] = m.Uids[0], ["uid2"] = m.Uids[1] };
        }

        private JsonObject Sync(Match m, int code)
        {
            JsonObject o = new JsonObject
            {
                ["code"] = code, ["fen"] = m.Engine.getFen(), ["uid1"] = m.Uids[0], ["uid2"] = m.Uids[1],
                ["gameOver"] = m.State != 1
            };
            if (m.LastMove >= 0)
            {
                o["lastMove"] = m.LastMove;
            }
            return o;
        }

        private Conn Find(string uid)
        {
            foreach (Conn c in conns)
            {
                if (uid != null && c.Uid == uid)
                {
                    return c;
                }
            }
            return null;
        }

        private JsonObject PushTo(Conn target, string route, JsonObject msg)
        {
            if (target == null)
            {
                return Code(404);
            }
            Push(target, route, msg);
            return Code(200);
        }

        private void PushPlayers(Match m, string route, JsonObject msg)
        {
            foreach (Conn c in m.Players)
            {
                if (c != null)
                {
                    Push(c, route, msg);
                }
            }
        }

        private void PushAll(Match m, string route, JsonObject msg)
        {
            PushPlayers(m, route, msg);
            foreach (Conn c in m.Viewers)
            {
                Push(c, route, msg);
            }
        }

        /// <summary>
        /// Queued until Flush, so a request's response goes out before the pushes it caused.
        /// </summary>
        private void Push(Conn c, string route, JsonObject msg)
        {
            byte[] routeBytes = Encoding.UTF8.GetBytes(route);
            List<byte> bytes = new List<byte>();
            bytes.Add((byte)((int)MessageType.PUSH << 1));
            bytes.Add((byte)routeBytes.Length);
            bytes.AddRange(routeBytes);
            bytes.AddRange(Encoding.UTF8.GetBytes(msg.ToJsonString()));
            outbox.Add(new KeyValuePair<Conn, byte[]>(c, PackageProtocol.encode(PackageType.DATA, bytes.ToArray())));
        }

        private void Flush()
        {
            foreach (KeyValuePair<Conn, byte[]> item in outbox)
            {
                Send(item.Key, item.Value);
            }
            outbox.Clear();
        }

        private static void Send(Conn c, byte[] data)
        {
            try
            {
                c.Socket.Send(data);
            }
            catch (Exception)
            {
            }
        }

        private static JsonObject Code(int code)
        {
            return new JsonObject { ["code"] = code };
        }

        /// <summary>
        /// Values may come as JSON strings or numbers.
        /// </summary>
        private static string Str(JsonObject o, string key)
        {
            JsonNode n = o[key];
            string s;
            if (n is JsonValue && n.AsValue().TryGetValue(out s))
            {
                return s;
            }
            return n != null ? n.ToJsonString() : null;
        }

        private static int Int(JsonObject o, string key)
        {
            int i;
            return int.TryParse(Str(o, key), out i) ? i : 0;
        }
    }
}
