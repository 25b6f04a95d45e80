using SimpleJSON;

/// <summary>
/// Reads one field of a server message. An absent field gives null, 0 or an empty array, so the
/// callers can read optional fields without checking for them first.
/// </summary>
public static class JsonHelper
{
    public static string GetString(JSONNode node, string key)
    {
        if (node == null || node[key] == null)
        {
            return null;
        }
        return (string)node[key];
    }

    public static int GetInt(JSONNode node, string key)
    {
        if (node == null || node[key] == null)
        {
            return 0;
        }
        return node[key].AsInt;
    }

    /// <summary>
    /// A field that is absent or not an array gives a new empty array, never null.
    /// </summary>
    public static JSONArray GetArray(JSONNode node, string key)
    {
        if (node == null || node[key] == null)
        {
            return new JSONArray();
        }
        return node[key].AsArray ?? new JSONArray();
    }
}
