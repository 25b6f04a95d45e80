using System;
using System.IO;
using System.Text;
using Example;
using UnityEngine;
using Xunit;

// The game keeps its state in statics (the engine host, NetworkService, Setting), as a Unity game
// does, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One test of the game as the example runs it: a fresh working folder (PlayerPrefs.json and
    /// PlayFabAccounts.json land there), a fresh engine host with the example's scenes, and the
    /// example's typed commands and real-time frames.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly StringWriter Output = new StringWriter();
        private readonly string folder;

        protected GameTest()
        {
            folder = Path.Combine(Path.GetTempPath(), "cchess-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.CurrentDirectory = folder;
            Environment.SetEnvironmentVariable("POMELO_HOST", "127.0.0.1");
            Host.Reset();
            Scenes.Register();
        }

        /// <summary>Loads a scene as the example does and lets it settle.</summary>
        protected void Start(string scene = "Menu")
        {
            Host.LoadScene(scene);
            Loop.Frames(0.1f);
        }

        /// <summary>Typed commands, one a line, as a user types them into the example.</summary>
        protected void Do(params string[] lines)
        {
            foreach (string line in lines)
            {
                Assert.True(Commands.Run(line, Output), line);
            }
        }

        /// <summary>What the example's `show` prints.</summary>
        protected static string Screen()
        {
            StringWriter w = new StringWriter();
            View.Show(w);
            return w.ToString();
        }

        /// <summary>Real-time frames until cond holds; fails the test when it doesn't in time.</summary>
        protected static void WaitFor(Func<bool> cond, float seconds = 15, string what = null)
        {
            Assert.True(Loop.Until(cond, seconds), what ?? "timed out\n" + Screen());
        }

        /// <summary>The board as `show` prints it: ten rows, y = 9 first, FEN letters, '.' empty.</summary>
        protected static string BoardRows()
        {
            Board board = Scenes.Find<Board>();
            StringBuilder sb = new StringBuilder();
            for (int y = 9; y >= 0; y--)
            {
                sb.Append(View.Rank(board, y)).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>The piece letter on square (x, y) of the shown board, '.' when empty.</summary>
        protected static char At(int x, int y)
        {
            return BoardRows()[(9 - y) * 10 + x];
        }

        /// <summary>The open information dialog's content, or null when none is shown.</summary>
        protected static string DialogContent()
        {
            InfomationDialog d = Scenes.Find<InfomationDialog>();
            return d != null && d.IsShowing() ? d.Content.text : null;
        }

        public virtual void Dispose()
        {
            Host.Reset();
            FB.Logout();
            Environment.CurrentDirectory = Path.GetTempPath();
            try
            {
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// A test that plays online: the game server stand-in runs on 127.0.0.1:3014 for the test, and
    /// is stopped at its end, which disconnects the game's NetworkService (resetting its flags) and
    /// ends every Bot.
    /// </summary>
    public abstract class OnlineTest : GameTest
    {
        protected readonly GameServer.Server Server;

        protected OnlineTest(int readyTimeOut = 30000, int moveTimeOut = 60000)
        {
            Server = new GameServer.Server(3014, readyTimeOut, moveTimeOut);
            Server.Start();
        }

        protected static NetworkService Net
        {
            get { return NetworkService.GetInstance(); }
        }

        /// <summary>The game scene shows a started match: the pieces are set and the found-opponent dialog is gone.</summary>
        protected static bool Started()
        {
            Board board = Host.SceneName == "OfflineGame" ? Scenes.Find<Board>() : null;
            return board != null && board.GetBoardData() != null && At(4, 0) == 'K' && !Scenes.Find<InfomationDialog>().IsShowing();
        }

        /// <summary>Registers a new account from the menu and waits until it is online.</summary>
        protected void Register(string user)
        {
            Start();
            Do("call Login.RegisterClick " + user + " secret secret " + user + "@example.com");
            WaitFor(() => Net.IsLogin && Net.Username == user && Scenes.Find<UserPanel>().gameObject.activeInHierarchy);
        }

        /// <summary>A second player: its own connection, logged in as a bot, in the lobby.</summary>
        protected static NetworkService Other(string user)
        {
            NetworkService other = new NetworkService();
            bool ready = false;
            other.GetConnectorAddress((err, code) =>
            {
                other.LoginAsBot(user, "secret", (e2, m2) =>
                {
                    other.EnterLobby((e3, m3) => ready = !e3);
                });
            });
            Assert.True(Loop.Until(() =>
            {
                other.Update();
                return ready;
            }, 10), "second player not in the lobby");
            return other;
        }

        /// <summary>Frames until cond holds, updating the given other connections every frame.</summary>
        protected static void WaitFor(Func<bool> cond, NetworkService other, float seconds = 15)
        {
            WaitFor(() =>
            {
                other.Update();
                return cond();
            }, seconds);
        }

        /// <summary>
        /// Ends the scene and stops the server stand-in, then lets the game's NetworkService take
        /// the disconnect in (its flags reset).
        /// </summary>
        protected void StopServer()
        {
            Host.Reset();
            Server.Stop();
            Loop.Until(() =>
            {
                Net.Update();
                return !Net.HasPomelo() && !Net.IsConnectedToConnector();
            }, 5);
        }

        public override void Dispose()
        {
            StopServer();
            base.Dispose();
        }
    }
}
