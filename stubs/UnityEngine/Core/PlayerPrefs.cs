// Stand-in for Unity's PlayerPrefs: int values kept in persistentDataPath/PlayerPrefs.json (read when first used, written by Save and at quit).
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

        public static void SetInt(string key, int value) { lock (s_Lock) Data.ints[key] = value; }

        public static int GetInt(string key, int defaultValue = 0) { lock (s_Lock) return Data.ints.TryGetValue(key, out int v) ? v : defaultValue; }

        public static bool HasKey(string key)
        {
            lock (s_Lock) return Data.ints.ContainsKey(key);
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
