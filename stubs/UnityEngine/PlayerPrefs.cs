// Stand-in for UnityEngine.PlayerPrefs (Unity engine; not available here): values in memory, written to persistentDataPath/PlayerPrefs.json as each is set (the game's Quit ends the process at once).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();
        static bool loaded;

        static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        static Dictionary<string, object> Values
        {
            get
            {
                if (!loaded)
                {
                    loaded = true;
                    if (File.Exists(FilePath))
                        foreach (var p in JObject.Parse(File.ReadAllText(FilePath)).Properties())
                        {
                            var v = (JValue)p.Value;
                            // JSON whole numbers come back as int and decimals as float, so after
                            // a restart a key keeps its type; Get wants an exact type match, so
                            // reading a key with another type's getter gives that getter's
                            // default.
                            values[p.Name] = v.Type == JTokenType.Integer ? (object)v.ToObject<int>() : v.Type == JTokenType.Float ? (object)v.ToObject<float>() : v.ToObject<string>();
                        }
                }
                return values;
            }
        }

        public static bool HasKey(string key) { return Values.ContainsKey(key); }

        public static void SetInt(string key, int value) { Set(key, value); }

        public static void SetFloat(string key, float value) { Set(key, value); }

        public static void SetString(string key, string value) { Set(key, value ?? ""); }

        public static int GetInt(string key) { return Get(key, 0); }

        public static float GetFloat(string key) { return GetFloat(key, 0f); }

        public static float GetFloat(string key, float defaultValue) { return Get(key, defaultValue); }

        public static string GetString(string key) { return Get(key, ""); }

        static T Get<T>(string key, T defaultValue)
        {
            object v;
            return Values.TryGetValue(key, out v) && v is T ? (T)v : defaultValue;
        }

        public static void DeleteAll()
        {
            Values.Clear();
            Write();
        }

        static void Set(string key, object value)
        {
            Values[key] = value;
            Write();
        }

        static void Write() { File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented)); }

        internal static void Clear()
        {
            values.Clear();
            loaded = true;
        }
    }
}
