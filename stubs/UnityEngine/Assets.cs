// Stand-in for the Unity engine (UnityEngine): Resources (files of the build output's Resources
// folder), text and texture assets with a real PNG encoder, WWWForm and PlayerPrefs (a JSON file in
// the working directory).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class Resources
    {
        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        // .csv/.txt/.json give a TextAsset, .png a Texture2D; another Object type asked for (e.g.
        // UIAtlas) gives an instance of it named after the file. null when nothing fits.
        public static Object Load(string path, Type systemTypeInstance)
        {
            string full = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            string dir = Path.GetDirectoryName(full);
            string name = Path.GetFileName(full);
            if (!Directory.Exists(dir))
            {
                return null;
            }
            string[] files = Directory.GetFiles(dir, name + ".*");
            foreach (string file in files)
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if ((ext == ".csv" || ext == ".txt" || ext == ".json") && systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
                {
                    TextAsset text = new TextAsset(File.ReadAllText(file));
                    text.name = name;
                    return text;
                }
                if (ext == ".png" && systemTypeInstance.IsAssignableFrom(typeof(Texture2D)))
                {
                    return Texture2D.FromPng(File.ReadAllBytes(file), name);
                }
            }
            // GameObject and component types give null here, where Unity returns the prefab or its
            // component.
            if (files.Length > 0 && systemTypeInstance.IsSubclassOf(typeof(Object)) && !systemTypeInstance.IsAbstract
                && !typeof(Texture).IsAssignableFrom(systemTypeInstance) && systemTypeInstance != typeof(TextAsset)
                && !typeof(Component).IsAssignableFrom(systemTypeInstance) && systemTypeInstance != typeof(GameObject))
            {
                Object asset = (Object)Activator.CreateInstance(systemTypeInstance, true);
                asset.name = name;
                return asset;
            }
            return null;
        }

        public static void UnloadUnusedAssets()
        {
        }
    }

    public class TextAsset : Object
    {
        private readonly string mText;

        public TextAsset(string text)
        {
            mText = text;
        }

        public string text
        {
            get { return mText; }
        }
    }

    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    // Pixels are kept bottom row first, as the engine does. The stand-in has no drawn screen, so
    // ReadPixels reads opaque black; a loaded PNG keeps its size only.
    public class Texture2D : Texture
    {
        private readonly TextureFormat format;
        private Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        internal static Texture2D FromPng(byte[] png, string name)
        {
            int w = 0;
            int h = 0;
            if (png.Length >= 24)
            {
                w = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
                h = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
            }
            Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.name = name;
            return tex;
        }

        private Color32[] Pixels()
        {
            if (pixels == null)
            {
                pixels = new Color32[width * height];
            }
            return pixels;
        }

        public void ReadPixels(Rect source, int destX, int destY)
        {
            Color32[] p = Pixels();
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int tx = destX + x;
                    int ty = destY + y;
                    if (tx >= 0 && tx < width && ty >= 0 && ty < height)
                    {
                        p[ty * width + tx] = new Color32(0, 0, 0, 255);
                    }
                }
            }
        }

        public void Apply()
        {
        }

        public byte[] EncodeToPNG()
        {
            Color32[] p = Pixels();
            bool alpha = format != TextureFormat.RGB24;
            int bpp = alpha ? 4 : 3;
            MemoryStream data = new MemoryStream();
            using (ZLibStream z = new ZLibStream(data, CompressionLevel.Optimal, true))
            {
                byte[] row = new byte[1 + width * bpp];
                for (int y = height - 1; y >= 0; y--)
                {
                    for (int x = 0; x < width; x++)
                    {
                        Color32 c = p[y * width + x];
                        int i = 1 + x * bpp;
                        row[i] = c.r;
                        row[i + 1] = c.g;
                        row[i + 2] = c.b;
                        if (alpha)
                        {
                            row[i + 3] = c.a;
                        }
                    }
                    z.Write(row, 0, row.Length);
                }
            }
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            byte[] header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", data.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void BigEndian(byte[] b, int at, uint v)
        {
            b[at] = (byte)(v >> 24);
            b[at + 1] = (byte)(v >> 16);
            b[at + 2] = (byte)(v >> 8);
            b[at + 3] = (byte)v;
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] b = new byte[12 + data.Length];
            BigEndian(b, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
            Array.Copy(data, 0, b, 8, data.Length);
            uint crc = 0xFFFFFFFFu;
            for (int i = 4; i < 8 + data.Length; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }
            BigEndian(b, 8 + data.Length, crc ^ 0xFFFFFFFFu);
            s.Write(b, 0, b.Length);
        }
    }

    // There are no web requests outside the engine; the form only stands for the call.
    public class WWWForm
    {
        /// <summary>
        /// The contents are dropped here, whereas Unity's form would send them as a file field.
        /// </summary>
        public void AddBinaryData(string fieldName, byte[] contents, string fileName)
        {
        }
    }

    // Kept in PlayerPrefs.json in the working directory: read on first use, written on Save.
    public static class PlayerPrefs
    {
        private const string FileName = "PlayerPrefs.json";
        private static Dictionary<string, object> values;

        private static Dictionary<string, object> Values()
        {
            if (values == null)
            {
                values = new Dictionary<string, object>();
                if (File.Exists(FileName))
                {
                    using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(FileName)))
                    {
                        foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                        {
                            if (p.Value.ValueKind == JsonValueKind.Number)
                            {
                                values[p.Name] = p.Value.GetInt32();
                            }
                            else if (p.Value.ValueKind == JsonValueKind.String)
                            {
                                values[p.Name] = p.Value.GetString();
                            }
                        }
                    }
                }
            }
            return values;
        }

        public static void SetInt(string key, int value)
        {
            Values()[key] = value;
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            object v;
            return Values().TryGetValue(key, out v) && v is int i ? i : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Values()[key] = value;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            object v;
            return Values().TryGetValue(key, out v) && v is string s ? s : defaultValue;
        }

        /// <summary>
        /// Only this writes the file. Unity also saves PlayerPrefs when the application quits, so
        /// changes that would survive there are lost here without a Save.
        /// </summary>
        public static void Save()
        {
            Dictionary<string, object> saved = Values();
            using (FileStream file = File.Create(FileName))
            using (Utf8JsonWriter w = new Utf8JsonWriter(file, new JsonWriterOptions { Indented = true }))
            {
                w.WriteStartObject();
                foreach (KeyValuePair<string, object> kv in saved)
                {
                    if (kv.Value is int i)
                    {
                        w.WriteNumber(kv.Key, i);
                    }
                    else
                    {
                        w.WriteString(kv.Key, (string)kv.Value);
                    }
                }
                w.WriteEndObject();
            }
        }

        internal static void Forget()
        {
            values = null;
        }
    }
}
