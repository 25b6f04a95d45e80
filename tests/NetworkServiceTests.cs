/*
 * Checks NetworkService's callbacks in three situations: with no connection, where each call
 * answers at once with its own error; against the running server, where refusals come back with
 * the server's codes; and after the server stops, where the connection flags reset and the menu
 * shows offline. The waits are given the connection whose replies they await. Two tests set up a
 * real match first through the MatchTest helpers, with this client as red.
 */
using System.Collections.Generic;
using CSharpCChessEngine;
using Example;
using Xunit;

namespace Tests
{
    /// <summary>NetworkService's answers without a connection, to server error codes, and to a disconnect.</summary>
    public class NetworkServiceTests : MatchTest
    {
        /// <summary>
        /// Every callback that carries a message gets this text when no connection was set up.
        /// </summary>
        private const string NotInited = "Network service is not inited";

        [Fact]
        public void NoConnection_EveryCallAnswersItsErrorAtOnce()
        {
            // This service never called GetConnectorAddress, so every request below fails without
            // any network reply.
            NetworkService ns = new NetworkService();
            List<string> got = new List<string>();
            // The codes differ per call: 400 for JoinRoom, 404 for the message and invitation
            // calls, 0 or 3 for others. Because got follows call order with no wait in between,
            // each callback ran before its call returned.
            ns.JoinRoom("ABCDE", (err, code) => got.Add("JoinRoom " + err + " " + code));
            ns.SendLobbyMessage("hi", (err, code) => got.Add("SendLobbyMessage " + err + " " + code));
            ns.SendFriendMessage("bob", "hi", (err, code) => got.Add("SendFriendMessage " + err + " " + code));
            ns.SendMatchInvitation("bob", (err, code) => got.Add("SendMatchInvitation " + err + " " + code));
            ns.LockMatch(true, (err, code) => got.Add("LockMatch " + err + " " + code));
            ns.IsLoginToPomelo("bob", (err, msg, code) => got.Add("IsLoginToPomelo " + err + " " + code));
            ns.GetUserAvatar("bob", (err, msg, id) => got.Add("GetUserAvatar " + err + " " + id));
            ns.AuthenticateSessionTicket("bob", "ticket", err => got.Add("AuthenticateSessionTicket " + err));
            // 19 + 22 * 256 moves from square 19 to 22; with nine squares a row, that is from (1,
            // 2) to (4, 2).
            ns.MakeMove(19 + 22 * 256, (err, data) => got.Add("MakeMove " + err + " " + (data == null)));
            ns.GetFEN((err, data) => got.Add("GetFEN " + err + " " + (data == null)));
            ns.CreateRoom((err, msg, rid) => got.Add("CreateRoom " + err + " " + (msg == NotInited && rid == null)));
            ns.EnterLobby((err, msg) => got.Add("EnterLobby " + err + " " + (msg == NotInited)));
            ns.FindOpponent((err, msg) => got.Add("FindOpponent " + err + " " + (msg == NotInited)));
            ns.Claim(2, (err, msg) => got.Add("Claim " + err + " " + (msg == NotInited)));
            ns.ReMatch((err, msg) => got.Add("ReMatch " + err + " " + (msg == NotInited)));
            Assert.Equal(new[]
            {
                "JoinRoom True 400", "SendLobbyMessage True 404", "SendFriendMessage True 404",
                "SendMatchInvitation True 404", "LockMatch True 0", "IsLoginToPomelo True 3", "GetUserAvatar True 0",
                "AuthenticateSessionTicket True", "MakeMove True True", "GetFEN True True", "CreateRoom True True",
                "EnterLobby True True", "FindOpponent True True", "Claim True True", "ReMatch True True"
            }, got);
        }

        [Fact]
        public void ConnectingAndServerErrorCodes_ReachTheCallbacks()
        {
            NetworkService ns = new NetworkService();
            List<string> got = new List<string>();
            bool connected = false;
            // Both requests are sent before any wait; the expected list shows that the second,
            // sent while the first is still pending, gets an error and code -1, while the first
            // connects.
            ns.GetConnectorAddress((err, code) => connected = !err);
            ns.GetConnectorAddress((err, code) => got.Add("GetConnectorAddress " + err + " " + code));
            WaitFor(() => connected, ns);

            // Not logged in: the server refuses with 500.
            ns.EnterLobby((err, msg) => got.Add(msg));
            // This call comes after the refused EnterLobby, and once its reply arrives got holds
            // three entries and the session is logged in.
            ns.LoginAsBot("carol", "secret", (err, msg) => got.Add(msg));
            WaitFor(() => got.Count == 3, ns);
            // Logged in, but nobody of that name and no match.
            ns.SendFriendMessage("nobody", "hi", (err, code) => got.Add("SendFriendMessage " + err + " " + code));
            ns.SendMatchInvitation("nobody", (err, code) => got.Add("SendMatchInvitation " + err + " " + code));
            ns.LockMatch(true, (err, code) => got.Add("LockMatch " + err + " " + code));
            // Outside a match MakeMove fails and its data is null.
            ns.MakeMove(19 + 22 * 256, (err, data) => got.Add("MakeMove " + err + " " + (data == null)));
            WaitFor(() => got.Count == 7, ns);
            Assert.Equal(new[]
            {
                "GetConnectorAddress True -1", "Error while entering lobby 500", "Login successfully",
                "SendFriendMessage True 501", "SendMatchInvitation True 512", "LockMatch True 404", "MakeMove True True"
            }, got);
            // Logging in afterwards did not put the service in the lobby; only a successful
            // EnterLobby does.
            Assert.False(ns.InLobby);
        }

        [Fact]
        public void MakeMove404_BoardTakesTheServerPosition()
        {
            // AgainstCarol returns the other player's connection with this client as red and on
            // move.
            NetworkService carol = AgainstCarol();
            // carol gives up and alice accepts: alice wins; she asks for a rematch, which swaps
            // the colours while carol is not ready yet.
            carol.Claim(3, null);
            // Claim 3 is given up, and the text shown uses the same format and ClaimToString as
            // the dialog.
            string claim = string.Format(Localization.Get("playerClaimMsg"), "carol", EngineConstant.ClaimToString(3));
            WaitFor(() => DialogContent() == claim, carol);
            // Button1 accepts the claim, and the game over dialog follows.
            Do("click Button1");
            GameOverDialog over = Scenes.Find<GameOverDialog>();
            WaitFor(() => over.gameObject.activeSelf, carol);
            // ReMatch is called on the Board directly; the other player has not readied, so the
            // waiting message shows.
            Do("call Board.ReMatch");
            WaitFor(() => DialogContent() == Localization.Get("playerWaitingMsg"), carol);

            // alice's board still lets red move; the server refuses and sends its position, in
            // which she is black now.
            Do("tap 1 2", "tap 4 2");
            // Flip marks the board turned for black; the cannon back on (1, 2) with (4, 2) empty
            // shows the local move was replaced by the server's position.
            Board board = Scenes.Find<Board>();
            WaitFor(() => board.Flip && At(1, 2) == 'C' && At(4, 2) == '.', carol);
        }

        [Fact]
        public void Disconnect_ResetsTheFlagsAndLoginShowsOffline()
        {
            Register("alice");
            NetworkService dave = Other("dave");
            // With the Bot kept busy this client stays queued with no opponent, while the other
            // connection is in a match with the Bot.
            KeepBotBusy(dave);
            Do("call Login.OnlineGameClick");
            WaitFor(() => Net.FindingOpponent);
            Assert.True(Net.InLobby && Net.IsLogin && Net.IsConnectedToConnector() && dave.InMatch);

            // Stopping the server drops both connections; the other connection must see its match
            // end too.
            Server.Stop();
            WaitFor(() => DialogContent() == Localization.Get("offline") && !dave.InMatch, dave);
            Assert.False(Net.InLobby || Net.FindingOpponent || Net.IsLogin || Net.IsConnectedToConnector());
            Assert.Equal(Localization.Get("onlineGame"), OnlineLabel);
            Assert.True(Scenes.FindActive("TabLogin", 1) != null);
        }
    }
}
