using UnityEngine;

namespace QuaveLor.Modding
{
    /// <summary>Version der Mod-Schnittstelle und Adresse des Mod-Portals.</summary>
    public static class ModApi
    {
        public const int Version = 1;
        public const int MinSupported = 1;

        public static string GameVersion => Application.version;

        /// <summary>Portal-Adresse (manifest.json + Download). Für Tests umbiegbar.</summary>
        public static string PortalUrl
        {
            get
            {
                string over = System.Environment.GetEnvironmentVariable("DREAMCITY_MOD_PORTAL");
                return !string.IsNullOrEmpty(over) ? over.TrimEnd('/') + "/" : "https://mods.example/mods/";
            }
        }
    }

    [System.Serializable]
    public class ModDependency
    {
        public string id;
        public string minVersion;       // Mindestversion der anderen Mod
    }
}
