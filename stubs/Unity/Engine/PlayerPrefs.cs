// Stand-in for UnityEngine.PlayerPrefs: a key/value store kept in a JSON file under Driver.DataPath.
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

        static Store _store;
        static string _loadedFrom;

        static string FilePath => Path.Combine(Driver.DataPath, "PlayerPrefs.json");

        static Store S
        {
            get
            {
                // A change of Driver.DataPath reloads the store from the new file and drops values
                // set since the last Save.
                if (_store == null || _loadedFrom != FilePath)
                {
                    _loadedFrom = FilePath;
                    _store = File.Exists(_loadedFrom)
                        ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(_loadedFrom)) ?? new Store()
                        : new Store();
                }
                return _store;
            }
        }

        static void Remove(string key)
        {
            S.ints.Remove(key);
            S.floats.Remove(key);
            S.strings.Remove(key);
        }

        public static void SetInt(string key, int value) { Remove(key); S.ints[key] = value; }
        public static void SetFloat(string key, float value) { Remove(key); S.floats[key] = value; }
        public static void SetString(string key, string value) { Remove(key); S.strings[key] = value; }

        public static int GetInt(string key, int defaultValue = 0) => S.ints.TryGetValue(key, out var v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => S.floats.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue) => S.strings.TryGetValue(key, out var v) ? v : defaultValue;
        public static string GetString(string key) => GetString(key, "");

        public static bool HasKey(string key) => S.ints.ContainsKey(key) || S.floats.ContainsKey(key) || S.strings.ContainsKey(key);

        public static void Save()
        {
            Directory.CreateDirectory(Driver.DataPath);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(S, Formatting.Indented));
        }
    }
}
