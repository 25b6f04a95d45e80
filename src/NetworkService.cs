/*
 * Wraps a Pomelo client into one game-networking service. It first asks a gate server for a
 * connector address, then reconnects to that connector, and after that offers login, lobby, room,
 * match, chat and friend operations as request or notify calls. Each request files its caller's
 * callback in callbacksMap under a fresh id from the static requestId counter, then takes it back
 * out when the reply arrives. Request callbacks take a leading bool that is true on failure.
 * Server pushes registered after connecting update shared state (InLobby, FindingOpponent,
 * InMatch, player uids, colour, chat lists) and then fire the public Action fields. A PlayFab
 * friend list is cached alongside.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Pomelo.DotNetClient;
using SimpleJSON;
using CSharpCChessEngine;
using PlayFab;
using PlayFab.ClientModels;

/// <summary>
/// Two instances can exist: the shared one from GetInstance and the bot one from GetBotInstance.
/// Each keeps its own client, callbacks map and chat state, but requestId is static, so request ids
/// are unique across both.
/// </summary>
public class NetworkService
{
	/// <summary>
	/// Default gate address. When the POMELO_HOST environment variable is set, GetConnectorAddress
	/// uses it in place of HOST, while PORT is used unchanged. The connector address used
	/// afterwards comes from the gate's reply, not from these constants.
	/// </summary>
	private const string HOST = "203.0.113.10";
	private const int PORT = 3014;

    /// <summary>
    /// Second, independent instance, created lazily by GetBotInstance and never the same object as
    /// the one GetInstance returns.
    /// </summary>
    private static NetworkService botInstance;

    /// <summary>
    /// Friends list from PlayFab. It stays null until the first fetch succeeds and is set back to
    /// null by a failed fetch or by RefreshFriendsCache.
    /// </summary>
    private List<FriendInfo> FriendListCache;
    /// <summary>
    /// True while a PlayFab friends request is in flight, so neither InitFriendsCache nor
    /// RefreshFriendsCache starts a second one.
    /// </summary>
    private bool GettingFriends;

    /// <summary>
    /// Set by AuthenticateSessionTicket before the reply arrives, and by LoginAsBot only on
    /// success. Push and reply handlers compare it with uid1 to decide this player's colour and the
    /// opponent.
    /// </summary>
    public string Username;

    /// <summary>
    /// Current connection: the gate client during GetConnectorAddress, then the connector client.
    /// It is disposed and set to null on disconnect, and each request method checks it for null
    /// before sending.
    /// </summary>
    private PomeloClient pomelo;

    /// <summary>
    /// Connector address returned by the gate. A non-null host also tells GetConnectorAddress that
    /// initialisation already happened; only the connector's disconnect handler sets it back to
    /// null.
    /// </summary>
    private String host;
    private int port;
    /// <summary>
    /// Volatile because the connection callbacks write it while other code reads it through
    /// IsConnectedToConnector and AuthenticateSessionTicket. It becomes true once the connector
    /// handshake completes and false on disconnect.
    /// </summary>
    private volatile bool connectedToConnector;

    /// <summary>
    /// Called by the disconnect handlers of both the gate and the connector client. None of the
    /// Clear*Callback methods resets it.
    /// </summary>
    public Action OnDisconnected;

    /// <summary>
    /// Arguments are uid1, uid2, the ready timeout and the move timeout, taken from an
    /// onFoundOpponent push with code 200.
    /// </summary>
    public Action<string, string, int, int> OnFoundOpponent;
    public Action<string> OnPing;

    /// <summary>
    /// Player uids as sent by onFoundOpponent. In the later start, ready, move and FEN messages,
    /// uid1 is the red side.
    /// </summary>
    public string player1Uid;
    public string player2Uid;

    public Action<string> OnPingMatch;
    public Action<string, string> OnMatchInvitation;
    public Action<string> OnMatchInvitationRefuse;
    public Action<string> OnLeaveMatch;
    public Action<string, string, string> OnStartMatch;
    public Action<string, string, string> OnMatchReady;
    public Action OnReadyTimeOut;
    public Action<string, int> OnMove;
    public Action OnMoveTimeOut;
    public Action<bool, string, string> OnGameOver;
    public Action<string, int> OnClaim;
    public Action<string> OnFriendRequest;
    public Action<string, bool> OnFriendRequestAnswer;
    public Action<string> OnRefuseClaim;
    public Action<string> OnCancelMatch;

    /// <summary>
    /// Red is uid1 and black is uid2. They are refreshed by onStartMatch, onMatchReady, a 404 reply
    /// from MakeMove and a successful GetFEN.
    /// </summary>
    public string redPlayerUid, blackPlayerUid;

    /// <summary>
    /// Starting position, written only by the onStartMatch and onMatchReady pushes.
    /// </summary>
    public string startFen;

    /// <summary>
    /// True when redPlayerUid equals Username. It is recomputed each time the red and black uids
    /// are refreshed.
    /// </summary>
    public bool thisPlayerPlayRed = false;

    // Challenge purpose
    public string oppName;

    //need to Login Pomelo if want to send friend message
    public bool IsLogin;

    /// <summary>
    /// Listeners for chat. Lobby lines arrive with "*" as the sender key, and friend messages
    /// arrive with the sender's uid. ClearLobbyCallback empties the list.
    /// </summary>
    public List<Action<string, string>> OnFriendMessages = new List<Action<string, string>>();

    /// <summary>
    /// Incoming friend messages grouped by sender uid. A list is created on a sender's first
    /// message, and only onFriendMessage adds to it.
    /// </summary>
    public Dictionary<string, List<string>> PendingMessage = new Dictionary<string, List<string>>();
    /// <summary>
    /// Per-friend conversation, keyed by the friend's uid. It holds both received messages (sender
    /// is the friend) and sent ones added by AddUserMessageToHistory (sender is Username).
    /// </summary>
    public Dictionary<string, List<ChatMessage>> MessageHistory = new Dictionary<string, List<ChatMessage>>();
    /// <summary>
    /// Lobby chat as "uid:message" lines, seeded with an Admin welcome line.
    /// </summary>
    public List<string> LobbyMessages = new List<string>();

    /// <summary>
    /// Seeds the lobby welcome line and creates callbacksMap, which is declared without an
    /// initializer, so no request can be filed before this runs.
    /// </summary>
    public NetworkService()
    {
        LobbyMessages.Add("Admin:" + Localization.Get("welcome"));
        callbacksMap = new Dictionary<int, object>();
    }

    static NetworkService instance = null;

    /// <summary>
    /// Lazily creates the shared instance on the first call and returns that same object
    /// afterwards.
    /// </summary>
    public static NetworkService GetInstance()
    {
        if (instance == null)
        {
            instance = new NetworkService();
        }
        return instance;
    }

    /// <summary>
    /// Same lazy pattern as GetInstance, but for the separate bot instance.
    /// </summary>
    public static NetworkService GetBotInstance()
    {
        if (botInstance == null)
        {
            botInstance = new NetworkService();
        }
        return botInstance;
    }


    /// <summary>
    /// Starts at most one PlayFab friends fetch, and only when nothing is cached. The result
    /// arrives later through GetFriendListCallback, so GetFriendCache keeps returning null until
    /// then.
    /// </summary>
    public void InitFriendsCache()
    {
        if (FriendListCache == null && !GettingFriends)
        {
            GettingFriends = true;
            // Steam and Facebook friends are excluded, so only the game's own friend links are
            // returned.
            PlayFabClientAPI.GetFriendsList(new GetFriendsListRequest()
            {
                IncludeSteamFriends = false,
                IncludeFacebookFriends = false,
            }, GetFriendListCallback, (PlayFabError err) =>
            {
                // Clearing both fields on error lets the next InitFriendsCache call retry.
                GettingFriends = false;
                FriendListCache = null;
            });
        }
    }

    /// <summary>
    /// Drops the cache and fetches again. While a fetch is running it does nothing, so the
    /// in-flight result is kept instead of being discarded and re-requested.
    /// </summary>
    public void RefreshFriendsCache()
    {
        if (!GettingFriends)
        {
            FriendListCache = null;
            InitFriendsCache();
        }
    }

    void GetFriendListCallback(GetFriendsListResult result)
    {
        FriendListCache = result.Friends;
        GettingFriends = false;
    }

    /// <summary>
    /// Returns null before the first successful fetch and while a refresh is pending, because the
    /// refresh nulls the cache first.
    /// </summary>
    public List<FriendInfo> GetFriendCache()
    {
        return FriendListCache;
    }

    //If Logout, clear all chats
    public void ClearAllChats()
    {
        // New collections replace the old ones rather than being cleared, so a list a caller took
        // earlier keeps its old contents. The welcome line is added back, as in the constructor.
        PendingMessage = new Dictionary<string, List<string>>();
        MessageHistory = new Dictionary<string, List<ChatMessage>>();
        LobbyMessages = new List<string>();
        LobbyMessages.Add("Admin:" + Localization.Get("welcome"));
    }

    /// <summary>
    /// Passes the tick to the current client. It does nothing while no client exists, either before
    /// connecting or after a disconnect has dropped it.
    /// </summary>
    public void Update()
    {
        if (pomelo != null)
        {
            pomelo.Update();
        }
    }

    /// <summary>
    /// Counts conversations with messages, not the messages themselves: the lobby adds 1 if it has
    /// any line, and each sender with a non-empty pending list adds 1. Example: a lobby with 3
    /// lines, PendingMessage {a: 2 messages, b: none} gives 1 + 1 = 2. The lobby normally
    /// contributes 1, because the constructor, ClearAllChats and the lobby history handler each add
    /// the welcome line.
    /// </summary>
    public int GetNumberOfPendingMessage()
    {
        int n = 0;
        if (LobbyMessages.Count > 0)
        {
            n++;
        }

        foreach (List<string> l in PendingMessage.Values)
        {
            if (l.Count > 0)
            {
                n++;
            }
        }

        return n;
    }

    /// <summary>
    /// Detaches the lobby-screen listeners. The friend-request listeners are reset by
    /// ClearMatchCallback instead, and OnDisconnected by neither.
    /// </summary>
    public void ClearLobbyCallback()
    {
        OnPing = null;
        OnFoundOpponent = null;
        OnMatchInvitation = null;
        OnMatchInvitationRefuse = null;
        OnFriendMessages.Clear();
    }

    /// <summary>
    /// Detaches every match-screen listener, plus both friend-request listeners. Pushes that arrive
    /// afterwards are parsed but reach nobody.
    /// </summary>
    public void ClearMatchCallback()
    {
        OnPingMatch = null;
        OnLeaveMatch = null;
        OnStartMatch = null;
        OnMatchReady = null;
        OnReadyTimeOut = null;
        OnMove = null;
        OnMoveTimeOut = null;
        OnGameOver = null;
        OnClaim = null;
        OnRefuseClaim = null;
        OnCancelMatch = null;
        OnFriendRequest = null;
        OnFriendRequestAnswer = null;
    }

    /// <summary>
    /// Besides the listeners, this empties callbacksMap. Replies to requests still pending then
    /// find no callback, because TryGetValue leaves cb null, and are dropped without notice.
    /// </summary>
    public void ClearCallback()
    {
        ClearLobbyCallback();
        ClearMatchCallback();
        callbacksMap.Clear();
    }

    /// <summary>
    /// First connection step. It connects to the gate, sends queryEntry with versionCode 1 and
    /// stores the connector host and port from the reply. It then hands the same callback to
    /// ConnectToConnector, which reports the final result. Callback codes: -1 when already
    /// initialised or initialising, the server's errorCode when the gate refuses, and otherwise
    /// whatever ConnectToConnector reports.
    /// </summary>
    public void GetConnectorAddress(Action<bool, int> callback)
    {
        // Do not reinit server when this method is called
        if (host != null || isIniting)
        {
            // Reports error=true with -1 even when the service is already connected, so callers
            // must treat -1 as "already set up" rather than as a network failure.
            callback(true, -1);
            return;
        }

        // Set before any asynchronous work, so a second call during the handshake returns -1 at
        // once. The gate error path, the disconnect handlers and a completed connector handshake
        // reset it.
        isIniting = true;

        // The callback is filed under this id so that the reply lambda, which runs later, can find
        // and remove it.
        int rid = requestId++;
        callbacksMap.Add(rid, callback);

        // Any earlier client is disposed before a new one is created, so only one connection stays
        // attached to the pomelo field.
        if (pomelo != null)
        {
            pomelo.Dispose();
            pomelo = null;
        }
        pomelo = new PomeloClient();

        // Any terminal network state tears down the gate client, tells the UI and resets all lobby
        // and match flags. Unlike the connector's handler, it leaves host and IsLogin untouched.
        pomelo.NetWorkStateChangedEvent += state =>
        {
            if (state == NetWorkState.DISCONNECTED ||
                state == NetWorkState.CLOSED ||
                state == NetWorkState.ERROR ||
                state == NetWorkState.TIMEOUT)
            {
                if (pomelo != null)
                {
                    pomelo.Dispose();
                    pomelo = null;
                }

                if (OnDisconnected != null)
                {
                    OnDisconnected();
                }

                isIniting = false;
                InLobby = false;
                InMatch = false;
                FindingOpponent = false;
            }
        };

        // The blocking client setup and the connect run from a thread-pool work item, so this
        // method returns before the gate answers.
        ThreadPool.QueueUserWorkItem(o =>
        {
            // An empty JSON object is the handshake payload. Once connected, queryEntry is sent
            // with versionCode 1 so the gate can pick a connector for this client version.
            pomelo.initClient(Environment.GetEnvironmentVariable("POMELO_HOST") ?? HOST, PORT, () =>
            {
                JSONNode msg = empty;

                pomelo.connect(msg, data =>
                {
                    JSONNode msgQuery = new JSONClass();
                    msgQuery.Add("versionCode", 1); //now version is 1
                    pomelo.request("gate.gateHandler.queryEntry", msgQuery, (reply) =>
                    {
                        object cb;
                        // The callback is taken out and removed on both branches, so the map does
                        // not keep entries for finished requests.
                        callbacksMap.TryGetValue(rid, out cb);
                        callbacksMap.Remove(rid);

                        // On code 200 the connector address is stored and the same caller callback
                        // is passed on. The caller hears nothing until the connector connects or
                        // fails.
                        if (GetCode(reply) == 200)
                        {
                            host = JsonHelper.GetString(reply, "host");
                            port = JsonHelper.GetInt(reply, "port");

                            if (cb != null)
                            {
                                ConnectToConnector((Action<bool, int>) cb);
                            }
                        }
                        else
                        {
                            // On a gate refusal, the server's errorCode goes to the caller with
                            // error=true. The gate client is then disposed and isIniting cleared,
                            // so a later call can retry; host stays null in this case.
                            int code = JsonHelper.GetInt(reply, "errorCode");
                            Console.WriteLine("Error code " + code);

                            if (cb != null)
                            {
                                ((Action<bool, int>) cb)(true, code);
                            }

                            if (pomelo != null)
                            {
                                pomelo.Dispose();
                                pomelo = null;
                            }

                            isIniting = false;
                        }

                    });
                });
            });
        });
    }

    /// <summary>
    /// True from the moment a client is created, including during the handshake, until a disconnect
    /// or a gate error disposes it.
    /// </summary>
    public bool HasPomelo()
    {
        return pomelo != null;
    }

    public bool IsConnectedToConnector()
    {
        return connectedToConnector;
    }

    /// <summary>
    /// Second connection step, reached only from a successful gate reply. It replaces the gate
    /// client with a new client connected to host:port. It then reports (false, 0), registers the
    /// push handlers and clears isIniting. It reports -2 if host is null.
    /// </summary>
    void ConnectToConnector(Action<bool, int> callback)
    {
        if (host == null)
        {
            callback(true, -2);
            return;
        }

        // This is a new id even though the callback came from GetConnectorAddress, whose own id
        // was already removed from the map.
        int rid = requestId++;
        callbacksMap.Add(rid, callback);

        // This disposes the gate client. From here on, pomelo refers to the connector connection.
        if (pomelo != null)
        {
            pomelo.Dispose();
            pomelo = null;
        }
        pomelo = new PomeloClient();

        // Unlike the gate handler, this also clears IsLogin, connectedToConnector and host. That
        // lets the next GetConnectorAddress call start again from the gate instead of returning
        // -1.
        pomelo.NetWorkStateChangedEvent += state =>
        {
            if (state == NetWorkState.DISCONNECTED ||
                state == NetWorkState.CLOSED ||
                state == NetWorkState.ERROR ||
                state == NetWorkState.TIMEOUT)
            {
                IsLogin = false;
                if (pomelo != null)
                {
                    pomelo.Dispose();
                    pomelo = null;
                }

                if (OnDisconnected != null)
                {
                    OnDisconnected();
                }

                isIniting = false;
                InLobby = false;
                InMatch = false;
                FindingOpponent = false;
                connectedToConnector = false;

                host = null;
            }
        };

        ThreadPool.QueueUserWorkItem(o =>
        {
            // Uses the host and port from the gate reply. Like the gate step, it runs on a
            // thread-pool work item, so this method returns at once.
            pomelo.initClient(host, port, () =>
            {
                JSONNode msg = empty;

                pomelo.connect(msg, data =>
                {
                    // Set before the caller's callback runs, so a callback that immediately calls
                    // AuthenticateSessionTicket passes that method's connection check.
                    connectedToConnector = true;

                    object cb;
                    callbacksMap.TryGetValue(rid, out cb);
                    callbacksMap.Remove(rid);

                    if (cb != null)
                    {
                        ((Action<bool, int>) cb)(false, 0);
                    }

                    //init callback here
                    registerOnPush(pomelo);
                    // isIniting is cleared only after the push handlers are registered, so a new
                    // GetConnectorAddress cannot start while this client is still being set up.
                    isIniting = false;
                });
            });
        });
    }


    /// <summary>
    /// Every reply and most pushes carry a "code" field, and 200 is the only value the handlers
    /// treat as success.
    /// </summary>
    private int GetCode(JSONNode msg)
    {
        return JsonHelper.GetInt(msg, "code");
    }

    /// <summary>
    /// Binds each server push route to a handler that parses its fields, updates shared state where
    /// needed and invokes the matching public Action if one is set. A handler whose Action is null
    /// still updates state.
    /// </summary>
    void registerOnPush(PomeloClient pomelo)
    {
        // A missing msg field is passed on as an empty string rather than null.
        pomelo.on("onPing", data =>
        {
            string msg = JsonHelper.GetString(data, "msg");

            if (OnPing != null)
            {
                OnPing(msg ?? string.Empty);
            }
        });

        pomelo.on("onRefuseClaim", data =>
        {
            string uid  =JsonHelper.GetString(data, "uid");
            if (OnRefuseClaim != null)
            {
                OnRefuseClaim(uid);
            }
        });

        // The lobby and match flags switch to "in match" before the code is checked, so even a
        // non-200 push moves the state. Timeouts and uids are read only on 200.
        pomelo.on("onFoundOpponent", data =>
        {
            FindingOpponent = false;
            InLobby = false;
            InMatch = true;

            if (GetCode(data) == 200)
            {
                int readyTimeOut = JsonHelper.GetInt(data, "readyTimeOut");
                int moveTimeOut = JsonHelper.GetInt(data, "moveTimeOut");

                player1Uid = JsonHelper.GetString(data, "uid1");
                player2Uid = JsonHelper.GetString(data, "uid2");

                // The opponent is whichever uid is not this user. For example, with uid1 "alice",
                // uid2 "bob" and Username "bob", oppName becomes "alice".
                if (player1Uid.Equals(Username))
                {
                    oppName = player2Uid;
                }
                else
                {
                    oppName = player1Uid;
                }

                // The listener fires only when both uids were present in the message.
                if (OnFoundOpponent != null && player1Uid != null && player2Uid != null)
                {
                    OnFoundOpponent(player1Uid, player2Uid, readyTimeOut, moveTimeOut);
                }
            }
        });

        // The listener is called only when the push has a msg field, unlike onPing, which
        // substitutes an empty string.
        pomelo.on("onPingMatch", data =>
        {
            if (data["msg"] != null && OnPingMatch != null)
            {
                OnPingMatch(JsonHelper.GetString(data, "msg"));
            }
        });

        pomelo.on("onLeaveMatch", data =>
        {
            if (GetCode(data) == 200)
            {
                string uid = JsonHelper.GetString(data, "uid");

                if (OnLeaveMatch != null)
                {
                    OnLeaveMatch(uid);
                }
            }
        });

        // On code 200 it stores the starting FEN and the sides (uid1 red, uid2 black), works out
        // this player's colour and opponent, then notifies. FindingOpponent is cleared here in
        // case onFoundOpponent was not seen first.
        pomelo.on("onStartMatch", data =>
        {
            if (GetCode(data) == 200)
            {
                FindingOpponent = false;

                startFen = JsonHelper.GetString(data, "fen");
                redPlayerUid = JsonHelper.GetString(data, "uid1");
                blackPlayerUid = JsonHelper.GetString(data, "uid2");

                // The colour rule: Username equal to uid1 means this player is red and the
                // opponent is uid2; any other value, null included, means black.
                if (redPlayerUid.Equals(Username))
                {
                    thisPlayerPlayRed = true;
                    oppName = blackPlayerUid;
                }
                else
                {
                    thisPlayerPlayRed = false;
                    oppName = redPlayerUid;
                }

                if (OnStartMatch != null)
                {
                    OnStartMatch(startFen, redPlayerUid, blackPlayerUid);
                }
            }
        });

        // Same parsing and colour rule as onStartMatch, but it leaves FindingOpponent alone and
        // reports through OnMatchReady instead.
        pomelo.on("onMatchReady", data =>
        {
            if (GetCode(data) == 200)
            {
                startFen = JsonHelper.GetString(data, "fen");
                redPlayerUid = JsonHelper.GetString(data, "uid1");
                blackPlayerUid = JsonHelper.GetString(data, "uid2");

                if (redPlayerUid.Equals(Username))
                {
                    thisPlayerPlayRed = true;
                    oppName = blackPlayerUid;
                }
                else
                {
                    thisPlayerPlayRed = false;
                    oppName = redPlayerUid;
                }

                if (OnMatchReady != null)
                {
                    OnMatchReady(startFen, redPlayerUid, blackPlayerUid);
                }
            }
        });

        pomelo.on("onReadyTimeOut", data =>
        {
            if (GetCode(data) == 200)
            {
                if (OnReadyTimeOut != null)
                {
                    OnReadyTimeOut();
                }
            }
        });

        // Passes on the mover's uid and the move as the integer the server sent. No board state is
        // kept here.
        pomelo.on("onMove", data =>
        {
            if (GetCode(data) == 200)
            {
                if (OnMove != null)
                {
                    OnMove(JsonHelper.GetString(data, "uid"), JsonHelper.GetInt(data, "move"));
                }
            }
        });

        pomelo.on("onMoveTimeOut", data =>
        {
            if (GetCode(data) == 200)
            {
                if (OnMoveTimeOut != null)
                {
                    OnMoveTimeOut();
                }
            }
        });

        // The draw flag is true only when "draw" equals 1. The win and lose fields are passed on
        // as strings.
        pomelo.on("onGameOver", data =>
        {
            if (GetCode(data) == 200)
            {
                if (OnGameOver != null)
                {
                    OnGameOver(JsonHelper.GetInt(data, "draw") == 1, JsonHelper.GetString(data, "win"), JsonHelper.GetString(data, "lose"));
                }
            }
        });

        // Passes on the claiming uid and the claim value as sent by the server. Claim() uses the
        // same kind of value to choose its route.
        pomelo.on("onClaim", data =>
        {
            if (GetCode(data) == 200)
            {
                if (OnClaim != null)
                {
                    OnClaim(JsonHelper.GetString(data, "uid"), JsonHelper.GetInt(data, "claim"));
                }
            }
        });

        pomelo.on("onCancelMatch", data =>
        {
            if (GetCode(data) == 200)
            {
                if (OnCancelMatch != null)
                {
                    OnCancelMatch(JsonHelper.GetString(data, "uid"));
                }
            }
        });

        // Replaces the local lobby log with the server's history: it clears the list, adds the
        // welcome line back, then adds each entry as "uid:message". Every listener is notified
        // once per entry with "*" as the sender key.
        pomelo.on("onChatLobbyHistory", data =>
        {
            JSONArray history = JsonHelper.GetArray(data, "history");

            // Clearing first means a repeated history push does not duplicate lines already shown.
            LobbyMessages.Clear();
            LobbyMessages.Add("Admin:" + Localization.Get("welcome"));

            int len = history.Count;
            for (int i = 0; i < len; ++i)
            {
                JSONNode entry = history[i];
                string uid = JsonHelper.GetString(entry, "uid");
                string message = JsonHelper.GetString(entry, "message");
                string messageFormatted = string.Format("{0}:{1}", uid, message);
                LobbyMessages.Add(messageFormatted);
                foreach (var cb in OnFriendMessages)
                {
                    cb("*", messageFormatted);
                }
            }
        });

        // A single live lobby line, formatted and broadcast the same way as one history entry.
        pomelo.on("onChatLobby", data =>
        {
            string uid = JsonHelper.GetString(data, "uid");
            string message = JsonHelper.GetString(data, "message");
            string messageFormatted = string.Format("{0}:{1}", uid, message);
            LobbyMessages.Add(messageFormatted);
            foreach (var cb in OnFriendMessages)
            {
                cb("*", messageFormatted);
            }
        });

        // Records a friend's message twice, as unread in PendingMessage and as conversation in
        // MessageHistory, both keyed by the sender's uid. It then notifies every listener with
        // that uid as the key.
        pomelo.on("onFriendMessage", data =>
        {
            string senderUid = JsonHelper.GetString(data, "sender");
            string message = JsonHelper.GetString(data, "message");

            // A per-sender list is created on the sender's first message and reused afterwards.
            List<string> list;
            if (PendingMessage.ContainsKey(senderUid))
            {
                list = PendingMessage[senderUid];
            }
            else
            {
                list = new List<string>();
                PendingMessage.Add(senderUid, list);
            }
            list.Add(message);

            List<ChatMessage> history;
            if (MessageHistory.ContainsKey(senderUid))
            {
                history = MessageHistory[senderUid];
            }
            else
            {
                history = new List<ChatMessage>();
                MessageHistory.Add(senderUid, history);
            }
            history.Add(new ChatMessage(senderUid, message));

            foreach (var cb in OnFriendMessages)
            {
                cb(senderUid, message);
            }
        });

        pomelo.on("onMatchInvitation", data =>
        {
            if (OnMatchInvitation != null)
            {
                OnMatchInvitation(JsonHelper.GetString(data, "sender"), JsonHelper.GetString(data, "rid"));
            }
        });

        pomelo.on("onMatchInvitationRefuse", data =>
        {
            if (OnMatchInvitationRefuse != null)
            {
                OnMatchInvitationRefuse(JsonHelper.GetString(data, "sender"));
            }
        });

        pomelo.on("onFriendRequest", data =>
        {
            if (OnFriendRequest != null)
            {
                OnFriendRequest(JsonHelper.GetString(data, "username"));
            }
        });

        pomelo.on("onFriendRequestAnswer", data =>
        {
            if (OnFriendRequestAnswer != null)
            {
                // Any non-zero "accept" value counts as accepted.
                OnFriendRequestAnswer(JsonHelper.GetString(data, "username"), JsonHelper.GetInt(data, "accept") != 0);
            }
        });
    }

    /// <summary>
    /// Records a message this user sent, filed under the receiver's key with Username as the
    /// sender. That conversation then shows both directions. PendingMessage is left untouched, so
    /// sent messages never count as unread.
    /// </summary>
    public void AddUserMessageToHistory(string receiver, string message)
    {
        List<ChatMessage> history;
        if (MessageHistory.ContainsKey(receiver))
        {
            history = MessageHistory[receiver];
        }
        else
        {
            history = new List<ChatMessage>();
            MessageHistory.Add(receiver, history);
        }
        history.Add(new ChatMessage(Username, message));
    }

    /// <summary>
    /// Uses the same "name:message" format as incoming lobby lines, but notifies no listener.
    /// </summary>
    public void AddUserMessageToLobbyHistory(string message)
    {
        LobbyMessages.Add(string.Format("{0}:{1}", Username, message));
    }

    /// <summary>
    /// Logs the connected player in with a session ticket and isBot 0. With no connector connection
    /// it reports failure at once. On code 200 it sets IsLogin, resets all chat state and reports
    /// success (false).
    /// </summary>
    public void AuthenticateSessionTicket(string username, String sessionTicket, Action<bool> callback)
    {
        if (!connectedToConnector)
        {
            callback(true);
            return;
        }

        int rid = requestId++;
        callbacksMap.Add(rid, callback);

        JSONNode msg = new JSONClass();

        msg.Add("Username", username);
        msg.Add("SessionTicket", sessionTicket);
        msg.Add("isBot", 0);

        // Username is set before the reply and stays set even if the login fails.
        Username = username;

        pomelo.request("connector.entryHandler.loginPlayFab", msg, data =>
        {
            object cb;
            callbacksMap.TryGetValue(rid, out cb);
            callbacksMap.Remove(rid);

            if (GetCode(data) == 200)
            {
                IsLogin = true;
                // A new login starts from empty chats, so messages from an earlier session are
                // dropped.
                ClearAllChats();
                if (cb != null)
                {
                    ((Action<bool>) cb)(false);
                }
            }
            else
            {
                if (cb != null)
                {
                    ((Action<bool>) cb)(true);
                }
            }

        });
    }

    /// <summary>
    /// Asks the server whether the given user is logged in. The result codes are 1 for logged in, 2
    /// for not logged in (reported with error=true) and 3 when no client exists.
    /// </summary>
    public void IsLoginToPomelo(string username, Action<bool, string, int> callback = null)
    {
        // Even with a null callback, the request is sent and a null entry is filed; the reply
        // simply finds nothing to call.
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONClass msg = new JSONClass();
            msg.Add("username", username);

            pomelo.request("connector.entryHandler.isLogin", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string, int>)cb)(false, "Logged in", 1);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string, int>)cb)(true, "Not logged in", 2);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited", 3);
        }
    }

    /// <summary>
    /// Sends logout and, when the reply arrives, clears IsLogin and the lobby and match flags
    /// whatever the result. It does not clear Username or the chat collections.
    /// </summary>
    public void Logout(Action<bool, string> callback = null)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("connector.entryHandler.logout", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                IsLogin = false;
                InLobby = false;
                FindingOpponent = false;
                InMatch = false;

                if (GetCode(data) == 200)
                {
                    if(cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Logged out");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Logged out fail");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// Stores the avatar id on the server for the logged-in user. Only success or failure comes
    /// back.
    /// </summary>
    public void SetUserAvatar(int avatarId, Action<bool, string> callback = null)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONClass msg = new JSONClass();
            msg.Add("avatarId", avatarId);

            pomelo.request("connector.entryHandler.setUserAvatar", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Avatar set");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Avatar set fail");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// Fetches a user's avatar id. On failure, or with no client, the id passed back is 0.
    /// </summary>
    public void GetUserAvatar(string username, Action<bool, string, int> callback = null)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONClass msg = new JSONClass();
            msg.Add("username", username);

            pomelo.request("connector.entryHandler.getUserAvatar", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string, int>)cb)(false, "Avatar got", JsonHelper.GetInt(data, "avatarId"));
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string, int>)cb)(true, "Avatar get fail", 0);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited", 0);
        }
    }

    /// <summary>
    /// InLobby becomes true only on a 200 reply, and a failure message carries the server code.
    /// </summary>
    public void EnterLobby(Action<bool, string> callback = null)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("gameLobby.lobbyHandler.enterLobby", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    InLobby = true;

                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Lobby entered");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Error while entering lobby " + GetCode(data));                        
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// InLobby is cleared as soon as the reply arrives, whether the leave succeeded or not.
    /// </summary>
    public void LeaveLobby(Action<bool, string> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("gameLobby.lobbyHandler.leaveLobby", msg, data =>
            {
                InLobby = false;

                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Left lobby");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Error while leaving lobby");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// Measures one request round trip to the lobby server and reports it in milliseconds as text.
    /// </summary>
    public void PingLobby(Action<bool, string> callback)
    {
        if (pomelo != null)
        {
            // The start time is taken before the callback is filed and the request sent, so the
            // figure includes local queuing and reply dispatch.
            long timeTickStart = DateTime.Now.Ticks;
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("gameLobby.lobbyHandler.pingLobby", msg, data =>
            {

                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        long end = DateTime.Now.Ticks;

                        // Ticks are 100 ns units, and TicksPerMillisecond is 10,000. Example: a
                        // start of 10,000,000 and an end of 10,450,000 ticks gives 450,000 /
                        // 10,000 = 45 ms.
                        double ms = (end - (double)timeTickStart) / TimeSpan.TicksPerMillisecond;

                        ((Action<bool, string>)cb)(false, "Ping successfully take time (ms): " + ms);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Error sending ping");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }


    /// <summary>
    /// Enters matchmaking. FindingOpponent is set only on a 200 reply and is cleared later by
    /// onFoundOpponent, onStartMatch, CancelFindOpponent, Logout or a disconnect.
    /// </summary>
    public void FindOpponent(Action<bool, string> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("gameLobby.lobbyHandler.findOpponent", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    FindingOpponent = true;

                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Finding opponent");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Error while finding opponent");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// FindingOpponent is cleared when the reply arrives, even if the server reports an error.
    /// </summary>
    public void CancelFindOpponent(Action<bool, string> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("gameLobby.lobbyHandler.cancelFindOpponent", msg, data =>
            {
                FindingOpponent = false;

                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Canceled finding opponent");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Error while canceling finding opponent");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// On success the callback receives the new room id from the reply's "rid" field, and null
    /// otherwise.
    /// </summary>
    public void CreateRoom(Action<bool, string, string> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("gameLobby.lobbyHandler.createRoom", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string, string>) cb)(false, "Create room successfully", JsonHelper.GetString(data, "rid"));
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string, string>) cb)(true, "Error while creating room", null);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited", null);
        }
    }

    public void DeleteRoom(Action<bool, string> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("gameLobby.lobbyHandler.deleteRoom", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Delete room successfully");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Error while deleting room");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// Joins a room by id and passes the server code straight through. When no client exists it
    /// reports 400 without contacting anything.
    /// </summary>
    public void JoinRoom(string roomId, Action<bool, int> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = new JSONClass();
            msg.Add("rid", roomId);

            pomelo.request("gameLobby.lobbyHandler.joinRoom", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                int code = GetCode(data);
                if (code == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, int>)cb)(false, code);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, int>)cb)(true, code);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, 400);
        }
    }

    /// <summary>
    /// Posts a line to lobby chat and passes the server code through, or 404 with no client. It
    /// does not add the line to LobbyMessages.
    /// </summary>
    public void SendLobbyMessage(string message, Action<bool, int> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = new JSONClass();
            msg.Add("message", message);

            pomelo.request("gameLobby.lobbyHandler.chatLobby", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);
                int code = GetCode(data);
                if (code == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, int>)cb)(false, code);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, int>)cb)(true, code);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, 404);
        }
    }

    /// <summary>
    /// A notify has no reply and files no callback. Without a client the call does nothing. Any
    /// response comes only as an onPingMatch push.
    /// </summary>
    public void PingMatch()
    {
        if (pomelo != null)
        {
            JSONNode msg = empty;
            pomelo.notify("matchManager.matchHandler.pingMatch", msg);
        }
    }

    /// <summary>
    /// InMatch is cleared as soon as the reply arrives, whatever the code.
    /// </summary>
    public void LeaveMatch(Action<bool, string> callback = null)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("matchManager.matchHandler.leaveMatch", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                InMatch = false;

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Left match");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Error while leaving match");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// Fire-and-forget notify. Nothing is reported if no client exists.
    /// </summary>
    public void ClientReady()
    {
        if (pomelo != null)
        {
            JSONNode msg = empty;
            pomelo.notify("matchManager.matchHandler.clientReady", msg);
        }
    }

    /// <summary>
    /// Fire-and-forget notify, with no reply or callback. Any consequence arrives only as a push.
    /// </summary>
    public void ReportMoveTimeOut()
    {
        if (pomelo != null)
        {
            JSONNode msg = empty;
            pomelo.notify("matchManager.matchHandler.reportMoveTimeOut", msg);
        }
    }

    /// <summary>
    /// Fire-and-forget notify. Without a client it is silently skipped.
    /// </summary>
    public void AskForReady()
    {
        if (pomelo != null)
        {
            JSONNode msg = empty;
            pomelo.notify("matchManager.matchHandler.askForReady", msg);
        }
    }

    /// <summary>
    /// Sends a move and has three outcomes. On 200 the callback gets (false, null). On 404 it
    /// refreshes the side and opponent fields from the reply and passes (true, reply), the "wait
    /// for move" case. Any other code gives (true, null). A caller can tell the 404 case apart by
    /// the non-null node.
    /// </summary>
    public void MakeMove(int move, Action<bool, JSONNode> callback = null)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = new JSONClass();
            msg.Add("move", move);

            pomelo.request("matchManager.matchHandler.makeMove", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                int code = GetCode(data);
                if (code == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, JSONNode>)cb)(false, null);
                    }
                }
                else if (code == 404)
                {
                    // A 404 reply carries uid1 and uid2 in the same red and black layout as
                    // onStartMatch, so the colour rule is applied again here.
                    redPlayerUid = JsonHelper.GetString(data, "uid1");
                    blackPlayerUid = JsonHelper.GetString(data, "uid2");

                    if (redPlayerUid.Equals(Username))
                    {
                        thisPlayerPlayRed = true;
                        oppName = blackPlayerUid;
                    }
                    else
                    {
                        thisPlayerPlayRed = false;
                        oppName = redPlayerUid;
                    }

                    if (cb != null)
                    {
                        //Wait for move - True
                        ((Action<bool, JSONNode>)cb)(true, data);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, JSONNode>) cb)(true, null);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, null);
        }
    }

    /// <summary>
    /// Asks the server to check a move without making it.
    /// </summary>
    public void IsValidMove(int move, Action<bool, string> callback = null)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = new JSONClass();
            msg.Add("move", move);

            pomelo.request("matchManager.matchHandler.isValidMove", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Valid move");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Not valid move");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// Sends a win, draw or lose claim. A claim of 0 returns at once, and so does an unknown value
    /// after logging it; in both cases the callback is not called.
    /// </summary>
    public void Claim(int claim, Action<bool, string> callback)
    {
        if (claim == 0)
        {
            return;
        }

        if (pomelo != null)
        {
            JSONNode msg = empty;

            string path = null;

            // Each claim kind has its own route, and all of them use the shared empty payload.
            switch (claim)
            {
                case EngineConstant.CLAIM_WIN:
                    path = "matchManager.matchHandler.claimWin";
                    break;
                case EngineConstant.CLAIM_DRAW:
                    path = "matchManager.matchHandler.claimDraw";
                    break;
                case EngineConstant.CLAIM_LOSE:
                    path = "matchManager.matchHandler.claimLose";
                    break;
                default:
                    Console.WriteLine("Unknown claim type " + claim);
                    return;
            }

            // The id is allocated only after a route was chosen, so the early returns leave no
            // orphan entry in callbacksMap.
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            pomelo.request(path, msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Claim successfully");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Claim fail");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// Fire-and-forget notify. No result is reported.
    /// </summary>
    public void CancelMatch()
    {
        if (pomelo != null)
        {
            JSONNode msg = empty;
            pomelo.notify("matchManager.matchHandler.cancelMatch", msg);
        }
    }

    /// <summary>
    /// Asks the server for a rematch. Only whether it was sent comes back.
    /// </summary>
    public void ReMatch(Action<bool, string> callback = null)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("matchManager.matchHandler.reMatch", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Rematch request sent");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Unable to send rematch request");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// Sends a friend request to target, or with no uid when target is null.
    /// </summary>
    public void FriendRequest(String target, Action<bool, string> callback = null)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            // A fresh object is built when a uid must be added, because adding it to the shared
            // empty node would change the payload of every later empty request.
            JSONNode msg = target != null ? new JSONClass() : empty;
            if (target != null)
            {
                msg.Add("uid", target);
            }

            pomelo.request("matchManager.matchHandler.friendRequest", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Friend request sent");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Unable to send friend request");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// Answers a friend request, with accept sent as 1 or 0 and the uid included only when given. A
    /// new object is always built, so the shared empty node is never changed.
    /// </summary>
    public void FriendRequestAnswer(String target, Boolean accept, Action<bool, string> callback = null)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = new JSONClass();
            msg.Add("accept", accept ? 1 : 0);

            if (target != null)
            {
                msg.Add("uid", target);
            }

            pomelo.request("matchManager.matchHandler.friendRequestAnswer", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Friend request accepted");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Unable to send friend request response");
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// Fetches the current match position. On 200 it recomputes the sides and opponent from uid1
    /// and uid2 as the start handlers do, then hands the whole reply to the callback. startFen is
    /// not updated.
    /// </summary>
    public void GetFEN(Action<bool, JSONNode> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("matchManager.matchHandler.getFEN", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    redPlayerUid = JsonHelper.GetString(data, "uid1");
                    blackPlayerUid = JsonHelper.GetString(data, "uid2");

                    if (redPlayerUid.Equals(Username))
                    {
                        thisPlayerPlayRed = true;
                        oppName = blackPlayerUid;
                    }
                    else
                    {
                        thisPlayerPlayRed = false;
                        oppName = redPlayerUid;
                    }
                    if (cb != null)
                    {
                        ((Action<bool, JSONNode>)cb)(false, data);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, JSONNode>)cb)(true, null);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, null);
        }
    }

    /// <summary>
    /// Sends the local friend list so the server can report which friends are online. On success
    /// the callback receives the reply's friendList array.
    /// </summary>
    public void GetFriendListOnline(List<FriendInfo> friends, Action<bool, string, JSONArray> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONClass msg = new JSONClass();
            JSONArray arr = new JSONArray();

            foreach (var friend in friends)
            {
                // Entries matching this user's own Username are skipped.
                if (friend.Username == Username) continue;
                JSONClass entry = new JSONClass();
                entry.Add("username", friend.Username);
                // The avatar id is the friend's first PlayFab tag, or "0" when there are none. For
                // example, Tags ["7"] sends "7", and an empty or null tag list sends "0".
                entry.Add("avatarId", friend.Tags != null && friend.Tags.Count > 0 ? friend.Tags[0] : "0");
                arr.Add(entry);
            }

            msg.Add("friendList", arr);

            pomelo.request("connector.entryHandler.getOnlineFriendList", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string, JSONArray>)cb)(false, "Got friend list", data["friendList"].AsArray);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string, JSONArray>)cb)(true, "Error while getting friend list", null);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited", null);
        }
    }

    /// <summary>
    /// Sends a private message and passes the server code through, or 404 with no client. It does
    /// not record the message locally; AddUserMessageToHistory does that separately.
    /// </summary>
    public void SendFriendMessage(String friendUid, String message, Action<bool, int> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONClass msg = new JSONClass();
            // The friend's uid goes in the "username" field.
            msg.Add("username", friendUid);
            msg.Add("message", message);

            pomelo.request("connector.entryHandler.sendFriendMessage", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);
                int code = GetCode(data);
                if (code == 200)
                {
                    if(cb != null)
                    {
                        ((Action<bool, int>)cb)(false, code);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, int>)cb)(true, code);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, 404);
        }
    }

    /// <summary>
    /// Logs in with a username and password through the bot route. Unlike
    /// AuthenticateSessionTicket, Username is set only after a 200 reply, and chat state is not
    /// cleared.
    /// </summary>
    public void LoginAsBot(string username, string password, Action<bool, string> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONClass msg = new JSONClass();
            msg.Add("username", username);
            msg.Add("password", password);

            pomelo.request("connector.entryHandler.loginBot", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    Username = username;
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Login successfully");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Login fail " + GetCode(data));
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// Invites another player to a match and passes the server code through, or 404 with no client.
    /// </summary>
    public void SendMatchInvitation(String targetUid, Action<bool, int> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONClass msg = new JSONClass();
            msg.Add("targetUid", targetUid);

            pomelo.request("connector.entryHandler.sendMatchRequest", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);
                int code = GetCode(data);
                if (code == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, int>)cb)(false, code);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, int>)cb)(true, code);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, 404);
        }
    }

    /// <summary>
    /// Declines a player's match invitation. A failure message includes the server code.
    /// </summary>
    public void RefuseMatchInvitation(String targetUid, Action<bool, string> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONClass msg = new JSONClass();
            msg.Add("targetUid", targetUid);

            pomelo.request("connector.entryHandler.refuseMatchRequest", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(false, "Refuse match request successfully");
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, string>)cb)(true, "Refuse match request fail " + GetCode(data));
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, "Network service is not inited");
        }
    }

    /// <summary>
    /// Fire-and-forget notify declining the opponent's claim. Nothing comes back.
    /// </summary>
    public void RefuseClaim()
    {
        if (pomelo != null)
        {
            JSONNode msg = empty;
            pomelo.notify("matchManager.matchHandler.refuseClaim", msg);
        }
    }

    /// <summary>
    /// On success the callback receives the reply's "matchs" array, and null otherwise.
    /// </summary>
    public void GetListOfMatch(Action<bool, JSONArray> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("matchManager.matchHandler.getListOfMatchs", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, JSONArray>)cb)(false, data["matchs"].AsArray);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, JSONArray>)cb)(true, null);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, null);
        }
    }

    /// <summary>
    /// Joins a match as a viewer by a player's uid. On success the callback receives the whole
    /// reply, and on failure null.
    /// </summary>
    public void ViewMatch(string uid, Action<bool, JSONNode> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONClass msg = new JSONClass();
            msg.Add("uid", uid);

            pomelo.request("matchManager.matchHandler.joinToViewMatch", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, JSONNode>)cb)(false, data);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, JSONNode>)cb)(true, null);

                        Console.WriteLine(GetCode(data));
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, null);
        }
    }

    /// <summary>
    /// Sends the lock state as 1 or 0. The callback gets 200 on success, the server code on
    /// failure, or 0 with no client.
    /// </summary>
    public void LockMatch(bool isLock, Action<bool, int> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONClass msg = new JSONClass();
            msg.Add("lock", isLock ? 1 : 0);

            pomelo.request("matchManager.matchHandler.setMatchLockState", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, int>)cb)(false, 200);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, int>)cb)(true, GetCode(data));
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, 0);
        }
    }

    /// <summary>
    /// Fetches one stored match by index and hands the whole reply to the callback.
    /// </summary>
    public void GetMatchFromDatabase(int index, Action<bool, JSONNode> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONClass msg = new JSONClass();
            msg.Add("index", index);

            pomelo.request("gameLobby.lobbyHandler.getMatchDatabase", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, JSONNode>)cb)(false, data);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, JSONNode>)cb)(true, null);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, null);
        }
    }

    /// <summary>
    /// Asks how many stored matches exist, passing the whole reply through.
    /// </summary>
    public void GetMatchDatabaseSize(Action<bool, JSONNode> callback)
    {
        if (pomelo != null)
        {
            int rid = requestId++;
            callbacksMap.Add(rid, callback);

            JSONNode msg = empty;

            pomelo.request("gameLobby.lobbyHandler.getNumberOfMatchDatabase", msg, data =>
            {
                object cb;
                callbacksMap.TryGetValue(rid, out cb);
                callbacksMap.Remove(rid);

                if (GetCode(data) == 200)
                {
                    if (cb != null)
                    {
                        ((Action<bool, JSONNode>)cb)(false, data);
                    }
                }
                else
                {
                    if (cb != null)
                    {
                        ((Action<bool, JSONNode>)cb)(true, null);
                    }
                }
            });
        }
        else if (callback != null)
        {
            callback(true, null);
        }
    }
    
	/// <summary>
	/// Pending callbacks by request id, stored as object because each request uses a different
	/// Action type. Each reply casts its entry back to the type its own method filed.
	/// </summary>
	private Dictionary<int,object> callbacksMap;
	
	/// <summary>
	/// Static, so the normal and bot instances draw ids from one counter. Post-increment means the
	/// first request gets 0.
	/// </summary>
	private static int requestId = 0;
	
	/// <summary>
	/// Guards GetConnectorAddress against starting a second handshake. It is volatile because the
	/// thread-pool connection callbacks clear it.
	/// </summary>
	private volatile bool isIniting = false;
	
	/// <summary>
	/// Shared empty payload for requests without arguments. The code never adds fields to it;
	/// FriendRequest builds its own object when it needs one.
	/// </summary>
	private JSONNode empty = new JSONClass();
	
	/// <summary>
	/// Set by a successful EnterLobby. It is cleared by LeaveLobby, onFoundOpponent, Logout and the
	/// disconnect handlers.
	/// </summary>
	public bool InLobby;

	/// <summary>
	/// True while matchmaking is running after a successful FindOpponent.
	/// </summary>
	public bool FindingOpponent;
    
    /// <summary>
    /// Set by onFoundOpponent and cleared by LeaveMatch, Logout and the disconnect handlers.
    /// </summary>
    public bool InMatch;

}
