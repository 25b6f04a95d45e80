/*
 * Tests the menu's account features against the game server and the PlayFab accounts stored in
 * PlayFabAccounts.json in the test's working folder. Each test issues typed commands through Do
 * and then polls with WaitFor until NetworkService, the user panel or the information dialog
 * reaches the expected state. Restart and StopServer keep the same folder, so the PlayerPrefs and
 * accounts saved earlier in a test survive a simulated restart.
 */
using System.IO;
using System.Text.Json.Nodes;
using Example;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Accounts from the menu: register, log in, Facebook, auto log-in, log out, user info.</summary>
    public class AccountTests : OnlineTest
    {
        private static UserPanel Panel
        {
            get { return Scenes.Find<UserPanel>(); }
        }

        /// <summary>
        /// Online only counts when the session is logged in, the user panel is active in the
        /// hierarchy and its name label shows this user, so a stale label or a hidden panel both
        /// read as offline.
        /// </summary>
        private static bool OnlineAs(string user)
        {
            return Net.IsLogin && Panel.gameObject.activeInHierarchy && Panel.UserName.text == user;
        }

        private static bool Shown(string name)
        {
            return Scenes.FindActive(name, 1) != null;
        }

        /// <summary>A PlayFab account made beforehand, with the given score.</summary>
        private static void Account(string user, int score = 0)
        {
            // Null callbacks mean nothing waits for the result. The file is read straight after
            // this call, so the helper relies on the registration having written it already. Index
            // 0 is the new account, because each test starts in an empty folder.
            PlayFabClientAPI.RegisterPlayFabUser(new RegisterPlayFabUserRequest { Username = user, Password = "secret", Email = user + "@example.com" }, null, null);
            JsonNode accounts = JsonNode.Parse(File.ReadAllText("PlayFabAccounts.json"));
            accounts[0]["Statistics"]["score"] = score;
            File.WriteAllText("PlayFabAccounts.json", accounts.ToJsonString());
        }

        /// <summary>Ends the session as a restart does and starts the game again in the same folder.</summary>
        private void Restart()
        {
            // Only the session ends: PlayerPrefs.json and PlayFabAccounts.json stay in the folder,
            // and the same server object is started again, so a saved log-in can be restored (J14)
            // or its absence checked (J15).
            StopServer();
            Server.Start();
            Start();
        }

        [Fact]
        public void J11_RegisterShowsTheNameInTheUserPanel()
        {
            Register("alice");
            WaitFor(() => Screen().Contains("UserInfoPanel/UserName: alice"));
            // Registration logs in at once and must leave the log-in tab.
            Assert.False(Shown("TabLogin"));
        }

        [Fact]
        public void J12_LogInWithARegisteredAccount()
        {
            // The account must exist before the menu loads; otherwise the log-in below has nothing
            // to match.
            Account("alice");
            Start();
            Do("call Login.LoginClick alice secret");
            WaitFor(() => OnlineAs("alice"));
        }

        [Fact]
        public void Login_FieldChecksAndPlayFabErrors()
        {
            Register("alice");
            // With no arguments every field is empty; with only "bob" the password and email are
            // missing, which gives the register-specific message.
            Do("call Login.LoginClick");
            Assert.Equal(Localization.Get("usernamePasswordEmpty"), DialogContent());
            Do("call Login.RegisterClick bob");
            Assert.Equal(Localization.Get("usernamePasswordEmailEmpty"), DialogContent());
            // The confirmation differs only in case ("secreT"), so the check is case-sensitive.
            Do("call Login.RegisterClick bob secret secreT bob@example.com");
            Assert.Equal(Localization.Get("passwordConfirmNotMatch"), DialogContent());
            // Validation failures stay local: none of them logged the registered user out.
            Assert.True(OnlineAs("alice"));

            // An error the game has no text for: log in again, from the log-in tab.
            PlayFabSettings.GlobalErrorHandler(new PlayFabError { Error = (PlayFabErrorCode)999 });
            Assert.Equal(Localization.Get("onlineGameError"), DialogContent());
            Do("click Button1");
            Assert.True(Shown("TabLogin"));
            Assert.False(Shown("UserInfoPanel") || Net.IsLogin);
            // The stored user name is cleared to an empty string rather than removed; the null
            // default would show a missing key.
            Assert.Equal(string.Empty, PlayerPrefs.GetString("Username", null));

            Do("call Login.LoginClick alice wrong");
            WaitFor(() => DialogContent() == Localization.Get("InvalidUsernameOrPassword"));

            // Bob is already logged in on a second connection. That is what makes the game's own
            // log-in as bob fail with loginExist. The WaitFor overload keeps updating that
            // connection every frame.
            NetworkService other = Other("bob");
            Do("call Login.LoginClick bob secret");
            WaitFor(() => DialogContent() == Localization.Get("loginExist"), other);
        }

        [Fact]
        public void J13_FacebookLogIn()
        {
            Start();
            Do("call Login.FacebookLogin");
            WaitFor(() => OnlineAs("guest.player"));
            // Besides logging in, the Facebook path records that the Facebook account is in use.
            Assert.True(Setting.UseFbAccount);
        }

        [Fact]
        public void J14_AutoLogInAtStart()
        {
            Register("alice");
            // Registering saved the credentials in the folder, and the restart loads the menu from
            // them with no typed command.
            Restart();
            WaitFor(() => OnlineAs("alice"));
        }

        [Fact]
        public void J15_LogOut()
        {
            Register("alice");
            Do("click LogoutBtn");
            WaitFor(() => !Net.IsLogin);
            Assert.True(Shown("TabLogin"));
            Assert.False(Shown("UserInfoPanel") || Shown("GameButtons"));

            Restart();
            // After a log-out, the restarted menu must finish its busy state without making a
            // Pomelo connection, which shows that no automatic log-in was attempted.
            WaitFor(() => !Scenes.Find<BusyDialog>().gameObject.activeSelf);
            Assert.False(Net.HasPomelo());
            Assert.True(Shown("TabLogin"));
        }

        [Fact]
        public void J16_UserInfoAndAvatar()
        {
            Account("alice", 120);
            Start();
            Do("call Login.LoginClick alice secret");
            WaitFor(() => OnlineAs("alice"));
            // A game given up against the Bot counts as lost.
            Do("call Login.OnlineGameClick");
            // Matchmaking against the Bot gets a longer timeout than the default 15 seconds.
            WaitFor(Started, 20);
            Do("call GameContainer.ClaimLose");
            WaitFor(() => Shown("GameOverDialog"));
            // Quits the finished game, confirms the dialog, and opens the info tab from the
            // avatar.
            Do("click QuitBtn", "click Button1", "click UserInfoPanel/Avatar");
            WaitFor(() => Screen().Contains("TabInfo/Lose: 1"));
            string screen = Screen();
            Assert.Contains("TabInfo/Score: 120", screen);
            Assert.Contains("TabInfo/Win: 0", screen);
            UISprite avatar = Scenes.Find<UserInfoTab>().Avatar;

            // Avatar i needs a score of i * 50: A3 is locked, A2 is not.
            Do("click AvatarItem 4");
            InfoPanel info = Scenes.Find<InfoPanel>();
            Assert.True(info.gameObject.activeSelf);
            Assert.Equal(Localization.Get("unlockMore"), info.Message.text);
            // A refused pick leaves the default avatar A0 in place.
            Assert.Equal("A0", avatar.spriteName);
            Do("click AvatarItem 3");
            Assert.Equal("A2", avatar.spriteName);
            Do("click CloseInfoBtn");
            Assert.False(Shown("TabInfo"));

            // Logging out forgets it here; the next log-in brings it back from PlayFab.
            Do("click LogoutBtn", "call Login.LoginClick alice secret");
            // The sprite is captured once, and the wait then watches it change back to A2 once the
            // log-in has reloaded it.
            UISprite shown = Panel.Avatar.GetComponent<UISprite>();
            WaitFor(() => OnlineAs("alice") && shown.spriteName == "A2");
        }
    }
}
