// Stand-in for Unity's PlayerPrefs: int, float and string values kept in persistentDataPath/PlayerPrefs.json (read when first used, written by Save and at quit).
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public partial class PlayerPrefs
    {
        private class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        private static readonly object s_Lock = new object();
        private static Store s_Store;

        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Store Data
        {
            get
            {
                if (s_Store != null) return s_Store;
                s_Store = new Store();
                try
                {
                    if (File.Exists(FilePath)) s_Store = JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) ?? new Store();
                }
                catch (JsonException e) { Debug.LogWarning("PlayerPrefs file unreadable, starting empty: " + e.Message); }
                catch (IOException e) { Debug.LogWarning("PlayerPrefs file unreadable, starting empty: " + e.Message); }
                return s_Store;
            }
        }

        // Forgets the loaded values (Engine.Reset); the file is read again on the next use.
        internal static void Unload() { lock (s_Lock) s_Store = null; }

        private static void Remove(Store s, string key)
        {
            s.ints.Remove(key);
            s.floats.Remove(key);
            s.strings.Remove(key);
        }

        public static void SetInt(string key, int value) { lock (s_Lock) { Store s = Data; Remove(s, key); s.ints[key] = value; } }
        public static void SetFloat(string key, float value) { lock (s_Lock) { Store s = Data; Remove(s, key); s.floats[key] = value; } }
        public static void SetString(string key, string value) { lock (s_Lock) { Store s = Data; Remove(s, key); s.strings[key] = value ?? ""; } }

        public static int GetInt(string key, int defaultValue = 0) { lock (s_Lock) return Data.ints.TryGetValue(key, out int v) ? v : defaultValue; }
        public static float GetFloat(string key, float defaultValue = 0f) { lock (s_Lock) return Data.floats.TryGetValue(key, out float v) ? v : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { lock (s_Lock) return Data.strings.TryGetValue(key, out string v) ? v : defaultValue; }

        public static bool HasKey(string key)
        {
            lock (s_Lock)
            {
                Store s = Data;
                return s.ints.ContainsKey(key) || s.floats.ContainsKey(key) || s.strings.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key) { lock (s_Lock) Remove(Data, key); }

        public static void DeleteAll()
        {
            lock (s_Lock)
            {
                Store s = Data;
                s.ints.Clear();
                s.floats.Clear();
                s.strings.Clear();
            }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                if (s_Store == null) return;
                File.WriteAllText(FilePath, JsonSerializer.Serialize(s_Store, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }
}
