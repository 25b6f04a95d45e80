/*
 * Tests for the example game's online features, played through its scenes while other players act
 * on their own NetworkService connections: room matches, claims, rematches, invitations, friends,
 * chat, the leaderboard, watching, sharing and lobby calls. Most tests log the game in and often
 * set up a room match with RoomMatch. They then issue scene commands with Do and poll dialog text,
 * labels or callbacks until they hold. Other players' callbacks are raised from their own Update,
 * which only Wait pumps. Each callback is therefore assigned before the action that triggers it,
 * and a plain WaitFor is used only when no other player needs to react.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Example;
using PlayFab;
using PlayFab.ClientModels;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The online jobs around a match and the lobby: the game through the example's scenes, other
    /// players on their own connections (Other), and the Bot the game starts.
    /// </summary>
    public class SocialTests : OnlineTest
    {
        /// <summary>
        /// Shorthand for the localized text of a key; assertions compare against it rather than
        /// against literal wording.
        /// </summary>
        private static string L(string key)
        {
            return Localization.Get(key);
        }

        private static string Title()
        {
            // The title is read only while the dialog is showing; otherwise null is returned, so a
            // hidden dialog's old title can never satisfy a comparison.
            InfomationDialog d = Scenes.Find<InfomationDialog>();
            return d != null && d.IsShowing() ? d.Title.text : null;
        }

        private static bool Shown(string name)
        {
            // True when an active object with that name is found.
            return Scenes.FindActive(name, 1) != null;
        }

        /// <summary>Frames until cond holds, updating every other player's connection.</summary>
        private static void Wait(Func<bool> cond, params NetworkService[] others)
        {
            WaitFor(() =>
            {
                // Every other connection is updated before cond is evaluated, so flags their
                // callbacks set are seen in the same poll.
                foreach (NetworkService o in others)
                {
                    o.Update();
                }
                return cond();
            }, 20);
        }

        private NetworkService RoomMatch(string user, string opponent)
        {
            // Registers the game's user, then opens the opponent's connection and runs the match.
            Register(user);
            return RoomMatch(user, Other(opponent));
        }

        /// <summary>
        /// The game creates a room from the online panel; the other player joins it by the shown id
        /// and is ready. The game (red) is in its game scene when the match has started.
        /// </summary>
        private NetworkService RoomMatch(string user, NetworkService other)
        {
            // Opens the online panel, then creates a room whose id is shown on the dialog.
            Do("click OnlineGamePanelBtn", "click CreateRoomBtn");
            UILabel rid = Scenes.Find<OnlineGameDialog>().RoomIdLb;
            // The id label fills in once the room exists; a five-character id is what the other
            // player joins with.
            WaitFor(() => rid.text.Length == 5);
            bool started = false;
            // Assigned before joining so the start is not missed; it counts only when the game's
            // user is red and the other player is black.
            other.OnStartMatch = (fen, red, black) => started = red == user && black == other.Username;
            // Errors from the join are ignored; the other player simply reports ready once the
            // callback runs.
            other.JoinRoom(rid.text, (err, code) => other.ClientReady());
            // Both the other player's start callback and the game's own Started must hold, with
            // the other connection pumped meanwhile.
            Wait(() => started && Started(), other);
            return other;
        }

        /// <summary>
        /// PlayFab accounts made as each player's own client would; the user is made last and
        /// befriends the others, then logs in from the menu.
        /// </summary>
        private void LogInWithFriends(string user, params string[] friends)
        {
            // Registration results are not checked, because the callbacks are null.
            foreach (string name in friends.Append(user))
            {
                PlayFabClientAPI.RegisterPlayFabUser(new RegisterPlayFabUserRequest { Username = name, Password = "secret", Email = name + "@example.com" }, null, null);
            }
            // These run after the loop above, so the user, registered last, is the one adding each
            // friend.
            foreach (string name in friends)
            {
                PlayFabClientAPI.AddFriend(new AddFriendRequest { FriendUsername = name }, null, null);
            }
            Start();
            // Logs in from the menu with the same password the accounts were registered with.
            Do("call Login.LoginClick " + user + " secret");
            WaitFor(() => Net.IsLogin && Scenes.Find<UserPanel>().gameObject.activeInHierarchy);
        }

        /// <summary>Two other players in a room match (red made the room), both ready and started.</summary>
        private static void OthersMatch(NetworkService red, NetworkService black)
        {
            bool started = false;
            // Only black's start callback is watched; red's start is assumed to come with it.
            black.OnStartMatch = (fen, r, b) => started = true;
            // Red creates the room, black joins it by the returned id, and once joined both report
            // ready; errors at each step are ignored.
            red.CreateRoom((err, msg, rid) => black.JoinRoom(rid, (e2, code) =>
            {
                red.ClientReady();
                black.ClientReady();
            }));
            Wait(() => started, red, black);
        }

        /// <summary>The texts of the shown labels at that path, in scene order, e.g. Labels("FriendItem/Name").</summary>
        private static string Labels(string path)
        {
            // Keeps objects active in the hierarchy whose path matches exactly, and each must
            // carry a UILabel. Two rows named bob and cat give "bob cat"; no match gives "".
            return string.Join(" ", Scenes.All().Where(go => go.activeInHierarchy && Scenes.PathOf(go) == path).Select(go => go.GetComponent<UILabel>().text));
        }

        [Fact]
        public void J18_BotAnswersALoseClaimWithAWinClaim()
        {
            Register("ann");
            // Starting an online game with no opponent gives the Bot as the other side.
            Do("call Login.OnlineGameClick");
            WaitFor(Started, 20);
            // The game claims a loss, which ends the game at once with the losing message.
            Do("call GameContainer.ClaimLose");
            WaitFor(() => Shown("GameOverDialog"));
            Assert.Equal(L("youLose"), Scenes.Find<GameOverDialog>().Content.text);
            // The Bot's own win claim comes back to it and is not refused.
            Assert.False(Loop.Until(() => DialogContent() == L("claimRefuse"), 6));
        }

        [Fact]
        public void J18_OpponentClaimsAreAskedAndAnswered()
        {
            // Ann is in a started match as red, with bob's connection returned for driving the
            // other side.
            NetworkService bob = RoomMatch("ann", "bob");
            string refusedBy = null, winner = null;
            bob.OnRefuseClaim = uid => refusedBy = uid;
            bob.OnGameOver = (draw, win, lose) => winner = win;
            // Cancel refuses bob's draw claim.
            bob.Claim(2, null);
            Wait(() => DialogContent() == string.Format(L("playerClaimMsg"), "bob", "draw"), bob);
            Assert.Equal(L("playerClaim"), Title());
            // The second button cancels, which sends a refusal that bob's callback records as
            // coming from ann.
            Do("click Button2");
            Wait(() => refusedBy == "ann", bob);
            // Bob refuses the game's win claim.
            bob.OnClaim = (uid, type) =>
            {
                if (uid == "ann")
                {
                    bob.RefuseClaim();
                }
            };
            Do("call GameContainer.ClaimWin");
            Wait(() => DialogContent() == L("claimRefuse"), bob);
            // Ok answers bob's win claim with a lose claim, which ends the game.
            bob.Claim(1, null);
            Wait(() => DialogContent() == string.Format(L("playerClaimMsg"), "bob", "win"), bob);
            Do("click Button1");
            // The game-over callback must name bob as winner, and the game must show its game-over
            // dialog.
            Wait(() => winner == "bob" && Shown("GameOverDialog"), bob);
            Assert.Equal(L("youLose"), Scenes.Find<GameOverDialog>().Content.text);
        }

        [Fact]
        public void J19_RematchSwapsColours()
        {
            NetworkService bob = RoomMatch("ann", "bob");
            string red = null;
            // Bob takes the game's resignation (his own claim's echo gets claim 0: nothing), then asks for a rematch and is ready.
            bob.OnClaim = (uid, type) => bob.Claim(uid == "ann" ? 1 : 0, null);
            // After the game ends, bob asks for a rematch and reports ready once it is accepted.
            bob.OnGameOver = (draw, win, lose) => bob.ReMatch((err, msg) => bob.ClientReady());
            // Records who is red in the next started match.
            bob.OnStartMatch = (fen, r, b) => red = r;
            Do("call GameContainer.ClaimLose");
            Wait(() => Shown("GameOverDialog"), bob);
            // The game's side of the rematch; both players must ask before a new match starts.
            Do("click RematchBtn");
            // The first match had ann as red, so red being bob shows the colours were swapped.
            Wait(() => red == "bob" && Started(), bob);
            // The game now plays black: its side and a turned board.
            Assert.False(Scenes.Find<Board>().LeftProfile.IsRed);
            Assert.True(Scenes.Find<Board>().Flip);
        }

        [Theory]
        [InlineData(true, "playerLeft", "playerLeftMsg")]
        [InlineData(false, "playerCancelMatch", "playerCancelMatchMsg")]
        public void J19_OpponentLeavingOrCancellingEndsTheGame(bool leave, string title, string message)
        {
            // The true case has bob leave; the false case has bob cancel. Each expects its own
            // title and message naming bob.
            NetworkService bob = RoomMatch("ann", "bob");
            if (leave)
            {
                bob.LeaveMatch(null);
            }
            else
            {
                bob.CancelMatch();
            }
            Wait(() => Title() == L(title), bob);
            Assert.Equal(string.Format(L(message), "bob"), DialogContent());
            // Ok on the dialog takes the game back to the Menu scene.
            Do("click Button1");
            WaitFor(() => Host.SceneName == "Menu");
        }

        [Fact]
        public void J20_RoomJoinedByItsIdStartsTheMatch()
        {
            // RoomMatch's own waits cover joining and starting; the board then shows the game's
            // player on the left and the opponent on the right.
            RoomMatch("ann", "bob");
            Assert.Equal("ann", Scenes.Find<Board>().LeftProfile.Name.text);
            Assert.Equal("bob", Scenes.Find<Board>().RightProfile.Name.text);
        }

        [Fact]
        public void J20_JoinErrorsAndFacebookInvite()
        {
            Register("ann");
            // Joining a five-letter id that no room holds must report that the room does not
            // exist.
            Do("click OnlineGamePanelBtn", "call OnlineGameDialog.JoinRoom qqqqq");
            WaitFor(() => DialogContent() == L("joinRoomNotExist"));
            // The first button dismisses the error before a room is created.
            Do("click Button1", "click CreateRoomBtn");
            UILabel rid = Scenes.Find<OnlineGameDialog>().RoomIdLb;
            WaitFor(() => rid.text.Length == 5);
            // Joining the room the game itself created is refused as the owner's own room.
            Do("call OnlineGameDialog.JoinRoom " + rid.text);
            WaitFor(() => DialogContent() == L("joinRoomOwner"));
            // After dismissing, the Facebook invite reports success.
            Do("click Button1", "click InviteFbBtn");
            WaitFor(() => DialogContent() == L("fbSent"));
        }

        [Fact]
        public void J21_InvitationsFromTheFriendList()
        {
            // Ann logs in with bob and cat on her friend list.
            LogInWithFriends("ann", "bob", "cat");
            NetworkService bob = Other("bob"), cat = Other("cat");
            string invitedBy = null;
            // Records the sender of any match invitation bob gets.
            bob.OnMatchInvitation = (sender, rid) => invitedBy = sender;
            Do("call Login.OpenFriendList");
            // Friends are listed in the order bob, cat, and at least one fight button is shown.
            Wait(() => Labels("FriendItem/Name") == "bob cat" && Shown("FightBtn"), bob, cat);
            // The first shown fight button is bob's here, since bob's invitation must name ann as
            // its sender.
            Do("click FightBtn 1");
            Wait(() => DialogContent() == L("matchInviteSuccess") && invitedBy == "ann", bob, cat);
            // Cat goes offline after the list was shown; bob's fight button is gone, cat's is first.
            bool gone = false;
            // Cat's connection logs out; the callback marks it done.
            cat.Logout((err, msg) => gone = true);
            Wait(() => gone, bob, cat);
            Do("click Button1", "click FightBtn 1");
            // Inviting cat after the logout reports that the friend is offline.
            Wait(() => DialogContent() == L("matchInviteOffline"), bob, cat);
        }

        [Fact]
        public void J21_IncomingInvitationYesPlaysNoRefuses()
        {
            Register("ann");
            NetworkService bob = Other("bob"), cat = Other("cat");
            string refusedBy = null;
            bob.OnMatchInvitationRefuse = uid => refusedBy = uid;
            // Cat reports ready as soon as an opponent is found, so accepting cat's invitation
            // leads to a started match.
            cat.OnFoundOpponent = (red, black, rto, mto) => cat.ClientReady();
            bob.SendMatchInvitation("ann", null);
            Wait(() => DialogContent() == string.Format(L("matchInviteGot"), "bob"), bob, cat);
            // The second button refuses, and bob's refusal callback records ann.
            Do("click Button2");
            Wait(() => refusedBy == "ann", bob, cat);
            cat.SendMatchInvitation("ann", null);
            Wait(() => DialogContent() == string.Format(L("matchInviteGot"), "cat"), bob, cat);
            // The first button accepts cat's invitation.
            Do("click Button1");
            Wait(() => Started(), bob, cat);
            // The accepted inviter is the opponent on the right of the board.
            Assert.Equal("cat", Scenes.Find<Board>().RightProfile.Name.text);
        }

        [Fact]
        public void J22_FriendListShowsWhoIsOnline()
        {
            // Only bob gets a connection below, so cat stays offline.
            LogInWithFriends("ann", "bob", "cat");
            NetworkService bob = Other("bob");
            Do("call Login.OpenFriendList");
            Wait(() => Labels("FriendItem/Name") == "bob cat" && Shown("FightBtn"), bob);
            // Only bob's row (the first) offers chat and a match.
            List<FriendItem> rows = Scenes.All().Where(go => go.activeInHierarchy).Select(go => go.GetComponent<FriendItem>()).Where(f => f != null).ToList();
            Assert.True(rows[0].FightBtn.gameObject.activeSelf && rows[0].InboxBtn.gameObject.activeSelf);
            // Cat's row, offline, shows neither a fight nor an inbox button.
            Assert.False(rows[1].FightBtn.gameObject.activeSelf || rows[1].InboxBtn.gameObject.activeSelf);
            // A game against a friend keeps the friend's avatar as their tag.
            bob.SetUserAvatar(3, null);
            // Reuses bob's open connection rather than registering ann again.
            RoomMatch("ann", bob);
            // Polls ann's PlayFab friend list each frame until bob's tags are exactly the avatar
            // number as a string.
            Wait(() =>
            {
                List<string> tags = null;
                PlayFabClientAPI.GetFriendsList(new GetFriendsListRequest(), r => tags = r.Friends.Single(f => f.Username == "bob").Tags, null);
                return tags.SequenceEqual(new[] { "3" });
            }, bob);
        }

        [Fact]
        public void J22_FriendRequestInGameAndItsAnswer()
        {
            // Bob also gets a PlayFab account, which ann's friend list lists once he accepts.
            PlayFabClientAPI.RegisterPlayFabUser(new RegisterPlayFabUserRequest { Username = "bob", Password = "secret", Email = "bob@example.com" }, null, null);
            NetworkService bob = RoomMatch("ann", "bob");
            string askedBy = null, answer = null;
            bob.OnFriendRequest = uid => askedBy = uid;
            bob.OnFriendRequestAnswer = (uid, accept) => answer = uid + " " + accept;
            // The friend button on the right profile sends ann's request to the opponent.
            Do("click FriendBtnRight");
            Wait(() => askedBy == "ann" && DialogContent() == L("friendRequestSendSuccess"), bob);
            bob.FriendRequestAnswer("ann", true, null);
            // After acceptance the game shows the accept message and hides the friend button.
            Wait(() => DialogContent() == L("friendRequestAccept") && !Shown("FriendBtnRight"), bob);
            List<FriendInfo> friends = null;
            PlayFabClientAPI.GetFriendsList(new GetFriendsListRequest(), r => friends = r.Friends, null);
            // Exactly one friend, bob, is on ann's list.
            Assert.Equal("bob", friends.Single().Username);
            // Bob asks in turn; Ok accepts.
            bob.FriendRequest("ann", null);
            Wait(() => DialogContent() == string.Format(L("friendRequest"), "bob"), bob);
            Do("click Button1");
            // The answer string joins the uid with the bool's text, so an accept reads "ann True".
            Wait(() => answer == "ann True", bob);
        }

        [Fact]
        public void J23_LobbyChatReachesTheOtherPlayerAndBack()
        {
            Register("ann");
            NetworkService bob = Other("bob");
            // Opens the pending list, picks its first row, the lobby, and sends a lobby message.
            Do("call Login.OpenPendingList", "click PendingChatItem 1", "call ChatDialog.Send hello bob");
            // Bob receives lobby messages as sender and text joined by a colon.
            Wait(() => bob.LobbyMessages.Contains("ann:hello bob"), bob);
            bob.SendLobbyMessage("hi ann", null);
            // Earlier messages stay in the window, so only the end is checked.
            Wait(() => Labels("ChatItem/Message").EndsWith("hi ann"), bob);
            // Bob's private message stays out of the lobby window and waits in his pending row.
            bob.SendFriendMessage("ann", "psst", null);
            // Private messages are kept in the history under the sender's name.
            Wait(() => Net.MessageHistory.ContainsKey("bob"), bob);
            Assert.DoesNotContain("psst", Labels("ChatItem/Message"));
            Assert.True(Net.PendingMessage.ContainsKey("bob"));
        }

        [Fact]
        public void J23_FriendMessageWaitsInThePendingListWithTheUnreadCount()
        {
            Register("ann");
            NetworkService bob = Other("bob");
            // Bob's message arrives before the pending list is first opened.
            bob.SendFriendMessage("ann", "psst", null);
            Do("call Login.OpenPendingList");
            Wait(() => Labels("PendingChatItem/MessageLb").EndsWith("psst"), bob);
            // The count is read when the menu starts, e.g. back from a game; the lobby always counts one.
            Start();
            WaitFor(() => Scenes.Find<UserPanel>().MessageCount.text == "2");
            // Second row is bob's; opening it shows only his message.
            Do("call Login.OpenPendingList", "click PendingChatItem 2");
            Assert.Equal("psst", Labels("ChatItem/Message"));
            // After reading, only the lobby row is left shown.
            Assert.Equal(L("lobby"), Labels("PendingChatItem/UsernameLb"));
            // Bob's row, now hidden, is taken by cat's message: it shows cat and opens cat's chat.
            NetworkService cat = Other("cat");
            // The chat is closed before cat writes, so cat's row appears in the list.
            Do("call ChatDialog.Hide");
            cat.SendFriendMessage("ann", "meow", null);
            // The lobby row comes first, then cat in the place bob's row had.
            Wait(() => Labels("PendingChatItem/UsernameLb") == L("lobby") + " cat", bob, cat);
            Do("click PendingChatItem 2");
            Assert.Equal("meow", Labels("ChatItem/Message"));
            Start();
            // Both private messages are read, leaving only the lobby's count of 1.
            WaitFor(() => Scenes.Find<UserPanel>().MessageCount.text == "1");
        }

        [Fact]
        public void J23_OpponentMessagePopsUpBesideTheirAvatar()
        {
            NetworkService bob = RoomMatch("ann", "bob");
            // A message sent by the opponent during a match.
            bob.SendFriendMessage("ann", "good luck", null);
            Wait(() => Shown("RightChatPopUp"), bob);
            Assert.Equal("good luck", Scenes.Find<ChatPopUp>().RightChatPopUp.text);
            // The pop-up hides itself without input; no other connection is pumped.
            WaitFor(() => !Shown("RightChatPopUp"), 10);
        }

        [Fact]
        public void J24_LeaderboardRanksTheAccountsByTheirGames()
        {
            // Bob and cat get PlayFab accounts; ann's comes from RoomMatch's Register. Cat never
            // plays but still appears on the board.
            foreach (string name in new[] { "bob", "cat" })
            {
                PlayFabClientAPI.RegisterPlayFabUser(new RegisterPlayFabUserRequest { Username = name, Password = "secret", Email = name + "@example.com" }, null, null);
            }
            // Ann gives up and bob takes the win.
            NetworkService bob = RoomMatch("ann", "bob");
            // Bob answers ann's lose claim with a win claim and ignores his own echoes.
            bob.OnClaim = (uid, type) => bob.Claim(uid == "ann" ? 1 : 0, null);
            Do("call GameContainer.ClaimLose");
            Wait(() => Shown("GameOverDialog"), bob);
            // Quit the game-over dialog and confirm, back to the menu.
            Do("click QuitBtn", "click Button1");
            // A failed request (the account service has lost the session) logs the game out; logged
            // in again, the leaderboard loads.
            string accounts = File.ReadAllText("PlayFabAccounts.json");
            // The saved accounts are kept in memory and replaced with an empty list, so the next
            // request fails.
            File.WriteAllText("PlayFabAccounts.json", "[]");
            Do("click LeaderboardBtn");
            WaitFor(() => !Net.IsLogin);
            // Accounts are restored before logging in again, so the login succeeds.
            File.WriteAllText("PlayFabAccounts.json", accounts);
            Do("call Login.LoginClick ann secret");
            WaitFor(() => Net.IsLogin && Scenes.Find<UserPanel>().gameObject.activeInHierarchy);
            Do("click LeaderboardBtn");
            WaitFor(() => Labels("LeaderboardItem/Name") == "bob ann cat");
            // Bob's single win scores 10; ann and cat have 0.
            Assert.Equal("10 0 0", Labels("LeaderboardItem/Score"));
            Do("click YourPositionBtn");
            // The own-position view leaves six rows shown, the same three names twice in the same
            // order.
            WaitFor(() => Labels("LeaderboardItem/Name") == "bob ann cat bob ann cat");
        }

        [Fact]
        public void J25_WatchAMatchBetweenTwoOthers()
        {
            Register("ann");
            NetworkService bob = Other("bob"), cat = Other("cat");
            // Bob creates the room and so plays red.
            OthersMatch(bob, cat);
            bob.MakeMove(19 + 22 * 256);
            Do("click OnlineGamePanelBtn", "click RefreshMatchesBtn");
            // The match row lists red first.
            Wait(() => Labels("MatchItem/Content") == "bob .vs. cat", bob, cat);
            Do("click ViewMatchBtn");
            // Watching shows the position after bob's move, checked at one square.
            Wait(() => Started() && At(4, 2) == 'C', bob, cat);
            cat.MakeMove(70 + 67 * 256);
            // Cat's later move reaches the watching game live.
            Wait(() => At(4, 7) == 'c' && At(7, 7) == '.', bob, cat);
        }

        [Fact]
        public void J26_ShareABoardPictureToFacebook()
        {
            Start();
            // An offline two-player game opens the scene with the share button.
            Do("call Login.OpenNewGameDialog", "click Play2PToggle", "click PlayBtn");
            WaitFor(() => Host.SceneName == "OfflineGame" && Shown("FbShareBtn"));
            Do("click FbShareBtn");
            WaitFor(() => DialogContent() == L("fbShareSS"));
        }

        [Fact]
        public void J27_FacebookPageAndBackKey()
        {
            Register("ann");
            StringWriter printed = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is captured to see the URL the game opens.
            Console.SetOut(printed);
            try
            {
                Do("click FbPageBtn");
            }
            finally
            {
                // Restored in finally so a failed click never leaves the console redirected.
                Console.SetOut(console);
            }
            Assert.Contains("OpenURL fb://page/", printed.ToString());
            Do("key escape");
            // Escape on the menu asks the host to quit.
            WaitFor(() => Host.QuitRequested);
        }

        [Fact]
        public void J29_LockedMatchLeavesTheListAndCannotBeWatched()
        {
            Register("ann");
            NetworkService bob = Other("bob"), cat = Other("cat");
            OthersMatch(bob, cat);
            Do("click OnlineGamePanelBtn", "click RefreshMatchesBtn");
            Wait(() => Labels("MatchItem/Content") == "bob .vs. cat", bob, cat);
            bool locked = false;
            // Locked becomes true only when the lock call reports no error.
            bob.LockMatch(true, (err, code) => locked = !err);
            Wait(() => locked, bob, cat);
            Do("click ViewMatchBtn");
            // A locked match refuses to be watched.
            WaitFor(() => DialogContent() == L("viewMatchError"));
            Do("click Button1", "click RefreshMatchesBtn");
            // Waits for the busy dialog to close before the list is read.
            WaitFor(() => !Scenes.Find<BusyDialog>().gameObject.activeSelf);
            // An empty string means no match rows are shown.
            Assert.Equal("", Labels("MatchItem/Content"));
        }

        [Fact]
        public void J29_NetworkCallsNoScreenUses()
        {
            // No game login here; only the two connections are exercised.
            NetworkService bob = Other("bob"), cat = Other("cat");
            string ping = null, rid = null, pong = null;
            bool deleted = false, valid = false, invalid = false;
            int joined = 0;
            bob.PingLobby((err, msg) => ping = msg);
            // The room is created and then deleted. Rid is kept only when the delete succeeds,
            // because the assignment sits after the error check.
            bob.CreateRoom((err, msg, r) => bob.DeleteRoom((e2, m2) => deleted = !e2 && (rid = r) != null));
            Wait(() => ping != null && deleted, bob, cat);
            Assert.StartsWith("Ping successfully", ping);
            cat.JoinRoom(rid, (err, code) => joined = code);
            // Joining the deleted room's id answers with code 404.
            Wait(() => joined == 404, bob, cat);
            OthersMatch(bob, cat);
            bob.OnPingMatch = msg => pong = msg;
            bob.PingMatch();
            // The same move is checked by both players: it is accepted for bob, who made the room
            // and plays red, and refused for cat.
            bob.IsValidMove(19 + 22 * 256, (err, msg) => valid = !err);
            cat.IsValidMove(19 + 22 * 256, (err, msg) => invalid = err);
            Wait(() => pong == "pong" && valid && invalid, bob, cat);
        }
    }
}
