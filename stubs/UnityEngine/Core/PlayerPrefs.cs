// Stand-in for UnityEngine.PlayerPrefs (engine core). Real: the keys are kept in memory and written
// by Save() (and at quit) to PlayerPrefs.json under Application.persistentDataPath, read back
// from there on first use.
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// Keeps one in-memory dictionary per persistentDataPath and reloads it when that path changes.
    /// Whole JSON numbers read back as int and fractional ones as float, so a typed getter returns
    /// its default when the stored kind differs.
    /// </summary>
    public static class PlayerPrefs
    {
        static string s_folder;
        static Dictionary<string, object> s_values;

        static string file => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Dictionary<string, object> values
        {
            get
            {
                if (s_values != null && s_folder == Application.persistentDataPath) return s_values;
                s_folder = Application.persistentDataPath;
                s_values = new Dictionary<string, object>();
                if (File.Exists(file))
                {
                    foreach (var kv in JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(file)))
                    {
                        s_values[kv.Key] = kv.Value is long l ? (int)l : kv.Value is double d ? (float)d : kv.Value;
                    }
                }
                return s_values;
            }
        }

        public static void SetInt(string key, int value) { values[key] = value; }
        public static void SetFloat(string key, float value) { values[key] = value; }
        public static void SetString(string key, string value) { values[key] = value; }
        public static int GetInt(string key, int defaultValue = 0) { return values.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static float GetFloat(string key, float defaultValue = 0f) { return values.TryGetValue(key, out var v) && v is float f ? f : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { return values.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
        public static bool HasKey(string key) { return values.ContainsKey(key); }
        public static void DeleteKey(string key) { values.Remove(key); }

        public static void Save()
        {
            if (s_values == null) return;
            Directory.CreateDirectory(s_folder);
            File.WriteAllText(Path.Combine(s_folder, "PlayerPrefs.json"), JsonConvert.SerializeObject(s_values, Formatting.Indented));
        }
    }
}
