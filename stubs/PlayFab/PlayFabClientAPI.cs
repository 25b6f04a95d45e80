// Stand-in for the PlayFab client API (PlayFab.PlayFabClientAPI): accounts are kept in
// PlayFabAccounts.json in the current working directory (AccountStore), read, changed and written
// in one step under its lock. Every call answers through its callbacks before it returns; an error
// goes to the error callback, else to PlayFabSettings.GlobalErrorHandler, else nowhere.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using PlayFab.ClientModels;

namespace PlayFab
{
    public static class PlayFabClientAPI
    {
        /// <summary>The PlayFabId of the logged-in account (process-wide), or null.</summary>
        private static string loggedIn;

        public static string AuthKey;

        public static void LoginWithPlayFab(LoginWithPlayFabRequest request, Action<LoginResult> resultCallback, ErrorCallback errorCallback)
        {
            Call(false, false, (accounts, me) =>
            {
                if (string.IsNullOrEmpty(request.Username) || string.IsNullOrEmpty(request.Password))
                {
                    throw new Failure(PlayFabErrorCode.InvalidParams, "Username and password are required");
                }
                Account account = accounts.Find(a => a.Username == request.Username);
                if (account == null)
                {
                    throw new Failure(PlayFabErrorCode.AccountNotFound, "User not found");
                }
                if (account.Password != request.Password)
                {
                    throw new Failure(PlayFabErrorCode.InvalidUsernameOrPassword, "Invalid username or password");
                }
                return new LoginResult { SessionTicket = LogIn(account), PlayFabId = account.PlayFabId };
            }, resultCallback, errorCallback);
        }

        /// <summary>Logs in the account linked to the token; with CreateAccount an unknown token gets a new account.</summary>
        public static void LoginWithFacebook(LoginWithFacebookRequest request, Action<LoginResult> resultCallback, ErrorCallback errorCallback)
        {
            Call(false, true, (accounts, me) =>
            {
                if (string.IsNullOrEmpty(request.AccessToken))
                {
                    throw new Failure(PlayFabErrorCode.InvalidParams, "Access token is required");
                }
                // The token is matched as a stored string, so a different token for the same
                // Facebook user finds no account. The real service checks the token with Facebook
                // and links accounts by Facebook user.
                Account account = accounts.Find(a => a.FacebookToken == request.AccessToken);
                if (account == null)
                {
                    if (!request.CreateAccount)
                    {
                        throw new Failure(PlayFabErrorCode.AccountNotFound, "No account is linked to this Facebook user");
                    }
                    // The new account takes its username from the text before '@' in
                    // FB.StandInEmail, adding 2, 3 and so on until the name is free. An account
                    // the real service creates from a Facebook login has no username.
                    string name = FB.StandInEmail.Substring(0, FB.StandInEmail.IndexOf('@'));
                    string username = name;
                    for (int n = 2; accounts.Exists(a => a.Username == username); n++)
                    {
                        username = name + n;
                    }
                    account = NewAccount(username, string.Empty, null);
                    account.FacebookToken = request.AccessToken;
                    accounts.Add(account);
                }
                return new LoginResult { SessionTicket = LogIn(account), PlayFabId = account.PlayFabId };
            }, resultCallback, errorCallback);
        }

        public static void RegisterPlayFabUser(RegisterPlayFabUserRequest request, Action<RegisterPlayFabUserResult> resultCallback, ErrorCallback errorCallback)
        {
            Call(false, true, (accounts, me) =>
            {
                if (string.IsNullOrEmpty(request.Username) || string.IsNullOrEmpty(request.Password) || string.IsNullOrEmpty(request.Email))
                {
                    throw new Failure(PlayFabErrorCode.InvalidParams, "Username, password and email are required");
                }
                if (accounts.Exists(a => a.Username == request.Username))
                {
                    throw new Failure(PlayFabErrorCode.UsernameNotAvailable, "Username not available");
                }
                if (accounts.Exists(a => a.Email == request.Email))
                {
                    throw new Failure(PlayFabErrorCode.EmailAddressNotAvailable, "Email address not available");
                }
                Account account = NewAccount(request.Username, request.Password, request.Email);
                accounts.Add(account);
                return new RegisterPlayFabUserResult { SessionTicket = LogIn(account), PlayFabId = account.PlayFabId, Username = account.Username };
            }, resultCallback, errorCallback);
        }

        public static void GetUserStatistics(GetUserStatisticsRequest request, Action<GetUserStatisticsResult> resultCallback, ErrorCallback errorCallback)
        {
            Call(true, false, (accounts, me) => new GetUserStatisticsResult
            {
                UserStatistics = new Dictionary<string, int>(me.Statistics)
            }, resultCallback, errorCallback);
        }

        public static void GetUserData(GetUserDataRequest request, Action<GetUserDataResult> resultCallback, ErrorCallback errorCallback)
        {
            // The request is never read, so every key comes back for the logged-in account. The
            // real call can limit the result to the requested Keys or read another player's data
            // by PlayFabId.
            Call(true, false, (accounts, me) => new GetUserDataResult
            {
                Data = me.Data.ToDictionary(p => p.Key, p => new UserDataRecord { Value = p.Value })
            }, resultCallback, errorCallback);
        }

        /// <summary>Merges the given keys into the account's data.</summary>
        public static void UpdateUserData(UpdateUserDataRequest request, Action<UpdateUserDataResult> resultCallback, ErrorCallback errorCallback)
        {
            Call(true, true, (accounts, me) =>
            {
                // A null value is stored as a null entry. The real service removes a key whose new
                // value is null.
                foreach (KeyValuePair<string, string> p in request.Data)
                {
                    me.Data[p.Key] = p.Value;
                }
                return new UpdateUserDataResult();
            }, resultCallback, errorCallback);
        }

        public static void UpdateUserTitleDisplayName(UpdateUserTitleDisplayNameRequest request, Action<UpdateUserTitleDisplayNameResult> resultCallback, ErrorCallback errorCallback)
        {
            Call(true, true, (accounts, me) =>
            {
                // The name is taken as given, with no length or uniqueness check. The real service
                // rejects display names that are too short or too long, or already used in the
                // title.
                me.DisplayName = request.DisplayName;
                return new UpdateUserTitleDisplayNameResult();
            }, resultCallback, errorCallback);
        }

        public static void GetFriendsList(GetFriendsListRequest request, Action<GetFriendsListResult> resultCallback, ErrorCallback errorCallback)
        {
            Call(true, false, (accounts, me) =>
            {
                List<FriendInfo> friends = new List<FriendInfo>();
                foreach (Friend f in me.Friends)
                {
                    Account a = accounts.Find(x => x.PlayFabId == f.PlayFabId);
                    friends.Add(new FriendInfo
                    {
                        FriendPlayFabId = f.PlayFabId,
                        Username = a == null ? null : a.Username,
                        Tags = new List<string>(f.Tags)
                    });
                }
                return new GetFriendsListResult { Friends = friends };
            }, resultCallback, errorCallback);
        }

        /// <summary>Adds the user to the caller's friends (one-way); Created is false when already there.</summary>
        public static void AddFriend(AddFriendRequest request, Action<AddFriendResult> resultCallback, ErrorCallback errorCallback)
        {
            Call(true, true, (accounts, me) =>
            {
                Account friend = accounts.Find(a => a.Username == request.FriendUsername);
                if (friend == null)
                {
                    throw new Failure(PlayFabErrorCode.AccountNotFound, "User not found");
                }
                if (me.Friends.Exists(f => f.PlayFabId == friend.PlayFabId))
                {
                    return new AddFriendResult { Created = false };
                }
                me.Friends.Add(new Friend { PlayFabId = friend.PlayFabId });
                return new AddFriendResult { Created = true };
            }, resultCallback, errorCallback);
        }

        /// <summary>Replaces the tags of one of the caller's friends, found by PlayFabId.</summary>
        public static void SetFriendTags(SetFriendTagsRequest request, Action<SetFriendTagsResult> resultCallback, ErrorCallback errorCallback)
        {
            Call(true, true, (accounts, me) =>
            {
                Friend friend = me.Friends.Find(f => f.PlayFabId == request.FriendPlayFabId);
                if (friend == null)
                {
                    throw new Failure(PlayFabErrorCode.AccountNotFound, "No friend with this PlayFabId");
                }
                friend.Tags = request.Tags == null ? new List<string>() : new List<string>(request.Tags);
                return new SetFriendTagsResult();
            }, resultCallback, errorCallback);
        }

        /// <summary>The top MaxResultsCount accounts by the statistic.</summary>
        public static void GetLeaderboard(GetLeaderboardRequest request, Action<GetLeaderboardResult> resultCallback, ErrorCallback errorCallback)
        {
            // The list always starts at the top and MaxResultsCount has no upper bound. The real
            // call starts at the request's StartPosition and allows at most 100 entries.
            Call(true, false, (accounts, me) => new GetLeaderboardResult
            {
                Leaderboard = Ranking(accounts, request.StatisticName).Take(request.MaxResultsCount).ToList()
            }, resultCallback, errorCallback);
        }

        /// <summary>A window of MaxResultsCount entries around the caller's position.</summary>
        public static void GetLeaderboardAroundCurrentUser(GetLeaderboardAroundCurrentUserRequest request, Action<GetLeaderboardAroundCurrentUserResult> resultCallback, ErrorCallback errorCallback)
        {
            Call(true, false, (accounts, me) =>
            {
                List<PlayerLeaderboardEntry> all = Ranking(accounts, request.StatisticName);
                int mine = all.FindIndex(e => e.PlayFabId == me.PlayFabId);
                int start = Math.Max(0, Math.Min(mine - request.MaxResultsCount / 2, all.Count - request.MaxResultsCount));
                return new GetLeaderboardAroundCurrentUserResult
                {
                    Leaderboard = all.Skip(start).Take(request.MaxResultsCount).ToList()
                };
            }, resultCallback, errorCallback);
        }

        public static void LinkFacebookAccount(LinkFacebookAccountRequest request, Action<LinkFacebookAccountResult> resultCallback, ErrorCallback errorCallback)
        {
            Call(true, true, (accounts, me) =>
            {
                if (string.IsNullOrEmpty(request.AccessToken))
                {
                    throw new Failure(PlayFabErrorCode.InvalidParams, "Access token is required");
                }
                if (accounts.Exists(a => a.FacebookToken == request.AccessToken && a != me))
                {
                    throw new Failure(PlayFabErrorCode.LinkedAccountAlreadyClaimed, "This Facebook user is linked to another account");
                }
                if (me.FacebookToken != null && me.FacebookToken != request.AccessToken)
                {
                    throw new Failure(PlayFabErrorCode.AccountAlreadyLinked, "This account is linked to another Facebook user");
                }
                me.FacebookToken = request.AccessToken;
                return new LinkFacebookAccountResult();
            }, resultCallback, errorCallback);
        }

        private static List<PlayerLeaderboardEntry> Ranking(List<Account> accounts, string statistic)
        {
            // Every stored account is ranked, with a missing statistic counted as 0. The real
            // leaderboard lists only players who have a value for that statistic.
            List<Account> sorted = accounts
                .OrderByDescending(a => Stat(a, statistic))
                .ThenBy(a => a.Username, StringComparer.Ordinal)
                .ToList();
            return sorted.Select((a, i) => new PlayerLeaderboardEntry
            {
                PlayFabId = a.PlayFabId,
                DisplayName = string.IsNullOrEmpty(a.DisplayName) ? a.Username : a.DisplayName,
                StatValue = Stat(a, statistic),
                Position = i
            }).ToList();
        }

        private static int Stat(Account a, string statistic)
        {
            int value;
            return statistic != null && a.Statistics.TryGetValue(statistic, out value) ? value : 0;
        }

        private static Account NewAccount(string username, string password, string email)
        {
            Account account = new Account
            {
                PlayFabId = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpperInvariant(),
                Username = username,
                Password = password,
                Email = email
            };
            foreach (string name in new[] { "score", "win", "draw", "lose" })
            {
                account.Statistics[name] = 0;
            }
            return account;
        }

        /// <summary>Makes the account the logged-in one, sets a fresh AuthKey and returns a fresh session ticket.</summary>
        private static string LogIn(Account account)
        {
            loggedIn = account.PlayFabId;
            AuthKey = Guid.NewGuid().ToString("N");
            return account.PlayFabId + "-" + Guid.NewGuid().ToString("N");
        }

        private static void Call<T>(bool needLogin, bool writes, Func<List<Account>, Account, T> body, Action<T> resultCallback, ErrorCallback errorCallback)
        {
            T result = default(T);
            try
            {
                AccountStore.Change(text =>
                {
                    List<Account> accounts = text.Length > 0 ? JsonSerializer.Deserialize<List<Account>>(text) : new List<Account>();
                    Account me = accounts.Find(a => a.PlayFabId == loggedIn);
                    if (needLogin && me == null)
                    {
                        throw new Failure(PlayFabErrorCode.NotAuthenticated, "Not logged in");
                    }
                    result = body(accounts, me);
                    return writes ? JsonSerializer.Serialize(accounts, new JsonSerializerOptions { WriteIndented = true }) : null;
                });
            }
            catch (Failure f)
            {
                // Only the error code reaches the callback, and the Failure's message is dropped.
                // The real PlayFabError also carries an ErrorMessage and the HTTP code.
                PlayFabError error = new PlayFabError { Error = f.Code };
                if (errorCallback != null)
                {
                    errorCallback(error);
                }
                else if (PlayFabSettings.GlobalErrorHandler != null)
                {
                    PlayFabSettings.GlobalErrorHandler(error);
                }
                return;
            }
            if (resultCallback != null)
            {
                resultCallback(result);
            }
        }

        private class Failure : Exception
        {
            public Failure(PlayFabErrorCode code, string message) : base(message)
            {
                Code = code;
            }

            public PlayFabErrorCode Code { get; private set; }
        }

        /// <summary>One account as stored in the file.</summary>
        private class Account
        {
            public string PlayFabId { get; set; }
            public string Username { get; set; }
            public string Password { get; set; }
            public string Email { get; set; }
            public string DisplayName { get; set; }
            public string FacebookToken { get; set; }
            public Dictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
            public Dictionary<string, int> Statistics { get; set; } = new Dictionary<string, int>();
            public List<Friend> Friends { get; set; } = new List<Friend>();
        }

        private class Friend
        {
            public string PlayFabId { get; set; }
            public List<string> Tags { get; set; } = new List<string>();
        }
    }
}
