// Replacement for the SimpleJSON library: a small JSON tree (JSON.Parse, JSONNode, JSONClass,
// JSONArray, JSONData) with only what the game's files use. An absent key or index reads as a
// "missing" node that compares equal to null, whose string is null and whose AsInt/AsBool are
// 0/false. ToString() gives JSON text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace SimpleJSON
{
    public static class JSON
    {
        /// <summary>Builds the tree from JSON text; bad text throws.</summary>
        public static JSONNode Parse(string text)
        {
            using (JsonDocument doc = JsonDocument.Parse(text))
            {
                return From(doc.RootElement);
            }
        }

        private static JSONNode From(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    JSONClass obj = new JSONClass();
                    foreach (JsonProperty p in e.EnumerateObject())
                    {
                        obj.Add(p.Name, From(p.Value));
                    }
                    return obj;
                case JsonValueKind.Array:
                    JSONArray arr = new JSONArray();
                    foreach (JsonElement item in e.EnumerateArray())
                    {
                        arr.Add(From(item));
                    }
                    return arr;
                case JsonValueKind.String:
                    return new JSONData(e.GetString());
                case JsonValueKind.Number:
                    return new JSONData(e.GetRawText(), JSONData.Kind.Number);
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return new JSONData(e.GetRawText(), JSONData.Kind.Bool);
                default:
                    return new JSONData(null, JSONData.Kind.Null);
            }
        }
    }

    public abstract class JSONNode
    {
        public virtual JSONNode this[string key]
        {
            get { return JSONData.Missing; }
            // Setting a key under a missing node throws here. In the library, the placeholder for
            // a missing key builds the object in its parent instead.
            set { throw new InvalidOperationException("Not a JSON object"); }
        }

        public virtual JSONNode this[int index]
        {
            get { return JSONData.Missing; }
        }

        public virtual int Count
        {
            get { return 0; }
        }

        /// <summary>The leaf's text (null for null or missing; containers give their JSON).</summary>
        public virtual string Value
        {
            // Containers give their JSON text here, whereas the library's base Value is an empty
            // string.
            get { return ToString(); }
        }

        public virtual void Add(string key, JSONNode item)
        {
            throw new InvalidOperationException("Not a JSON object");
        }

        public virtual void Add(JSONNode item)
        {
            throw new InvalidOperationException("Not a JSON array");
        }

        /// <summary>Numbers given as JSON numbers or as strings; anything else 0.</summary>
        public int AsInt
        {
            get
            {
                string v = Value;
                int i;
                double d;
                if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out i))
                {
                    return i;
                }
                if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                {
                    return (int)d;
                }
                return 0;
            }
        }

        /// <summary>true/false (also as strings), else a nonzero number.</summary>
        public bool AsBool
        {
            get
            {
                bool b;
                if (bool.TryParse(Value, out b))
                {
                    return b;
                }
                return AsInt != 0;
            }
        }

        /// <summary>This node when it is an array, else a new empty array.</summary>
        public JSONArray AsArray
        {
            // The library gives null for a node that is not an array, so a null check written
            // against it never fires here.
            get { return this as JSONArray ?? new JSONArray(); }
        }

        /// <summary>This node when it is an object, else a new empty object.</summary>
        public JSONClass AsObject
        {
            // Likewise, the library gives null for a node that is not an object.
            get { return this as JSONClass ?? new JSONClass(); }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }

        internal abstract void Write(StringBuilder sb);

        internal virtual bool IsNull
        {
            get { return false; }
        }

        public static implicit operator JSONNode(string s)
        {
            return s == null ? new JSONData(null, JSONData.Kind.Null) : new JSONData(s);
        }

        public static implicit operator JSONNode(int i)
        {
            return new JSONData(i);
        }

        public static implicit operator string(JSONNode node)
        {
            return ReferenceEquals(node, null) ? null : node.Value;
        }

        /// <summary>A missing node or a JSON null equals null; otherwise nodes compare by reference.</summary>
        public static bool operator ==(JSONNode a, object b)
        {
            return Same(a, b);
        }

        public static bool operator !=(JSONNode a, object b)
        {
            return !Same(a, b);
        }

        public override bool Equals(object obj)
        {
            return Same(this, obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private static bool Same(JSONNode a, object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.IsNull;
            JSONNode bn = b as JSONNode;
            bool bNull = b == null || (!ReferenceEquals(bn, null) && bn.IsNull);
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        internal static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }
    }

    public class JSONClass : JSONNode
    {
        private readonly List<KeyValuePair<string, JSONNode>> items = new List<KeyValuePair<string, JSONNode>>();

        public override JSONNode this[string key]
        {
            get
            {
                int i = IndexOf(key);
                return i < 0 ? JSONData.Missing : items[i].Value;
            }
            set { Add(key, value); }
        }

        public override int Count
        {
            get { return items.Count; }
        }

        /// <summary>Adds the key, or replaces its value when the key is already there.</summary>
        public override void Add(string key, JSONNode item)
        {
            JSONNode value = ReferenceEquals(item, null) ? new JSONData(null, JSONData.Kind.Null) : item;
            int i = IndexOf(key);
            if (i < 0)
            {
                items.Add(new KeyValuePair<string, JSONNode>(key, value));
            }
            else
            {
                items[i] = new KeyValuePair<string, JSONNode>(key, value);
            }
        }

        private int IndexOf(string key)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].Key == key)
                {
                    return i;
                }
            }
            return -1;
        }

        internal override void Write(StringBuilder sb)
        {
            sb.Append('{');
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                WriteString(sb, items[i].Key);
                sb.Append(':');
                items[i].Value.Write(sb);
            }
            sb.Append('}');
        }
    }

    public class JSONArray : JSONNode
    {
        private readonly List<JSONNode> items = new List<JSONNode>();

        public override JSONNode this[int index]
        {
            get { return index >= 0 && index < items.Count ? items[index] : JSONData.Missing; }
        }

        public override int Count
        {
            get { return items.Count; }
        }

        public override void Add(JSONNode item)
        {
            items.Add(ReferenceEquals(item, null) ? new JSONData(null, JSONData.Kind.Null) : item);
        }

        public IEnumerator<JSONNode> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        internal override void Write(StringBuilder sb)
        {
            sb.Append('[');
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                items[i].Write(sb);
            }
            sb.Append(']');
        }
    }

    /// <summary>A leaf: a string, a number, true/false or null.</summary>
    public class JSONData : JSONNode
    {
        internal enum Kind { String, Number, Bool, Null }

        /// <summary>What an absent key or index reads as.</summary>
        internal static readonly JSONData Missing = new JSONData(null, Kind.Null);

        private readonly string value;
        private readonly Kind kind;

        public JSONData(string value) : this(value, Kind.String)
        {
        }

        public JSONData(int value) : this(value.ToString(CultureInfo.InvariantCulture), Kind.Number)
        {
        }

        internal JSONData(string value, Kind kind)
        {
            this.value = value;
            this.kind = kind;
        }

        public override string Value
        {
            get { return value; }
        }

        internal override bool IsNull
        {
            get { return kind == Kind.Null; }
        }

        internal override void Write(StringBuilder sb)
        {
            if (kind == Kind.String)
            {
                WriteString(sb, value);
            }
            else
            {
                sb.Append(kind == Kind.Null ? "null" : value);
            }
        }
    }
}
