/*
 * Runs an automated online player that pairs a local game engine with a network service. The
 * constructor queues a worker thread that initializes the engine, logs in, enters the lobby and
 * then loops every 100 ms. Each loop pumps the network and the engine, advances the move and ready
 * timers, and runs delayed Task callbacks. The network event handlers registered in SetUpOnline
 * push most of their work into that task list and capture matchId, so work queued for a match that
 * has since ended is dropped. The engine reports its own moves through updateBoard, which sends
 * them to the server via MakeMove.
 */
using UnityEngine;
using System;
using SimpleJSON;
using System.Collections.Generic;
using CSharpCChessEngine;
using System.Threading;

public class Bot : IEngineCallBack
{
    public const bool TERMINATE_ON_ERROR = false;

    private const string Password = "<bot-password>";
    /// <summary>
    /// Timeouts are in seconds; these defaults are replaced by the server's millisecond values when
    /// an opponent is found.
    /// </summary>
    private float ReadyTimeOut = 30;
    private float MoveTimeOut = 60;
    /// <summary>
    /// UseRoom starts false, so JoinLobby takes the find-opponent path by default, and CreateRoom
    /// and roomId only matter when UseRoom is set.
    /// </summary>
    private bool UseFindOpponent = true;
    private bool CreateRoom = true;
    private bool UseRoom;
    private string roomId = "brs";
    private string Username;
    private bool running = true;
    private NetworkService ns = new NetworkService();
    private IEngineApi engine;
    public Action OnStop;
    /// <summary>
    /// Pending delayed actions; the main loop steps each entry by 0.1 per tick and drops it once
    /// IsDone reports true.
    /// </summary>
    private List<Task> tasks = new List<Task>();
    private System.Random random = new System.Random();
    /// <summary>
    /// Bumped whenever a match starts or is abandoned; queued callbacks compare a captured copy
    /// against it and return if it changed.
    /// </summary>
    private int matchId;
    private bool lobbyLocking, gameOver, startMatch, onlinePlayerLeft;
    private int GameMode;
    /// <summary>
    /// Seconds since the last move in the current match, compared against MoveTimeOut.
    /// </summary>
    private float turnCount;
    /// <summary>
    /// readyCount measures seconds since the last ready ask, and readyAskCount counts asks in the
    /// current handshake.
    /// </summary>
    private float readyCount;
    private int readyAskCount;
    private bool waitForOppReady;
    /// <summary>
    /// Counts moves by both sides in the current match: MakeMove increments it for the bot's moves
    /// and OnMove for the opponent's. The claim thresholds read it.
    /// </summary>
    private int moveNum;
    /// <summary>
    /// Starts at -1 so the first updateBoard call passes the change check whatever move number it
    /// carries.
    /// </summary>
    private int lastMoveNum = -1;

    public Bot()
    {
        // Create random username
        Username = NameGenerator.generateName() + random.Next(0, 1000);

        // The bot's whole lifetime runs on a thread-pool thread, so the constructor returns at
        // once.
        ThreadPool.QueueUserWorkItem(delegate
        {
            log("initializing bot " + Username);
            engine = new EngineApi();
            if (!engine.init())
            {
                log("Engine init fail");
                running = false;
                return;
            }
            // Mode 2 is the two-player mode in which the engine makes no move, so the engine stays
            // idle until a match assigns it a side.
            engine.setGameMode(2);
            engine.setCallBack(this);

            // Start Networking
            log("Bot: " + Username);
            // Login is asynchronous; JoinLobby runs only after the bot login succeeds.
            Login(delegate
            {
                JoinLobby();
            });

            ns.OnDisconnected = delegate
            {
                running = false;
                log("Disconnected");
            };

            // Handlers are registered before the first ns.Update in the loop below.
            SetUpOnline();
            while (running)
            {
                ns.Update();
                engine.update();
                Thread.Sleep(100);
                // dt is the fixed sleep length, not measured time, so the timers run slower than
                // wall time by whatever the updates cost.
                float dt = 0.1f;
                if (startMatch)
                {
                    // Move count
                    if (turnCount < MoveTimeOut && !gameOver) {
                        turnCount += dt;
                        if (turnCount >= MoveTimeOut)
                        {
							// Winding the timer back to MoveTimeOut - 10 repeats the report about
							// 10 seconds later if no move arrives, e.g. 60 becomes 50 and reaches
							// 60 again after 100 ticks.
							turnCount = MoveTimeOut - 10;
							ns.ReportMoveTimeOut();
                        }
                    }
                } else if (waitForOppReady) {
                    readyCount += dt;
                    // Every ten seconds the bot asks again. Asks go out near 10, 20 and 30
                    // seconds, and at about 40 seconds readyAskCount reaches 4 and the bot leaves
                    // the match.
                    if (readyCount > 10f) {
                        readyCount = 0;
                        readyAskCount++;
                        if (readyAskCount > 3) {
                            // Other player might left
                            log("ask for ready time out");
                            startMatch = false;
                            waitForOppReady = false;
                            gameOver = true;
                            onlinePlayerLeft = true;
                            // Incrementing matchId makes any queued callbacks for this match
                            // return without acting.
                            matchId++;
                            ns.LeaveMatch(delegate(bool err, string msg) {
                                readyAskCount = 0;
                                JoinLobby();
                            });
                        } else {
                            // Ask if have received your ready msg
                            ns.AskForReady();
                        }
                    }
                }
                // General List of Task
                for (int i = 0, count = tasks.Count; i < count; i++)
                {
                    // Done tasks are removed by swapping in the last entry and shrinking count,
                    // and the swapped-in entry is revisited at the same index this tick. Count is
                    // fixed at the start of the pass, so tasks added during it wait for the next
                    // tick.
                    var task = tasks[i];
                    task.Update(dt);
                    if (task.IsDone())
                    {
                        // Remove done task
                        tasks[i] = tasks[count - 1];
                        tasks.RemoveAt(count - 1);
                        --i;
                        --count;
                    }
                }
            }
            log("Bot: " + Username + " end");
            // OnStop is invoked on the worker thread once the loop has exited.
            if (OnStop != null)
            {
                OnStop();
            }
        });
    }

    private static int Count = 0;

    public void reportGameOver(int gameState)
    {

    }

    public void reportHintMove(int fx, int fy, int tx, int ty)
    {

    }

    public void reportResponse(int resp)
    {

    }

    public void updateBoard(int moveNum, bool redMove, int[] board, Move lastMove, Move redoMove, Move undoMove)
    {
        // Only the first callback for each moveNum can send a move. The engine's last move is
        // forwarded to the server only when isHumanToMove is true and a last move exists.
        if (lastMoveNum != moveNum)
        {
			lastMoveNum = moveNum;
			if (engine.isHumanToMove () && lastMove != null) {
				int move = lastMove.getMove ();
				MakeMove(move);
			}
        }
    }

    private void log(object msg)
    {
    }

    public bool IsRunning()
    {
        return running;
    }

    public void Stop()
    {
        running = false;
    }

    /// <summary>
    /// Login chains three asynchronous steps: fetch the connector address, check the name's login
    /// status, and log in as bot. Status code 2 is the only one that proceeds; code 1 is logged as
    /// a name already logged in, and any failure stops the bot.
    /// </summary>
    private void Login(Action next)
    {
        if (!ns.IsConnectedToConnector())
        {
            log("Getting address");
            ns.GetConnectorAddress(delegate (bool err, int errCode)
            {
                running = !err;
                if (err)
                {
                    // errCode 2 is reported as a version mismatch, and every other error as a
                    // connection failure.
                    if (errCode == 2)
                    {
                        log("versionNotMatch");
                    }
                    else
                    {
                        log("connectConnectorFail");
                    }
                }
                else {
                    ns.IsLoginToPomelo(Username, delegate (bool err2, string msg, int code)
                    {
                        log(msg);
                        if (code == 2)
                        {
                            ns.LoginAsBot(Username, Password, delegate (bool err3, string msg2)
                            {
                                log(msg2);
                                // A failed bot log-in ends the bot.
                                running = !err3;
                                if (!err3)
                                {
                                    next();
                                }
                            });
                        } else
                        {
                            running = false;
                            if (code == 1)
                            {
                                log("loginExist: " + Username);
                            } else
                            {
                                log("connectConnectorFail");
                            }
                            Stop();
                        }
                    });
                }
            });
        }
    }

    private void JoinLobby()
    {
        // lobbyLocking keeps several handlers that call JoinLobby from entering twice;
        // OnFoundOpponent clears it.
        if (!ns.InLobby && !lobbyLocking && !ns.InMatch)
        {
            lobbyLocking = true;
            onlinePlayerLeft = false;
            gameOver = false;
            startMatch = false;
            turnCount = 0;
            ns.EnterLobby(delegate(bool err, string msg)
            {
                running = !err;
                log(msg);
                if (!err)
                {
                    if (UseRoom)
                    {
                        DoRoomCreateJoin();
                    } else if (UseFindOpponent)
                    {
                        if (!ns.FindingOpponent)
                            FindOpponent();
                    }else
                    {
                        // With neither rooms nor matchmaking enabled, the bot invites one fixed
                        // user id.
                        ns.SendMatchInvitation("bot_566", delegate (bool err2, int msg2)
                        {
                            log(msg2);
                        });
                    }
                }
            });
        }
    }

    private void DoRoomCreateJoin()
    {
        onlinePlayerLeft = false;
        gameOver = false;
        startMatch = false;
        turnCount = 0;
        if (CreateRoom)
        {
            // Create Room
            ns.CreateRoom(delegate (bool err, string msg, string rid)
            {
                running = !err;
                log(msg + " " + rid);
            });
        }
        else
        {
            // Join Room
            ns.JoinRoom(roomId, delegate (bool err, int msg)
            {
                running = !err;
                log(msg);
            });
        }
    }

    private void FindOpponent()
    {
        // When the search fails, it is retried through a task with a delay argument of 1.
        ns.FindOpponent(delegate (bool err, string msg)
        {
            if (err)
            {
                // Retry 
                tasks.Add(new Task(delegate ()
                {
                    FindOpponent();
                }, 1));
            }
            log(msg);
        });
    }

    private void SetUpOnline()
    {
        onlinePlayerLeft = false;
        gameOver = false;
        startMatch = false;
        turnCount = 0;
        ns.OnFoundOpponent = delegate (string uid1, string uid2, int rto, int mto)
        {
            // A rto of 30000 ms becomes 30 seconds.
            ReadyTimeOut = rto/1000f;
            MoveTimeOut = mto/1000f;

            // Found an opponent
            log("found opponent " + uid1 + " " + uid2);
            log("ready time out " + ReadyTimeOut + " move time out " + MoveTimeOut);
            lobbyLocking = false;

            // Assume we will always be ready
            DoReady();
        };

        ns.OnRefuseClaim = delegate (string uid)
        {
            log(uid + " has refused your claim");
        };

        // Match Invitation
        ns.OnMatchInvitation = delegate (string uid, string roomId)
        {
            log(uid + " sent you a match request");
            // Simulate thinking
            tasks.Add(new Task(delegate ()
            {
                ns.RefuseMatchInvitation(uid, delegate(bool err, string msg)
                {
                    log(msg);
                });
            }, random.Next(20, 50) / 10f));
        };

        ns.OnMatchInvitationRefuse = delegate (string uid)
        {
            log(uid + " has refuse your match request");
        };

        ns.OnFriendMessages.Add(delegate (string uid, string msg)
        {
        });

        ns.OnFriendRequest = delegate (string uid) {
            // Simulate thinking
            tasks.Add(new Task(delegate()
            {
                // Friend requests are always declined after the same random delay.
                ns.FriendRequestAnswer(uid, false, null);
            }, random.Next(20, 50) / 10f));
        };

        ns.OnLeaveMatch = delegate (string uid)
        {
            log("Player " + uid + " quit");
            // Teardown is delayed 3.6, and it is skipped if the match changed in the meantime, for
            // example through a game-over or a cancel.
            int cm = matchId;
            tasks.Add(new Task(delegate ()
            {
                if (cm != matchId)
                {
                    return;
                }

                startMatch = false;
                waitForOppReady = false;
                gameOver = true;
                onlinePlayerLeft = true;
                matchId++;
                ns.LeaveMatch(delegate (bool err, string msg)
                {
                    JoinLobby();
                });
            }, 3.6f));
        };

        // Match Start!
        ns.OnStartMatch = delegate (string fen, string uid1, string uid2)
        {
            // startMatch is set immediately so the ready polling stops, while engine setup waits
            // 0.8.
            startMatch = true;
            matchId++;
            tasks.Add(new Task(delegate ()
            {
                // The side comes from thisPlayerPlayRed: 1 when the bot plays red, 0 otherwise.
                // The position is loaded in mode 2 before switching, so the load cannot set off an
                // engine move.
                GameMode = ns.thisPlayerPlayRed ? 1 : 0;
                engine.setLv(0);
                engine.setGameMode(2); // two players: the engine makes no move
                engine.loadGame(fen);
                engine.setGameMode(GameMode);

                gameOver = false;
                waitForOppReady = false;
                turnCount = 0;
                moveNum = 0;
                lastMoveNum = -1;
                log("Match started: " + uid1 + " vs " + uid2);
            }, 0.8f));
        };

        // A ready timeout from the server gets the same teardown as running out of ready asks in
        // the main loop.
        ns.OnReadyTimeOut = delegate ()
        {
            log("Other player is not ready");
            startMatch = false;
            waitForOppReady = false;
            gameOver = true;
            onlinePlayerLeft = true;
            matchId++;
            ns.LeaveMatch(delegate (bool err, string msg)
            {
                JoinLobby();
            });
        };

        // Move time out
        ns.OnMoveTimeOut = delegate()
        {
            // Leaving here does not touch the match flags; JoinLobby resets them when it runs.
            log("Other player is not make move "+engine.getFen());
            // Stop the match since the other is not responding
            matchId++;
            ns.LeaveMatch(delegate (bool err, string msg)
            {
                JoinLobby();
            });
        };

        ns.OnCancelMatch = delegate (string uid)
        {
            // The bot's own cancellation comes back through this event and is ignored.
            if (ns.Username.Equals(uid))
            {
                return;
            }

            log("Player canceled match");
            startMatch = false;
            waitForOppReady = false;
            gameOver = true;
            onlinePlayerLeft = true;
            matchId++;
            ns.LeaveMatch(delegate (bool err, string msg)
            {
                JoinLobby();
            });
        };

        ns.OnMove = delegate (string uid, int move)
        {
            // Moves are applied after 1.5 to 2.9. A move the engine rejects triggers a full FEN
            // resync from the server instead of being applied.
            int cm = matchId;
            tasks.Add(new Task(delegate()
            {
                if (cm != matchId)
                {
                    return;
                }
                // The server also pushes this player's own moves. Those are not replayed on the
                // engine and were counted in moveNum when sent, but they still reset the move timer.
                if (!uid.Equals(ns.Username))
                {
                    log("Got move " + move);
                    if (engine.isValidMove(move))
                    {
                        engine.makeMove(move);
                    } else
                    {
                        log("FEN " + engine.getFen());
                        log("Server push invalid move " + move);
                        SyncFenWithServer();
                    }
                    moveNum++;
                }
                turnCount = 0;
            }, random.Next(15,30) / 10f));
            
        };

        ns.OnGameOver = delegate (bool draw, string win, string lose)
        {
            // The outcome is only logged. matchId is bumped before ReMatch so that any other
            // queued work for the finished match is dropped.
            int cm = matchId;
            tasks.Add(new Task(delegate ()
            {
                if (cm != matchId)
                {
                    return;
                }
				startMatch = false;
				waitForOppReady = false;
				gameOver = true;
                if (draw)
                {
                    log("Game draw");
                }
                else if (ns.Username.Equals(win))
                {
                    log("Game win");
                }
                else if (ns.Username.Equals(lose))
                {
                    log("Game lose");
                }
                else
                {
                    log("Game undefined");
                }

                matchId++;
                ReMatch();
            }, 3.5f));
            
        };

        ns.OnClaim = delegate (string uid, int type)
        {
            // This player's own claim comes back through the same event and is ignored.
            if (ns.Username.Equals(uid))
            {
                return;
            }

            log(uid + " claim " + type);
            int cm = matchId;
            tasks.Add(new Task(delegate ()
            {
                if (cm != matchId)
                {
                    return;
                }
                // The bot concedes an opponent's win claim only after more than 80 moves, e.g. at
                // 81, and refuses it before that. An opponent conceding makes the bot claim the
                // win, and a draw is accepted after more than 50 moves.
                if (type == EngineConstant.CLAIM_WIN)
                {
                    if (moveNum > 80)
                    {
                        ClaimLose();
                    } else {
                        ns.RefuseClaim();
                    }
                }
                else if (type == EngineConstant.CLAIM_LOSE)
                {
                    ClaimWin();
                }
                else if (type == EngineConstant.CLAIM_DRAW)
                {
                    if (moveNum > 50)
                    {
                        ClaimDraw();
                    }
                    else
                    {
                        ns.RefuseClaim();
                    }
                }
                else {
                    log("Unknown claim " + type);
                }
            }, 3.5f));
        };

        log("Setup online done");
    }

    /// <summary>
    /// Starts a ready handshake that the main loop polls until OnStartMatch clears waitForOppReady.
    /// </summary>
    private void DoReady()
    {
        ns.ClientReady();
        // Each ready handshake counts its own asks.
        readyCount = 0;
        readyAskCount = 0;
        waitForOppReady = true;
        log("Ready sent");
    }

    private void SyncFenWithServer() {
        ns.GetFEN (delegate (bool err, JSONNode data) {
            SyncData (data);
        });
    }

    private void SyncData(JSONNode data)
    {
        // Null data or data without "fen" leaves the engine unchanged. Otherwise the position is
        // reloaded with the same mode-2 step as match start, and gameOver is taken from the
        // server.
        if (data != null)
        {
            log("sync data " + data.ToString ());
            if (data ["fen"] != null)
            {
                GameMode = ns.thisPlayerPlayRed ? 1 : 0;
                engine.setGameMode(2);
                engine.loadGame((string)data["fen"]);
                engine.setGameMode(GameMode);
                gameOver = data ["gameOver"].AsBool;
            }
        }
    }

    private void MakeMove(int move) {
        // Send move
        log("Make move " + move);
        // On a send error, the board is resynced from the data returned with the error. The timer
        // and move count update at once rather than waiting for the reply.
        ns.MakeMove(move, delegate (bool err, JSONNode data)
        {
            if (err)
            {
                SyncData(data);
            }
        });
        turnCount = 0;
        ++moveNum;
    }

    private void ReMatch()
    {
        // When the opponent has left, the bot leaves and rejoins the lobby through a task.
        // Otherwise it asks for a rematch: on success it resets the match flags and sends ready,
        // and on refusal it leaves.
        if (onlinePlayerLeft)
        {
            log("Player left");
            ns.LeaveMatch(delegate(bool err, string msg) {
                tasks.Add(new Task(delegate ()
                {
                    JoinLobby();
                }, 1));
            });
        } else
        {
            ns.ReMatch(delegate (bool err, string msg)
            {
                if (err)
                {
                    log("Player refuse to rematch");
                    ns.LeaveMatch(delegate (bool err2, string msg2)
                    {
                        JoinLobby();
                    });
                }
                else
                {
                    startMatch = false;
                    gameOver = false;
                    turnCount = 0;
                    log("*** Rematch ***");
                    DoReady();
                }
            });
        }
    }

    /// <summary>
    /// All three claims are sent with a null callback, so their results arrive only through the
    /// OnClaim, OnRefuseClaim and OnGameOver events.
    /// </summary>
    private void ClaimWin()
    {
        ns.Claim(EngineConstant.CLAIM_WIN, null);
    }

    private void ClaimDraw()
    {
        ns.Claim(EngineConstant.CLAIM_DRAW, null);
    }

    private void ClaimLose()
    {
        ns.Claim(EngineConstant.CLAIM_LOSE, null);
    }

}
