// Stand-in for Unity's PlayerPrefs: not Unity; only the members src/ calls. The values live in a JSON file (strings
// as JSON strings, ints as numbers) at the path in the environment variable UNITY_PLAYERPREFS_PATH, or by default
// under the user's local application data; it is read on first use and written on every change and on Save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> values;
        private static string path;

        private static Dictionary<string, object> Values
        {
            get
            {
                if (values == null) Load();
                return values;
            }
        }

        private static string FilePath()
        {
            string p = Environment.GetEnvironmentVariable("UNITY_PLAYERPREFS_PATH");
            if (!string.IsNullOrEmpty(p)) return p;
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(dir)) dir = Path.GetTempPath();
            return Path.Combine(dir, "Nodegram", "PlayerPrefs.json");
        }

        private static void Load()
        {
            path = FilePath();
            values = new Dictionary<string, object>();
            if (!File.Exists(path)) return;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                foreach (var p in doc.RootElement.EnumerateObject())
                {
                    // Only string values and numbers that fit an int are loaded; any other entry,
                    // such as a fractional number, is dropped and reads back as the default,
                    // whereas Unity's PlayerPrefs also stores floats.
                    if (p.Value.ValueKind == JsonValueKind.String) values[p.Name] = p.Value.GetString();
                    else if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out int i)) values[p.Name] = i;
                }
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is IOException)
            {
                Debug.LogWarning("PlayerPrefs: ignoring unreadable " + path + ": " + e.Message);
            }
        }

        private static void Write()
        {
            var vals = Values;
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            string tmp = path + ".tmp";
            using (var stream = File.Create(tmp))
            using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
            {
                w.WriteStartObject();
                foreach (var kv in vals)
                {
                    if (kv.Value is int i) w.WriteNumber(kv.Key, i);
                    else w.WriteString(kv.Key, (string)kv.Value);
                }
                w.WriteEndObject();
            }
            File.Move(tmp, path, true);
        }

        private static void Set(string key, object value) { Values[key] = value; Write(); }

        public static string GetString(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static int GetInt(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetInt(string key, int value) => Set(key, value);
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) { if (Values.Remove(key)) Write(); }
        public static void Save() => Write();

        /// <summary>Drops the cache: the next access reads the file at the (possibly new) path.</summary>
        internal static void ResetState() { values = null; path = null; }
    }
}
