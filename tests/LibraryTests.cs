using System;
using System.IO;
using System.Reflection;
using System.Text;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The puzzle library (J7) and its pages; it loads from the game server.</summary>
    public class LibraryTests : OnlineTest
    {
        private static LibraryContent Library
        {
            get { return Scenes.Find<LibraryContent>(); }
        }

        /// <summary>The shown library rows' position labels, in order.</summary>
        private static string Rows()
        {
            StringBuilder sb = new StringBuilder();
            foreach (LibraryItem item in UnityEngine.Object.FindObjectsOfType<LibraryItem>())
            {
                sb.Append(item.PosLb.text).Append(' ');
            }
            return sb.ToString().Trim();
        }

        private static int Stars(LibraryItem item)
        {
            return (item.Star1.gameObject.activeSelf ? 1 : 0) + (item.Star2.gameObject.activeSelf ? 1 : 0) + (item.Star3.gameObject.activeSelf ? 1 : 0);
        }

        /// <summary>Taps a move (from + to * 256) as a player does, once the board takes taps again.</summary>
        private void Play(int move)
        {
            int from = move % 256, to = move / 256;
            WaitFor(() =>
            {
                Do("tap " + from % 9 + " " + from / 9);
                return Array.Exists(UnityEngine.Object.FindObjectsOfType<PossibleMovePoint>(), p => p.Index == to);
            });
            Do("tap " + to % 9 + " " + to / 9);
        }

        [Fact]
        public void J7_PuzzleSolvedAtMediumSavesTwoStars()
        {
            Register("libby");
            Do("call Login.OpenLibrary");
            WaitFor(() => Rows() == "1 2 3 4");
            Do("click OptionBtn", "click Medium", "click PlayChallengeBtn");
            WaitFor(() => Host.SceneName == "OfflineGame" && Scenes.Find<GameOnlineControl>().ChallengeInfoLb.text.Length > 0);
            // The first puzzle (red wins) at medium leaves its last five moves: the player's three
            // and the script's two replies between them.
            foreach (int move in new int[] { 10276, 14903, 17192 })
            {
                Play(move);
            }
            WaitFor(() => Scenes.Find<GameOverDialog>().gameObject.activeInHierarchy);
            Assert.Equal("{\"0\":2}", PlayerPrefs.GetString("Challenge", "").Replace(" ", ""));
            Do("click OkBtn");
            WaitFor(() => Host.SceneName == "Menu" && Scenes.Find<UserPanel>().gameObject.activeInHierarchy);
            Do("call Login.OpenLibrary");
            WaitFor(() => Rows() == "1 2 3 4");
            LibraryItem[] rows = UnityEngine.Object.FindObjectsOfType<LibraryItem>();
            Assert.Equal(2, Stars(rows[0]));
            Assert.Equal(0, Stars(rows[1]));
        }

        /// <summary>
        /// Ten rows a page over a 25-game database: the server stand-in reads its games from the
        /// challenges.json beside the program when it starts, so the test swaps that file in for a
        /// server of its own. The library is cached per run and the page is kept in Setting, so
        /// both start and end empty.
        /// </summary>
        [Fact]
        public void LibraryPages_TenRowsAPage_NextAndPrevStopAtTheEnds()
        {
            string file = Path.Combine(AppContext.BaseDirectory, "challenges.json");
            string games = File.ReadAllText(file);
            string[] many = new string[25];
            Array.Fill(many, "{\"moves\":[6151],\"gameState\":-1}");
            File.WriteAllText(file, "[" + string.Join(",", many) + "]");
            Server.Stop();
            GameServer.Server big = new GameServer.Server();
            big.Start();
            File.WriteAllText(file, games);
            FieldInfo cache = typeof(LibraryContent).GetField("LibraryCache", BindingFlags.NonPublic | BindingFlags.Static);
            cache.SetValue(null, null);
            Setting.CurrentLibraryPage = 0;
            try
            {
                Register("paige");
                Do("call Login.OpenLibrary");
                string page1 = "1 2 3 4 5 6 7 8 9 10", page2 = "11 12 13 14 15 16 17 18 19 20", page3 = "21 22 23 24 25";
                WaitFor(() => Rows() == page1);
                Assert.Equal("1/3", Library.PageLb.text);
                string[][] steps =
                {
                    new[] { "PrevPageBtn", "1/3", page1 }, new[] { "NextPageBtn", "2/3", page2 },
                    new[] { "NextPageBtn", "3/3", page3 }, new[] { "NextPageBtn", "3/3", page3 },
                    new[] { "PrevPageBtn", "2/3", page2 }, new[] { "PrevPageBtn", "1/3", page1 },
                };
                foreach (string[] step in steps)
                {
                    Do("click " + step[0]);
                    Assert.Equal(step[1] + ": " + step[2], Library.PageLb.text + ": " + Rows());
                }
            }
            finally
            {
                big.Stop();
                cache.SetValue(null, null);
                Setting.CurrentLibraryPage = 0;
            }
        }
    }
}
