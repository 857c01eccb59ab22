/*
 * Reads a mod's JSON manifest, checks its fields and paths, and decides whether the running game
 * can load it. Parse deserializes the manifest and replaces null lists, so Validate can loop over
 * bundles without null checks. Validate returns the first broken field as a message, or null if
 * all fields pass. Check tests the mod API number against ModApi's Version and MinSupported, then
 * the game version against optional bounds. Portal listings (OnlineMod) use the same static Check,
 * and all version strings are compared as four integers through ParseVersion and CompareVersions.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace QuaveLor.Modding
{
    [System.Serializable]
    public class ModManifest
    {
        /// <summary>Kleinbuchstaben, Ziffern, Punkt, Strich, Unterstrich; 3–41 Zeichen.</summary>
        static readonly Regex IdPattern = new Regex("^[a-z0-9][a-z0-9_.-]{2,40}$");

        public string id;
        public string name;
        public string version;          // MAJOR.MINOR.PATCH
        public string author;
        public string description;

        /// <summary>Mod-API-Version; mehr als ModApi.Version bedeutet „geht nicht ohne Update".</summary>
        public int api;
        /// <summary>Mindestens nötige Spielversion (optional).</summary>
        public string minGameVersion;
        /// <summary>Höchste unterstützte Spielversion (optional).</summary>
        public string maxGameVersion;

        /// <summary>DLL für Gameplay-Code; relativ zum Mod-Ordner. Leer = reiner Inhalt.</summary>
        public string assembly;
        /// <summary>AssetBundles (relativ) mit Daten-Mods.</summary>
        public List<string> bundles = new List<string>();

        public List<ModDependency> dependencies = new List<ModDependency>();
        /// <summary>Projektseite (optional).</summary>
        public string website;

        /// <summary>
        /// An empty assembly marks a content-only mod, so path validation for it is skipped.
        /// </summary>
        public bool HasCode => !string.IsNullOrEmpty(assembly);

        /// <summary>Liest; wirft bei kaputter oder leerer JSON.</summary>
        public static ModManifest Parse(string json)
        {
            // Json.NET returns null when the text holds no value, for example an empty string or
            // the literal null. Malformed JSON throws from this call instead.
            var m = JsonConvert.DeserializeObject<ModManifest>(json);
            if (m == null)
                throw new System.FormatException("mod.json ist leer");
            // An explicit "bundles": null in the JSON overrides the field initializer, so the list
            // is recreated here.
            if (m.bundles == null)
                m.bundles = new List<string>();
            if (m.dependencies == null)
                m.dependencies = new List<ModDependency>();
            return m;
        }

        /// <summary>Prüft Pflichtfelder und Pfade; null, wenn alles passt.</summary>
        public string Validate()
        {
            // The IsNullOrEmpty test runs first because Regex.IsMatch throws on null.
            if (string.IsNullOrEmpty(id) || !IdPattern.IsMatch(id))
                return "Ungültige id (nur a–z, 0–9, Punkt, Strich, Unterstrich; 3–41 Zeichen)";
            if (string.IsNullOrWhiteSpace(name))
                return "Name fehlt";
            if (ParseVersion(version) == null)
                return "Ungültige Version (z. B. 1.0.0)";
            // An int field missing from the JSON stays 0, which is caught here. An api that is too
            // new passes Validate and is rejected only by Check.
            if (api <= 0)
                return "„api“ fehlt (aktuell " + ModApi.Version + ")";
            if (!string.IsNullOrEmpty(minGameVersion) && ParseVersion(minGameVersion) == null)
                return "Ungültige minGameVersion";
            if (!string.IsNullOrEmpty(maxGameVersion) && ParseVersion(maxGameVersion) == null)
                return "Ungültige maxGameVersion";
            if (HasCode && !SafeRelative(assembly))
                return "Ungültiger Pfad bei „assembly“";
            // Returns at the first bad bundle, so the order of these checks decides which message
            // the user sees.
            foreach (var b in bundles)
                if (!SafeRelative(b))
                    return "Ungültiger Pfad bei „bundles“";
            return null;
        }

        /// <summary>Warum diese Mod nicht geladen wird – oder null, wenn es geht.</summary>
        public string Check()
        {
            return Check(api, minGameVersion, maxGameVersion);
        }

        /// <summary>Für Online-Listen (compat aus dem Portal prüfen).</summary>
        public static string Check(int api, string minGame, string maxGame)
        {
            // Example: with Version 1, a mod declaring api 2 gets this message before any
            // game-version test runs.
            if (api > ModApi.Version)
                return $"Braucht eine neuere Spielversion (Mod-API {api}, Spiel {ModApi.Version})";
            if (api < ModApi.MinSupported)
                return $"Veraltet (Mod-API {api}, das Spiel braucht mindestens {ModApi.MinSupported})";
            // Versions are compared as numbers, not text. A game at "1.2" against minGame "1.10"
            // gives [1,2,0,0] versus [1,10,0,0], which yields -1, so the mod is refused.
            if (!string.IsNullOrEmpty(minGame) && CompareVersions(ModApi.GameVersion, minGame) < 0)
                return "Braucht Dream City " + minGame + " oder neuer";
            if (!string.IsNullOrEmpty(maxGame) && CompareVersions(ModApi.GameVersion, maxGame) > 0)
                return "Nur bis Dream City " + maxGame;
            return null;
        }

        /// <summary>
        /// Any "..", a rooted path or a colon (such as a drive letter) fails, which keeps the path
        /// inside the mod folder.
        /// </summary>
        static bool SafeRelative(string path) =>
            !string.IsNullOrEmpty(path)
            && !path.Contains("..")
            && !System.IO.Path.IsPathRooted(path)
            && path.IndexOf(':') < 0;

        /// <summary>MAJOR.MINOR.PATCH – auch „1.0" und lange Versions-Strings.</summary>
        public static int[] ParseVersion(string v)
        {
            if (string.IsNullOrEmpty(v))
                return null;
            // The pattern is anchored only at the start, so trailing text is ignored: "6.0.23f1"
            // becomes [6,0,23,0].
            var m = Regex.Match(v.Trim(), @"^(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:\.(\d+))?");
            if (!m.Success)
                return null;
            var r = new int[4];
            for (int i = 0; i < 4; i++)
                r[i] = m.Groups[i + 1].Success ? int.Parse(m.Groups[i + 1].Value) : 0;
            return r;
        }

        /// <summary>-1 = a älter, 0 = gleich, 1 = a neuer.</summary>
        public static int CompareVersions(string a, string b)
        {
            var va = ParseVersion(a) ?? new int[4];
            var vb = ParseVersion(b) ?? new int[4];
            // The first differing part decides. For 1.2.9 against 1.3.0, index 1 gives 2 versus 3,
            // so the result is -1.
            for (int i = 0; i < 4; i++)
                if (va[i] != vb[i])
                    return va[i].CompareTo(vb[i]);
            return 0;
        }
    }

    /// <summary>Eine Mod im öffentlichen Verzeichnis (manifest.json des Portals).</summary>
    [System.Serializable]
    public class OnlineMod
    {
        public string id;
        public string name;
        public string author;
        public string summary;
        public string version;
        public int api;
        public string minGameVersion;
        public string maxGameVersion;
        public bool hasCode;
        public long size;
        public string sha256;
        public int downloads;
        public string updated;
        public string image;            // Bild-Adresse (URL im Portal)
        public string page;             // Projektseite (optional)
        public string download;         // Adresse für das Paket (URL im Portal)
        /// <summary>
        /// Null means the portal entry could be installed, judged by the same rules as local
        /// manifests.
        /// </summary>
        public string Incompatibility => ModManifest.Check(api, minGameVersion, maxGameVersion);
    }
}
