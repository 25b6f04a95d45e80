// Stand-in for the Facebook SDK (FB, FBResult, Facebook.HttpMethod): one fixed stand-in user,
// no network. Login answers at the next frame, as after the SDK's dialog; every other call answers
// through its callback before it returns.
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;

namespace Facebook
{
    public enum HttpMethod
    {
        GET,
        POST
    }
}

/// <summary>The answer of a Facebook call: JSON text, and on failure its error.</summary>
public class FBResult
{
    internal FBResult(string text, string error = null)
    {
        Text = text;
        Error = error;
    }

    public string Text { get; private set; }

    /// <summary>What went wrong, or null.</summary>
    public string Error { get; private set; }
}

public static class FB
{
    internal const string StandInId = "100000000000001";
    internal const string StandInFirstName = "Guest";
    internal const string StandInEmail = "guest.player@example.com";
    internal const string StandInToken = "stand-in-token-100000000000001";

    private static long nextId = 200000000000001;

    public static bool IsInitialized { get; private set; }

    public static bool IsLoggedIn { get; private set; }

    /// <summary>The stand-in user's token while logged in, else null.</summary>
    public static string AccessToken
    {
        get { return IsLoggedIn ? StandInToken : null; }
    }

    public static string UserId
    {
        get { return IsLoggedIn ? StandInId : null; }
    }

    public static void Init(Action onInitComplete, Action<bool> onHideUnity)
    {
        IsInitialized = true;
        if (onInitComplete != null)
        {
            onInitComplete();
        }
    }

    public static void ActivateApp()
    {
    }

    /// <summary>Signs the stand-in user in at the next frame, as the SDK answers after its dialog.</summary>
    public static void Login(string scope, Action<FBResult> callback)
    {
        Host.Later(() =>
        {
            IsLoggedIn = true;
            if (callback != null)
            {
                callback(new FBResult(Json(new Dictionary<string, object> { { "access_token", StandInToken }, { "user_id", StandInId } })));
            }
        });
    }

    public static void Logout()
    {
        IsLoggedIn = false;
    }

    /// <summary>"/me..." or "me?..." answers the user; POST "me/photos" with a form answers a new id.</summary>
    public static void API(string query, Facebook.HttpMethod method, Action<FBResult> callback, WWWForm form = null)
    {
        FBResult result;
        if (!IsLoggedIn)
        {
            result = Error("not logged in");
        }
        else if (query.TrimStart('/').StartsWith("me/photos") && method == Facebook.HttpMethod.POST && form != null)
        {
            result = new FBResult(Json(new Dictionary<string, object> { { "id", NewId() } }));
        }
        else if (query.StartsWith("/me") || query.StartsWith("me?"))
        {
            result = new FBResult(Json(new Dictionary<string, object> { { "id", StandInId }, { "first_name", StandInFirstName }, { "email", StandInEmail } }));
        }
        else
        {
            result = Error("unsupported query");
        }
        if (callback != null)
        {
            callback(result);
        }
    }

    /// <summary>Answers a new request id and no recipients.</summary>
    public static void AppRequest(string message, string data, string title, Action<FBResult> callback)
    {
        FBResult result = IsLoggedIn ? new FBResult(Json(new Dictionary<string, object> { { "request", NewId() }, { "to", new string[0] } })) : Error("not logged in");
        if (callback != null)
        {
            callback(result);
        }
    }

    private static string NewId()
    {
        return (nextId++).ToString();
    }

    /// <summary>A failed answer: the message is both its error and, as JSON, its text.</summary>
    private static FBResult Error(string message)
    {
        return new FBResult(Json(new Dictionary<string, object> { { "error", message } }), message);
    }

    private static string Json(Dictionary<string, object> value)
    {
        return JsonSerializer.Serialize(value);
    }
}
