// Stand-in for the PlayFab client SDK's settings, errors and request/result models (namespaces
// PlayFab and PlayFab.ClientModels): only the members the game's files use.
using System.Collections.Generic;

namespace PlayFab
{
    /// <summary>
    /// The members take the values 0 to 7 here, unlike the SDK's enum, whose values are the
    /// service's error numbers, so compare or store them by name rather than by number.
    /// </summary>
    public enum PlayFabErrorCode
    {
        AccountNotFound,
        InvalidUsernameOrPassword,
        UsernameNotAvailable,
        EmailAddressNotAvailable,
        InvalidParams,
        NotAuthenticated,
        LinkedAccountAlreadyClaimed,
        AccountAlreadyLinked
    }

    public class PlayFabError
    {
        public PlayFabErrorCode Error { get; set; }
    }

    public static class PlayFabSettings
    {
        public static string TitleId;

        /// <summary>Gets the errors of calls made without an error callback.</summary>
        public static ErrorCallback GlobalErrorHandler;
    }
}

namespace PlayFab.ClientModels
{
    public class LoginWithPlayFabRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class LoginWithFacebookRequest
    {
        public bool CreateAccount { get; set; }
        public string AccessToken { get; set; }
    }

    public class LoginResult
    {
        public string SessionTicket { get; set; }
        public string PlayFabId { get; set; }
    }

    public class RegisterPlayFabUserRequest
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Email { get; set; }
    }

    public class RegisterPlayFabUserResult
    {
        public string SessionTicket { get; set; }
        public string PlayFabId { get; set; }
        public string Username { get; set; }
    }

    public class GetUserStatisticsRequest
    {
    }

    public class GetUserStatisticsResult
    {
        public Dictionary<string, int> UserStatistics { get; set; }
    }

    public class GetUserDataRequest
    {
    }

    public class UserDataRecord
    {
        public string Value { get; set; }
    }

    public class GetUserDataResult
    {
        public Dictionary<string, UserDataRecord> Data { get; set; }
    }

    public class UpdateUserDataRequest
    {
        public Dictionary<string, string> Data { get; set; }
    }

    public class UpdateUserDataResult
    {
    }

    public class UpdateUserTitleDisplayNameRequest
    {
        public string DisplayName { get; set; }
    }

    public class UpdateUserTitleDisplayNameResult
    {
    }

    public class GetFriendsListRequest
    {
        public bool IncludeSteamFriends { get; set; }
        public bool IncludeFacebookFriends { get; set; }
    }

    public class FriendInfo
    {
        public string FriendPlayFabId { get; set; }
        public string Username { get; set; }
        public List<string> Tags { get; set; }
    }

    public class GetFriendsListResult
    {
        public List<FriendInfo> Friends { get; set; }
    }

    public class AddFriendRequest
    {
        public string FriendUsername { get; set; }
    }

    public class AddFriendResult
    {
        public bool Created { get; set; }
    }

    public class SetFriendTagsRequest
    {
        public string FriendPlayFabId { get; set; }
        public List<string> Tags { get; set; }
    }

    public class SetFriendTagsResult
    {
    }

    public class GetLeaderboardRequest
    {
        public string StatisticName { get; set; }
        public int MaxResultsCount { get; set; }
    }

    public class GetLeaderboardAroundCurrentUserRequest
    {
        public string StatisticName { get; set; }
        public int MaxResultsCount { get; set; }
    }

    public class PlayerLeaderboardEntry
    {
        public string PlayFabId { get; set; }
        public string DisplayName { get; set; }
        public int StatValue { get; set; }
        public int Position { get; set; }
    }

    public class GetLeaderboardResult
    {
        public List<PlayerLeaderboardEntry> Leaderboard { get; set; }
    }

    public class GetLeaderboardAroundCurrentUserResult
    {
        public List<PlayerLeaderboardEntry> Leaderboard { get; set; }
    }

    public class LinkFacebookAccountRequest
    {
        public string AccessToken { get; set; }
    }

    public class LinkFacebookAccountResult
    {
    }
}
