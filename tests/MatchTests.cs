using System;
using CSharpCChessEngine;
using Example;
using Xunit;

namespace Tests
{
    /// <summary>Online games of the menu's player "alice".</summary>
    public abstract class MatchTest : OnlineTest
    {
        protected MatchTest(int readyTimeOut = 30000, int moveTimeOut = 60000) : base(readyTimeOut, moveTimeOut)
        {
        }

        protected static string OnlineLabel
        {
            get { return Scenes.Find<Login>().OnlineBtnLabel.text; }
        }

        /// <summary>The game scene's match has started and alice (red) may move.</summary>
        protected static bool Playing()
        {
            Board board = Scenes.Find<Board>();
            return UnityEngine.Host.SceneName == "OfflineGame" && board != null && board.GetBoardData() != null
                && At(4, 0) == 'K' && board.LeftProfile.Status.text == Localization.Get("thinking");
        }

        /// <summary>Pairs a second player with the menu's Bot, so it waits in no queue; returns the Bot's name.</summary>
        protected static string KeepBotBusy(NetworkService other)
        {
            string bot = null;
            other.OnFoundOpponent = (uid1, uid2, rto, mto) => bot = uid1 == other.Username ? uid2 : uid1;
            other.FindOpponent(null);
            WaitFor(() => bot != null, other);
            return bot;
        }

        /// <summary>alice logs in and waits for an opponent while the Bot is kept busy.</summary>
        protected void FindWithBotBusy()
        {
            Register("alice");
            KeepBotBusy(Other("dave"));
            Do("call Login.OnlineGameClick");
            WaitFor(() => Net.FindingOpponent);
        }

        /// <summary>alice (red) plays carol, who readies and does nothing else unless told.</summary>
        protected NetworkService AgainstCarol()
        {
            FindWithBotBusy();
            NetworkService carol = Other("carol");
            carol.OnFoundOpponent = (uid1, uid2, rto, mto) => carol.ClientReady();
            carol.FindOpponent(null);
            WaitFor(Playing, carol, 20);
            return carol;
        }
    }

    /// <summary>Playing online: finding an opponent, moves both ways, and the Bot.</summary>
    public class MatchTests : MatchTest
    {
        // Black's half of the start position, y = 9 to 5.
        private const string BlackStart = "rnbakabnr\n.........\n.c.....c.\np.p.p.p.p\n.........\n";

        [Fact]
        public void J17_FindCancelFindThenMovesBothWaysWithTheBot()
        {
            Register("alice");
            NetworkService carol = Other("carol");
            string bot = KeepBotBusy(carol);

            Do("call Login.OnlineGameClick");
            WaitFor(() => OnlineLabel == Localization.Get("finding"));
            Assert.Equal(Localization.Get("findingOpponent"), DialogContent());
            Do("call Login.OnlineGameClick");
            WaitFor(() => OnlineLabel == Localization.Get("onlineGame"));
            Assert.Equal(Localization.Get("endFindingOpponent"), DialogContent());
            Do("call Login.OnlineGameClick");
            WaitFor(() => OnlineLabel == Localization.Get("finding"));

            // Freed, the Bot goes back to the lobby and finds alice, who waited first (red).
            carol.LeaveMatch(null);
            WaitFor(() => UnityEngine.Host.SceneName == "OfflineGame" && DialogContent() == "alice vs " + bot, carol, 30);
            WaitFor(Playing);
            Do("tap 1 2", "tap 4 2");
            WaitFor(() => At(4, 2) == 'C' && At(1, 2) == '.');
            WaitFor(() => !BoardRows().StartsWith(BlackStart));
        }

        /// <summary>Frames for up to that many seconds, updating the other connection; true as soon as left() holds.</summary>
        private static bool LeftWithin(NetworkService other, Func<bool> left, float seconds)
        {
            return Loop.Until(() =>
            {
                other.Update();
                return left();
            }, seconds);
        }

        [Fact]
        public void J28_TheBotPlaysALegalMoveAndWaitsForEachReady()
        {
            new Bot();
            NetworkService carol = Other("carol");
            string fen = null, bot = null;
            int opening = 19 + 22 * 256, reply = -1, starts = 0;
            bool left = false, over = false;
            carol.OnFoundOpponent = (uid1, uid2, rto, mto) => bot = uid1 == "carol" ? uid2 : uid1;
            carol.OnStartMatch = (start, red, black) =>
            {
                starts++;
                fen = start;
                if (red == "carol")
                {
                    carol.MakeMove(opening, null);
                }
            };
            carol.OnMove = (uid, move) =>
            {
                if (uid == bot)
                {
                    reply = move;
                }
            };
            carol.OnLeaveMatch = uid => left = true;
            carol.OnGameOver = (draw, win, lose) =>
            {
                over = true;
                carol.ReMatch(null);
            };
            carol.FindOpponent(null);
            WaitFor(() => bot != null, carol);
            // Carol gets ready late, after the Bot has asked her twice (every 10 s).
            Assert.False(LeftWithin(carol, () => left, 27));
            carol.ClientReady();
            WaitFor(() => reply >= 0, carol, 30);

            IEngineApi engine = new EngineApi();
            engine.init();
            engine.setGameMode(2);
            engine.loadGame(fen);
            if (carol.thisPlayerPlayRed)
            {
                engine.makeMove(opening);
            }
            Assert.True(engine.isValidMove(reply));
            engine.dispose();

            // Carol gives up and asks for a rematch, late to get ready again: the Bot counts its
            // asks anew and still waits for her.
            carol.Claim(3, null);
            WaitFor(() => over, carol, 20);
            Assert.False(LeftWithin(carol, () => left, 22));
            carol.ClientReady();
            WaitFor(() => starts == 2, carol);
        }
    }

    /// <summary>A server with a short move time-out.</summary>
    public class MatchTimeOutTests : MatchTest
    {
        public MatchTimeOutTests() : base(30000, 3000)
        {
        }

        [Fact]
        public void J17_TurnTimerReportsTheTimeOutAndTheGameEnds()
        {
            // carol never moves nor reports a time-out; alice (red) lets her clock run out.
            NetworkService carol = AgainstCarol();
            GameOverDialog over = Scenes.Find<GameOverDialog>();
            WaitFor(() => over.gameObject.activeSelf, carol, 20);
            Assert.Equal(Localization.Get("youLose"), over.Content.text);
        }
    }
}
