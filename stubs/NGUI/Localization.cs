// Replacement for NGUI: Localization reads Resources "Localization" (CSV: KEY, then one column per
// language) on first use. Safe from any thread.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static class Localization
{
    private const string DefaultLanguage = "English";
    private static readonly object sync = new object();
    private static Dictionary<string, string[]> values;
    private static List<string> languages;
    private static string mLanguage = DefaultLanguage;

    // The column name of the language in use.
    public static string language
    {
        get
        {
            lock (sync)
            {
                return mLanguage;
            }
        }
        set
        {
            lock (sync)
            {
                // The setter only stores the name. It is not checked against the CSV's language
                // columns, saved, or announced. NGUI's setter keeps the choice in PlayerPrefs and
                // sends OnLocalize so that localized widgets refresh.
                mLanguage = value;
            }
        }
    }

    // The text of key in the language in use; the key itself when there is none.
    public static string Get(string key)
    {
        lock (sync)
        {
            Load();
            string[] row;
            if (key == null || !values.TryGetValue(key, out row))
            {
                return key;
            }
            int column = languages.IndexOf(mLanguage);
            if (column < 0)
            {
                column = 0;
            }
            return column < row.Length && row[column].Length > 0 ? row[column] : key;
        }
    }

    public static bool Exists(string key)
    {
        lock (sync)
        {
            Load();
            return key != null && values.ContainsKey(key);
        }
    }

    internal static void ResetLanguage()
    {
        language = DefaultLanguage;
    }

    private static void Load()
    {
        if (values != null)
        {
            return;
        }
        values = new Dictionary<string, string[]>();
        languages = new List<string>();
        TextAsset asset = Resources.Load("Localization", typeof(TextAsset)) as TextAsset;
        if (asset == null)
        {
            Debug.LogError("Localization: Resources/Localization not found");
            return;
        }
        List<List<string>> rows = ParseCsv(asset.text);
        if (rows.Count == 0)
        {
            return;
        }
        languages.AddRange(rows[0].GetRange(1, rows[0].Count - 1));
        for (int i = 1; i < rows.Count; i++)
        {
            List<string> row = rows[i];
            if (row[0].Length > 0)
            {
                values[row[0]] = row.GetRange(1, row.Count - 1).ToArray();
            }
        }
    }

    // Fields split by commas; a double-quoted field may hold commas, line breaks and "" for a quote.
    private static List<List<string>> ParseCsv(string text)
    {
        List<List<string>> rows = new List<List<string>>();
        List<string> row = new List<string>();
        StringBuilder field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c != '"')
                {
                    field.Append(c);
                }
                else if (i + 1 < text.Length && text[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else
                {
                    quoted = false;
                }
            }
            else if (c == '"')
            {
                quoted = true;
            }
            else if (c == ',')
            {
                row.Add(field.ToString());
                field.Clear();
            }
            else if (c == '\r' || c == '\n')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }
                row.Add(field.ToString());
                field.Clear();
                rows.Add(row);
                row = new List<string>();
            }
            else
            {
                field.Append(c);
            }
        }
        if (field.Length > 0 || row.Count > 0)
        {
            row.Add(field.ToString());
            rows.Add(row);
        }
        return rows;
    }
}
