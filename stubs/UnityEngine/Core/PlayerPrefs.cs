// Stand-in for the Unity engine: UnityEngine.PlayerPrefs (kept in PlayerPrefs.json in Application.persistentDataPath).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> s_Values;
        private static string s_LoadedFrom;

        /// <summary>
        /// Unity keeps these prefs in a platform store, not in a file that follows
        /// persistentDataPath; here a change of that path makes Values read the file at the new
        /// path.
        /// </summary>
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Dictionary<string, string> Values
        {
            get
            {
                string path = FilePath;
                if (s_Values != null && s_LoadedFrom == path) return s_Values;
                s_Values = null;
                try
                {
                    if (File.Exists(path)) s_Values = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("PlayerPrefs could not be read: " + e.Message);
                }
                s_Values ??= new Dictionary<string, string>();
                s_LoadedFrom = path;
                return s_Values;
            }
        }

        public static string GetString(string key, string defaultValue) =>
            Values.TryGetValue(key, out string v) ? v : defaultValue;

        public static void SetString(string key, string value)
        {
            Values[key] = value ?? "";
        }

        public static void Save()
        {
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(Values, Formatting.Indented));
        }

        internal static void Reset()
        {
            s_Values = null;
            s_LoadedFrom = null;
        }
    }
}
