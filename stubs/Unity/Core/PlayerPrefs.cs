// Stand-in for UnityEngine.PlayerPrefs: int/float/string preferences kept in a JSON file under Application.persistentDataPath.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> ints = new Dictionary<string, int>();
            public Dictionary<string, float> floats = new Dictionary<string, float>();
            public Dictionary<string, string> strings = new Dictionary<string, string>();
        }

        static readonly object s_Lock = new object();
        static Store s_Store;
        static bool s_Dirty;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store Data
        {
            get
            {
                if (s_Store != null) return s_Store;
                s_Store = new Store();
                try
                {
                    if (File.Exists(FilePath))
                        s_Store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath)) ?? new Store();
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not read " + FilePath + ": " + e.Message); }
                s_Store.ints ??= new Dictionary<string, int>();
                s_Store.floats ??= new Dictionary<string, float>();
                s_Store.strings ??= new Dictionary<string, string>();
                return s_Store;
            }
        }

        static void Remove(Store d, string key) { d.ints.Remove(key); d.floats.Remove(key); d.strings.Remove(key); }

        public static void SetInt(string key, int value) { lock (s_Lock) { var d = Data; Remove(d, key); d.ints[key] = value; s_Dirty = true; } }
        public static void SetFloat(string key, float value) { lock (s_Lock) { var d = Data; Remove(d, key); d.floats[key] = value; s_Dirty = true; } }
        public static void SetString(string key, string value) { lock (s_Lock) { var d = Data; Remove(d, key); d.strings[key] = value ?? ""; s_Dirty = true; } }

        public static int GetInt(string key) => GetInt(key, 0);
        public static int GetInt(string key, int defaultValue) { lock (s_Lock) return Data.ints.TryGetValue(key, out var v) ? v : defaultValue; }
        public static float GetFloat(string key) => GetFloat(key, 0f);
        public static float GetFloat(string key, float defaultValue) { lock (s_Lock) return Data.floats.TryGetValue(key, out var v) ? v : defaultValue; }
        public static string GetString(string key) => GetString(key, "");
        public static string GetString(string key, string defaultValue) { lock (s_Lock) return Data.strings.TryGetValue(key, out var v) ? v : defaultValue; }

        public static bool HasKey(string key)
        {
            lock (s_Lock) { var d = Data; return d.ints.ContainsKey(key) || d.floats.ContainsKey(key) || d.strings.ContainsKey(key); }
        }

        public static void DeleteKey(string key) { lock (s_Lock) { Remove(Data, key); s_Dirty = true; } }

        public static void DeleteAll()
        {
            lock (s_Lock) { s_Store = new Store(); s_Dirty = true; }
        }

        public static void Save()
        {
            lock (s_Lock)
            {
                if (s_Store == null) return;
                try
                {
                    string tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, JsonConvert.SerializeObject(s_Store, Formatting.Indented));
                    File.Move(tmp, FilePath, true);
                    s_Dirty = false;
                }
                catch (Exception e) { Debug.LogWarning("PlayerPrefs: could not write " + FilePath + ": " + e.Message); }
            }
        }

        // Written at the end of a frame in which something changed, and when the program quits.
        internal static void SaveIfChanged()
        {
            if (s_Dirty) Save();
        }
    }
}
