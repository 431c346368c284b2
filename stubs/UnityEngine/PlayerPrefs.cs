// Stand-in for UnityEngine.PlayerPrefs: typed keys kept in a JSON file in EngineHost.DataPath, read on first use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        const string FileName = "PlayerPrefs.json";
        static Dictionary<string, string[]> values;   // key -> { "int"|"float"|"string", value }
        static bool changed;

        static Dictionary<string, string[]> Values
        {
            get
            {
                if (values != null) return values;
                string path = Path.Combine(EngineHost.DataPath, FileName);
                values = File.Exists(path)
                    ? JsonSerializer.Deserialize<Dictionary<string, string[]>>(File.ReadAllText(path)) ?? new Dictionary<string, string[]>()
                    : new Dictionary<string, string[]>();
                return values;
            }
        }

        const int WebPlayerLimit = 1024 * 1024;

        /// The web player keeps at most 1 MB of prefs per game; past that Unity throws PlayerPrefsException.
        static void Set(string key, string kind, string value)
        {
            Values.TryGetValue(key, out string[] old);
            Values[key] = new[] { kind, value };
            if (Application.platform == RuntimePlatform.OSXWebPlayer || Application.platform == RuntimePlatform.WindowsWebPlayer)
            {
                long size = 0;
                foreach (var entry in Values) size += Encoding.UTF8.GetByteCount(entry.Key) + Encoding.UTF8.GetByteCount(entry.Value[1]);
                if (size > WebPlayerLimit)
                {
                    if (old != null) Values[key] = old; else Values.Remove(key);
                    throw new PlayerPrefsException("Could not store preference value");
                }
            }
            changed = true;
        }

        static string Get(string key, string kind)
        {
            return Values.TryGetValue(key, out string[] entry) && entry[0] == kind ? entry[1] : null;
        }

        public static void SetInt(string key, int value) { Set(key, "int", value.ToString(CultureInfo.InvariantCulture)); }
        public static void SetFloat(string key, float value) { Set(key, "float", value.ToString("R", CultureInfo.InvariantCulture)); }
        public static void SetString(string key, string value) { Set(key, "string", value ?? string.Empty); }

        public static int GetInt(string key) { return GetInt(key, 0); }
        public static int GetInt(string key, int defaultValue)
        {
            string v = Get(key, "int");
            return v != null ? int.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        }

        public static float GetFloat(string key) { return GetFloat(key, 0f); }
        public static float GetFloat(string key, float defaultValue)
        {
            string v = Get(key, "float");
            return v != null ? float.Parse(v, CultureInfo.InvariantCulture) : defaultValue;
        }

        public static string GetString(string key) { return GetString(key, string.Empty); }
        public static string GetString(string key, string defaultValue) { return Get(key, "string") ?? defaultValue; }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { if (Values.Remove(key)) changed = true; }
        public static void DeleteAll() { Values.Clear(); changed = true; }

        public static void Save()
        {
            Directory.CreateDirectory(EngineHost.DataPath);
            File.WriteAllText(Path.Combine(EngineHost.DataPath, FileName), JsonSerializer.Serialize(Values));
            changed = false;
        }

        internal static void SaveIfChanged() { if (changed) Save(); }

        /// Forgets the keys read so far (after a DataPath change or EngineHost.Reset); unsaved changes are written first.
        internal static void Unload()
        {
            if (changed && values != null) Save();
            values = null;
            changed = false;
        }
    }

    public sealed class PlayerPrefsException : Exception
    {
        public PlayerPrefsException(string error) : base(error) { }
    }
}
