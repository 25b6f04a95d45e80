/*
 * Checks the rule-keeping parts outside a full match: Setting saved and loaded through PlayerPrefs
 * with its puzzle progress, the information dialog's pooled buttons and time-out, the profile
 * clocks, and library challenges played on the game scene with a move budget per difficulty. The
 * challenge tests take the first game in challenges.json beside the program and hand it to the
 * game scene through Setting before Start loads it, much as LibraryContent does.
 */
using System;
using System.Diagnostics;
using System.IO;
using Example;
using SimpleJSON;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class RuleTests : BoardTest
    {
        /// <summary>
        /// Joins every field the round trip covers with '|', so a single string compare checks them
        /// all.
        /// </summary>
        private static string SettingText()
        {
            return string.Join("|", Setting.Username, Setting.SessionTicket, Setting.Password, Setting.PlayFabId,
                Setting.AuthKey, Setting.GameMode, Setting.Difficulty, Setting.DifficultMode, Setting.Language,
                Setting.Sound, Setting.AvatarId, Setting.UseFbAccount, Setting.BoardID, Setting.PieceID,
                Setting.RateAskCount, Setting.SolvedMatches);
        }

        [Fact]
        public void SettingRoundTripsThroughPlayerPrefs()
        {
            // These three start null; string.Join writes null as nothing, so the saved text still
            // matches after the load turns them into empty strings.
            Setting.Username = Setting.Password = Setting.PlayFabId = null;
            Setting.SessionTicket = "ticket";
            Setting.AuthKey = "key";
            Setting.GameMode = 1;
            Setting.Difficulty = 6;
            Setting.DifficultMode = 2;
            Setting.Language = 0;
            Setting.Sound = false;
            Setting.AvatarId = 5;
            Setting.UseFbAccount = true;
            Setting.BoardID = 3;
            Setting.PieceID = 2;
            Setting.RateAskCount = 2;
            // Puzzle 3 solved at level 2 lets ClearLoginData below be seen to drop it.
            Setting.SolvedMatches = JSON.Parse("{\"3\":2}");
            string saved = SettingText();
            Setting.SaveSetting();
            string folder = Environment.CurrentDirectory;

            // A first start elsewhere reads the defaults, then a restart here reads what was saved.
            Environment.CurrentDirectory = Directory.CreateDirectory("first").FullName;
            Host.Reset();
            Setting.LoadSetting();
            Assert.Null(Setting.Username);
            // The defaults are game mode 0, difficulty 0, language 1, sound on, and board and
            // piece 1.
            Assert.Equal("0|0|1|True|1|1", string.Join("|", Setting.GameMode, Setting.Difficulty, Setting.Language,
                Setting.Sound, Setting.BoardID, Setting.PieceID));
            Environment.CurrentDirectory = folder;
            Host.Reset();
            Setting.LoadSetting();
            Assert.Equal(saved, SettingText());
            Assert.Equal(string.Empty, Setting.Username);

            // Clearing the log-in drops the puzzle progress too, so a later save keeps none of it.
            Setting.ClearLoginData();
            Setting.SaveSetting();
            Setting.LoadSetting();
            Assert.Equal(0, Setting.GetSolvedMatchesLv(3));
        }

        [Fact]
        public void SolvedLevelsOnlyRiseAndBadTextKeepsThem()
        {
            // The table starts empty.
            Setting.LoadSolvedMatches("{}");
            Setting.SetSolvedMatchesLv(4, 2);
            // A lower level for the same puzzle is ignored.
            Setting.SetSolvedMatchesLv(4, 1);
            Assert.Equal(2, Setting.GetSolvedMatchesLv(4));
            Setting.SetSolvedMatchesLv(4, 3);
            // Each set is written to the Challenge key as JSON, here {"4":3}.
            Assert.Equal(3, JSON.Parse(PlayerPrefs.GetString("Challenge"))["4"].AsInt);
            Assert.Equal(0, Setting.GetSolvedMatchesLv(5));
            // Truncated JSON leaves the levels already held.
            Setting.LoadSolvedMatches("{\"4\":");
            Assert.Equal(3, Setting.GetSolvedMatchesLv(4));
            // Valid text replaces the whole table, so puzzle 4 reads 0 again.
            Setting.LoadSolvedMatches("{\"5\":1}");
            Assert.Equal(0, Setting.GetSolvedMatchesLv(4));
            Assert.Equal(1, Setting.GetSolvedMatchesLv(5));
        }

        [Fact]
        public void InfoDialogPoolsThreeButtonsAndAddsADefaultOk()
        {
            Start();
            InfomationDialog dialog = Scenes.Find<InfomationDialog>();
            int clicks = 0;
            dialog.SetTitle("T");
            dialog.SetContent("C");
            // The dialog has three pooled buttons, so a fourth AddButton returns null.
            Assert.NotNull(dialog.AddButton("A", () => clicks++));
            Assert.NotNull(dialog.AddButton("B", dialog.Hide));
            Assert.NotNull(dialog.AddButton("C"));
            Assert.Null(dialog.AddButton("D"));
            dialog.Show();
            // The Screen line still reads T and C, so text set while the dialog is showing does
            // not change what is shown.
            dialog.SetTitle("X");
            dialog.SetContent("Y");
            Assert.Contains("Dialog: T | C | [Button1] A [Button2] B [Button3] C\n", Screen().Replace("\r", ""));
            // A plain handler runs and the dialog stays; B's handler is Hide, which closes it.
            Do("click Button1");
            Assert.True(dialog.IsShowing());
            Do("click Button2");
            Assert.False(dialog.IsShowing());

            // The buttons come back without their handlers; with none added an Ok closes it.
            dialog.AddButton("E");
            // Hide dropped the earlier handlers, so Button1 now labelled E does nothing, the
            // dialog stays on E, and clicks stays 1.
            dialog.Show();
            Do("click Button1");
            Assert.Contains("Dialog: T | C | [Button1] E\n", Screen().Replace("\r", ""));
            dialog.Hide();
            // Shown with no button added, the dialog adds an Ok that hides it.
            dialog.Show();
            Assert.Contains("Dialog: T | C | [Button1] Ok\n", Screen().Replace("\r", ""));
            Do("click Button1");
            Assert.False(dialog.IsShowing());
            Assert.Equal(1, clicks);

            // A hide callback that shows the next message gets working buttons.
            dialog.Show();
            // Passing true makes this the hide callback; clicks ends at 11, 1 from A earlier plus
            // 10 from F.
            dialog.AddButton("Next", () =>
            {
                dialog.SetContent("Second");
                dialog.AddButton("F", () => clicks += 10);
                dialog.Show();
            }, true);
            Do("click Button1");
            Assert.Contains("Dialog: T | Second | [Button1] F\n", Screen().Replace("\r", ""));
            Do("click Button1");
            Assert.Equal(11, clicks);
        }

        [Fact]
        public void InfoDialogTimesOutOnlyWithACallback()
        {
            Start();
            InfomationDialog dialog = Scenes.Find<InfomationDialog>();
            int fired = 0;

            // Hidden before its time it doesn't call back, not even into the next showing.
            dialog.SetTimeOut(1, () => fired++);
            dialog.Show();
            Do("wait 0.5");
            dialog.Hide();
            // fired ending at 10 shows the first callback never ran, even though the dialog was
            // shown again before its second had passed.
            dialog.SetTimeOut(1, () => fired += 10);
            dialog.Show();
            Stopwatch clock = Stopwatch.StartNew();
            WaitFor(() => !dialog.IsShowing(), 5);
            // About one second for the time-out, with room up to two for frame timing.
            Assert.InRange(clock.Elapsed.TotalSeconds, 0.9, 2);
            Assert.Equal(10, fired);

            // A time-out with no callback never hides the dialog.
            dialog.SetTimeOut(0.5f, null);
            dialog.Show();
            Do("wait 1");
            Assert.True(dialog.IsShowing());
        }

        [Fact]
        public void ProfileClockCountsDownTurnsRedAndTimesOut()
        {
            Setting.GameMode = 2;
            Start("OfflineGame");
            Board board = Scenes.Find<Board>();
            WaitFor(() => board.LeftProfile.Status.text == Localization.Get("thinking"));
            Profile left = board.LeftProfile, right = board.RightProfile;
            int timeOuts = 0;
            right.OnTimeOut = () => timeOuts++;
            // From 10 the left clock turns red by the time it shows 9; the right clock, set to 2,
            // runs out after about two seconds and calls OnTimeOut once.
            left.SetClock(10);
            left.StartClock();
            right.SetClock(2);
            right.StartClock();
            Assert.NotEqual(Color.red, left.Clock.color);
            WaitFor(() => left.Clock.text == "9", 3);
            Assert.Equal(Color.red, left.Clock.color);
            left.StopClock();
            // A clock set to 0 and started shows inf, so it has no limit and never times out.
            left.SetClock(0);
            left.StartClock();
            WaitFor(() => timeOuts == 1, 3);
            Assert.Equal("0", right.Clock.text);
            Do("wait 1.2");
            // After another 1.2 seconds the right clock still reads 0 and OnTimeOut has not run
            // again.
            Assert.Equal("inf|0|1", left.Clock.text + "|" + right.Clock.text + "|" + timeOuts);
        }

        /// <summary>
        /// The first library game handed to the game scene as LibraryContent does, but with the
        /// pieces' normal animation: with fast animation the hard mode's replay can start a move
        /// before the last one has landed on a loaded machine, and the board then goes wrong.
        /// </summary>
        private JSONArray StartChallenge(int difficulty)
        {
            JSONNode game = JSON.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "challenges.json")))[0];
            Setting.LoadSetting();
            Setting.IsChallenge = true;
            Setting.ChallengeData = game;
            Setting.GameMode = 2;
            // Match id 0 is where the solved level is stored and read back from.
            Setting.CurrentLibraryMatchId = 0;
            Setting.DifficultMode = difficulty;
            Start("OfflineGame");
            return game["moves"].AsArray;
        }

        private static string MovesLeft()
        {
            return Scenes.Find<GameOnlineControl>().ChallengeInfoLb.text;
        }

        /// <summary>
        /// Budgets of 1, 5 and 11 half-moves for difficulties 0 to 2; the player plays every second
        /// entry from the end of the line. With budget 5, k = 0, 2, 4 plays entries Count - 5,
        /// Count - 3 and Count - 1, and the label expects 4, 2 and then 1.
        /// </summary>
        [Theory]
        [InlineData(0, 1)]
        [InlineData(1, 5)]
        [InlineData(2, 11)]
        public void ChallengeSolvedOnTheRightLineWithinItsMoves(int difficulty, int budget)
        {
            JSONArray moves = StartChallenge(difficulty);
            for (int k = 0; k < budget; k += 2)
            {
                Play(moves[moves.Count - budget + k].AsInt);
                string left = string.Format(Localization.Get("prefInfo"), budget + 1 - Math.Min(k + 2, budget));
                WaitFor(() => MovesLeft() == left);
            }
            WaitFor(() => Scenes.Find<GameOverDialog>().gameObject.activeSelf);
            // A solve stores level difficulty + 1, so 1 to 3.
            Assert.Equal(difficulty + 1, Setting.GetSolvedMatchesLv(Setting.CurrentLibraryMatchId));
        }

        [Fact]
        public void ChallengeOffTheLineTheComputerAnswersAndTheMovesRunOut()
        {
            StartChallenge(0);
            // (4, 6) to (6, 6) leaves the recorded line, so the computer answers, and the one-move
            // budget at difficulty 0 is used up.
            PlayAgainstComputer(4, 6, 6, 6);
            Assert.Equal(string.Format(Localization.Get("prefInfo"), 0), MovesLeft());

            // Whatever the computer answered, this mates, one move too late.
            Play(6, 6, 6, 9);
            GameOverDialog over = Scenes.Find<GameOverDialog>();
            WaitFor(() => over.gameObject.activeSelf);
            Assert.Equal(Localization.Get("challengeFail"), over.Content.text);
            Assert.Equal(Localization.Get("challengeFail"), MovesLeft());
            // A failed challenge stores no level.
            Assert.Equal(0, Setting.GetSolvedMatchesLv(Setting.CurrentLibraryMatchId));
        }
    }
}
