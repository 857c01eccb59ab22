/*
 * Parses law definitions from a JSON text resource into Policy objects the first time Laws is
 * read, and sums the modifier values of the active policies per key for other systems to read.
 * Modifier rebuilds its sums only when PoliticsSystem.Version changes and looks each active id up
 * through PolicyCatalog.Find, not through Laws. Factor turns that sum into a multiplier, and
 * Describe and KeyName turn a modifier into display text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuaveLor.Politics
{
    /// <summary>
    /// The civic law catalog. The laws live in Resources/Data/Gesetze.json.
    /// </summary>
    public static class LawSystem
    {
        /// <summary>
        /// Loading happens at most once; if the resource is missing, broken or empty, laws stays
        /// null and Laws returns null from then on.
        /// </summary>
        public static Policy[] Laws { get { if (!loaded) Load(); return laws; } }
        public static readonly string[] Branches = { "Wirtschaft", "Steuern", "Soziales", "Wohnen", "Umwelt", "Verkehr", "Sicherheit", "Bildung", "Gesundheit", "Kultur", "Bürgerrechte" };

        private static Policy[] laws;
        private static bool loaded;

        [Serializable] private class LawFile { public LawData[] laws; }
        [Serializable] private class LawData
        {
            public string id, name, branch, description, costGroup;
            public int unlock, cost;
            public float costPerMember;
            public EffectData[] effects;
            public ModifierData[] modifiers;
        }
        [Serializable] private class EffectData { public string group; public float delta; }
        [Serializable] private class ModifierData { public string key; public float value; }

        private static void Load()
        {
            // Set before any early return, so a failed load still counts as done and is not
            // attempted again.
            loaded = true;
            var asset = Resources.Load<TextAsset>("Data/Gesetze");
            if (asset == null) return;
            LawFile file;
            try { file = JsonUtility.FromJson<LawFile>(asset.text); }
            catch (Exception e) { Debug.LogError("[QuaveLor] Gesetze.json fehlerhaft: " + e.Message); return; }
            // A file without laws leaves the previous array untouched, which is null on the first
            // load.
            if (file?.laws == null || file.laws.Length == 0) return;

            var list = new List<Policy>();
            foreach (var d in file.laws)
            {
                // Entries without an id are dropped, because the id is what PolicyCatalog.Find and
                // the politics system match on.
                if (string.IsNullOrEmpty(d.id)) continue;
                var effects = new List<(CitizenGroup, float)>();
                // Missing or unknown group names become CitizenGroup.None through Group instead of
                // throwing.
                if (d.effects != null) foreach (var e in d.effects) effects.Add((Group(e.group), e.delta));
                var modifiers = new List<(string, float)>();
                // Modifiers with an empty key are dropped so no nameless key ends up in the sums.
                if (d.modifiers != null) foreach (var m in d.modifiers) if (!string.IsNullOrEmpty(m.key)) modifiers.Add((m.key, m.value));
                list.Add(new Policy
                {
                    Id = d.id,
                    Name = d.name ?? d.id,
                    Description = d.description ?? "",
                    Branch = string.IsNullOrEmpty(d.branch) ? "Soziales" : d.branch,
                    UnlockPopulation = d.unlock,
                    BaseCost = d.cost,
                    CostPerMember = d.costPerMember,
                    CostGroup = Group(d.costGroup),
                    Effects = effects.ToArray(),
                    Modifiers = modifiers.ToArray(),
                });
            }
            laws = list.ToArray();
        }

        /// <summary>
        /// Enum.TryParse without the ignoreCase flag is case-sensitive, so the JSON spelling must
        /// match the enum member exactly.
        /// </summary>
        private static CitizenGroup Group(string name)
            => string.IsNullOrEmpty(name) || !Enum.TryParse(name, out CitizenGroup g) ? CitizenGroup.None : g;

        // ----------------------------------------------------------- law modifiers ("Orthogonale Gesetze")

        /// <summary>
        /// An orthogonal effect of all enacted laws: the sum over active laws. 0 = no effect;
        /// 0.1 = +10 % (multiply the affected quantity by <see cref="Factor"/>).
        /// Keys: tempo, miete, unterhalt, steuer_wohnen, steuer_gewerbe, steuer_industrie,
        /// nachfrage_wohnen, nachfrage_gewerbe, nachfrage_industrie, kriminalitaet, gesundheit,
        /// fahrgeld, tourismus, verschmutzung.
        /// </summary>
        public static float Modifier(string key)
        {
            var pol = PoliticsSystem.Instance;
            if (pol == null) return 0f;
            // cachedVersion starts at -1, so the first call always builds the sums; after that
            // they are rebuilt only when the politics version changes.
            if (cachedVersion != pol.Version)
            {
                cachedVersion = pol.Version;
                sums.Clear();
                foreach (var id in pol.ActivePolicies)
                {
                    var p = PolicyCatalog.Find(id);
                    if (p?.Modifiers == null) continue;
                    // TryGetValue leaves cur at 0 for a new key, so values simply add up: active
                    // laws with miete 0.1 and −0.05 give 0.05, and Factor then gives 1.05.
                    foreach (var (k, v) in p.Modifiers) { sums.TryGetValue(k, out var cur); sums[k] = cur + v; }
                }
            }
            // Keys that no active law sets read as 0, meaning no effect.
            return sums.TryGetValue(key, out var m) ? m : 0f;
        }

        /// <summary>1 + the summed effect, floored at 5 % (a modifier must not quite switch a service off).</summary>
        public static float Factor(string key) => Mathf.Max(0.05f, 1f + Modifier(key));

        private static readonly Dictionary<string, float> sums = new();
        private static int cachedVersion = -1;

        /// <summary>Tooltip/UI text for one modifier.</summary>
        public static string Describe((string key, float value) m)
        {
            // The sign is written out and the value is turned into a rounded percentage: −0.25
            // becomes "−25 %".
            static string Pct(float v) => (v >= 0 ? "+" : "−") + (Mathf.Abs(v) * 100f).ToString("0") + " %";
            // Only "einnahmen" and "bildung" have their own wording; every other key shows a
            // percentage under its display name.
            return m.key switch
            {
                "einnahmen"  => $"+{m.value:0} € je 1.000 Einwohner",
                "bildung"    => "Schulnoten " + (m.value >= 0 ? "besser" : "schlechter"),
                _            => $"{KeyName(m.key)} {Pct(m.value)}",
            };
        }

        /// <summary>
        /// Keys not listed here are shown as the raw key string.
        /// </summary>
        private static string KeyName(string key) => key switch
        {
            "kriminalitaet" => "Kriminalität",
            "tempo" => "Tempo in der Stadt",
            "miete" => "Mieten",
            "unterhalt" => "Gebäudeunterhalt",
            "steuer_wohnen" => "Steuern Wohnen",
            "steuer_gewerbe" => "Steuern Gewerbe",
            "steuer_industrie" => "Steuern Industrie",
            "nachfrage_wohnen" => "Nachfrage Wohnen",
            "nachfrage_gewerbe" => "Nachfrage Gewerbe",
            "nachfrage_industrie" => "Nachfrage Industrie",
            "gesundheit" => "Krankheiten",
            "tourismus" => "Tourismus",
            "verschmutzung" => "Verschmutzung",
            "fahrgeld" => "Fahrpreise",
            _ => key,
        };
    }
}
