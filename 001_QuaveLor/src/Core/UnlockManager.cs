/*
 * Decides which buildings, roads, zones, tools, laws and politics features the player may use. It
 * compares each item's required population with the highest population reached so far and with the
 * milestone tier won. Requirements come from the static Table, or else from a definition's own
 * field or the policy catalog. Start seeds the unlocked set silently, and every DayPassed tick
 * runs Check, which adds newly satisfied keys, announces them through Message and raises Changed.
 * The static queries read Instance, and Capture and Restore carry the peak and the unlocked set
 * through saved games.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Politics;
using QuaveLor.Roads;
using UnityEngine;

namespace QuaveLor.Core
{
    /// <summary>
    /// Folgt auf Bevölkerungs-Meilensteine. Eine Stufe zählt erst als erreicht,
    /// wenn ihr Meilenstein einmal gewonnen ist.
    /// Gebäude, Straßen und Gesetze sagen jeweils einmal, welche Stufe sie
    /// benötigen; dieser Manager vergleicht nur noch und meldet jede
    /// Freischaltung als Hinweis.
    /// Die Bevölkerung fällt nie unter das letzte Spitzenniveau, damit bleibt
    /// jede Freischaltung aus <see cref="Table"/> dauerhaft.
    /// </summary>
    public class UnlockManager : MonoBehaviour
    {
        /// <summary>
        /// Alle Freischaltungen, nach Bevölkerung aufsteigend.
        /// Gebäude tragen ihre Stufe auch im
        /// <see cref="BuildingDefinition.unlockPopulation"/>-Feld ihrer
        /// Resource-Datei; ein Eintrag hier hat Vorrang. Gesetze ohne Eintrag
        /// kommen aus dem <see cref="PolicyCatalog"/>.
        /// </summary>
        public readonly struct Entry
        {
            /// <summary>
            /// Keys are prefixed by kind: "b." plus a building asset name, "road." plus a road type
            /// name and "law." plus a policy id can also be resolved outside Table, while "line.",
            /// "zone.", "tool." and "politik." keys exist only here.
            /// </summary>
            public readonly string Key;
            /// <summary>
            /// Text shown in unlock messages; entries sharing a label, such as the three Villa
            /// entries, are announced once.
            /// </summary>
            public readonly string Label;
            public readonly string Group;
            /// <summary>
            /// Required peak population; 0 or below means available from the start and skips the
            /// milestone check.
            /// </summary>
            public readonly int Population;
            public Entry(string group, string key, string label, int population)
            {
                Group = group; Key = key; Label = label; Population = population;
            }
        }

        /// <summary>
        /// Table order decides the order of names in Check's message, while Upcoming sorts by
        /// Population itself. A key listed here overrides a building's or road's unlockPopulation
        /// field and the policy catalog for that law.
        /// </summary>
        public static readonly Entry[] Table =
        {
            new("Wohnen", "b.Einfamilienhaus", "Einfamilienhaus", 0),
            new("Wohnen", "b.Doppelhaus", "Doppelhaus", 0),
            new("Wohnen", "b.Stadthaus", "Stadthaus", 150),
            new("Wohnen", "b.Mehrfamilienhaus", "Mehrfamilienhaus", 300),
            new("Wohnen", "b.Mehrfamilienhaus_Gross", "Großes Mehrfamilienhaus", 600),
            new("Wohnen", "b.Wohnblock", "Wohnblock", 1_200),
            new("Wohnen", "b.Villa_1", "Villa", 2_000),
            new("Wohnen", "b.Villa_2", "Villa", 2_000),
            new("Wohnen", "b.Villa_3", "Villa", 2_000),
            new("Wohnen", "b.Wohnhochhaus", "Wohnhochhaus", 4_000),
            new("Wohnen", "b.Wolkenkratzer", "Wolkenkratzer", 12_000),

            new("Gewerbe", "b.Kiosk", "Kiosk", 0),
            new("Gewerbe", "b.Laden", "Laden", 0),
            new("Gewerbe", "b.Restaurant", "Restaurant", 100),
            new("Gewerbe", "b.Geschaeftshaus", "Geschäftshaus", 600),
            new("Gewerbe", "b.Kaufhaus", "Kaufhaus", 1_000),
            new("Gewerbe", "b.Buerohaus", "Bürohaus", 1_500),
            new("Gewerbe", "b.Einkaufszentrum", "Einkaufszentrum", 5_000),
            new("Gewerbe", "b.Buerohochhaus", "Bürohochhaus", 8_000),

            new("Industrie", "b.Werkstatt", "Werkstatt", 0),
            new("Industrie", "b.Lagerhalle", "Lagerhalle", 200),
            new("Industrie", "b.Steinbruch", "Steinbruch", 400),
            new("Industrie", "b.Containerhof", "Containerhof", 800),
            new("Industrie", "b.Saegewerk", "Sägewerk", 800),
            new("Industrie", "b.Fabrik", "Fabrik", 1_000),
            new("Industrie", "b.Tanklager", "Tanklager", 1_500),
            new("Industrie", "b.Betonwerk", "Betonwerk", 1_500),
            new("Industrie", "b.Moebelfabrik", "Möbelfabrik", 2_000),
            new("Industrie", "b.Verarbeitungswerk", "Verarbeitungswerk", 2_500),
            new("Industrie", "b.Lebensmittelfabrik", "Lebensmittelfabrik", 2_500),
            new("Industrie", "b.Kuehlturm", "Kühlturm-Industrie", 6_000),

            new("Landwirtschaft", "b.Forstbetrieb", "Forstbetrieb", 200),

            new("Versorgung", "b.Wasserturm", "Wasserturm", 0),
            new("Versorgung", "b.Windkraftanlage", "Windkraftanlage", 0),
            new("Versorgung", "b.Solarpark", "Solarpark", 0),
            new("Versorgung", "b.Umspannwerk", "Umspannwerk", 0),
            new("Versorgung", "b.Abwasserauslass", "Abwasserauslass", 0),
            new("Versorgung", "b.Wasserwerk", "Wasserwerk", 100),
            new("Versorgung", "b.Gaskraftwerk", "Gaskraftwerk", 200),
            new("Versorgung", "b.Funkmast", "Funkmast", 300),
            new("Versorgung", "b.Kraftwerk", "Kohlekraftwerk", 500),
            new("Versorgung", "b.Klaerwerk", "Klärwerk", 600),
            new("Versorgung", "b.Glasfaserknoten", "Glasfaserknoten", 800),
            new("Versorgung", "b.Batteriespeicher", "Batteriespeicher", 1_000),
            new("Versorgung", "b.Pumpspeicherwerk", "Pumpspeicherwerk", 6_000),
            new("Versorgung", "b.Rechenzentrum", "Rechenzentrum", 8_000),

            new("Dienste", "b.Rathaus", "Rathaus", 0),
            new("Dienste", "b.Strassenmeisterei", "Straßenmeisterei", 100),
            new("Dienste", "b.Arztpraxis", "Arztpraxis", 100),
            new("Dienste", "b.Feuerwache", "Feuerwache", 200),
            new("Dienste", "b.Stadtreinigung", "Stadtreinigung", 250),
            new("Dienste", "b.Polizeiwache", "Polizeiwache", 300),
            new("Dienste", "b.Maklerbuero", "Maklerbüro", 300),
            new("Dienste", "b.Hebammenhaus", "Hebammenhaus", 400),
            new("Dienste", "b.Bauamt", "Bauamt", 500),
            new("Dienste", "b.Moebelhaus", "Möbelhaus", 600),
            new("Dienste", "b.Bankfiliale", "Bankfiliale", 600),
            new("Dienste", "b.Krankenhaus", "Krankenhaus", 800),
            new("Dienste", "b.Ordnungsamt", "Ordnungsamt", 800),
            new("Dienste", "b.Jobcenter", "Jobcenter", 1_000),
            new("Dienste", "b.Abschleppdienst", "Abschleppdienst", 1_200),
            new("Dienste", "b.Finanzamt", "Finanzamt", 2_000),
            new("Dienste", "b.Gefaengnis", "Gefängnis", 3_000),
            new("Dienste", "b.Bankenturm", "Bankenturm", 15_000),

            new("Bildung", "b.Kita", "Kita", 0),
            new("Bildung", "b.Grundschule", "Grundschule", 200),
            new("Bildung", "b.Gymnasium", "Gymnasium", 1_200),
            new("Bildung", "b.Universitaet", "Universität", 6_000),
            new("Bildung", "b.Forschungsinstitut", "Forschungsinstitut", 8_000),

            new("Religion", "b.Kirche", "Kirche", 300),
            new("Religion", "b.Moschee", "Moschee", 800),
            new("Religion", "b.Synagoge", "Synagoge", 800),

            new("Freizeit", "b.KleinerPark", "Kleiner Park", 0),
            new("Freizeit", "b.Kneipe", "Kneipe", 50),
            new("Freizeit", "b.Stadtplatz", "Stadtplatz", 100),
            new("Freizeit", "b.GrosserPark", "Großer Park", 500),
            new("Freizeit", "b.Bibliothek", "Stadtbibliothek", 800),
            new("Freizeit", "b.Diskothek", "Diskothek", 1_000),
            new("Freizeit", "b.Kino", "Kino", 1_500),
            new("Freizeit", "b.Tierpark", "Tierpark", 1_500),
            new("Freizeit", "b.Museum", "Museum", 2_500),
            new("Freizeit", "b.Rotlichtbar", "Rotlichtbar", 3_000),
            new("Freizeit", "b.Theater", "Stadttheater", 4_000),
            new("Freizeit", "b.Stadion", "Stadion", 10_000),

            new("Verkehr", "b.Parkplatz", "Parkplatz", 0),
            new("Verkehr", "b.Parkhaus", "Parkhaus", 2_000),
            new("Nahverkehr", "b.Fischereihafen", "Fischereihafen", 0),
            new("Nahverkehr", "b.Bahnhof", "Bahnhof", 2_000),
            new("Nahverkehr", "b.Faehrhafen", "Fährhafen", 2_000),
            new("Nahverkehr", "b.Gueterbahnhof", "Güterbahnhof", 2_500),
            new("Nahverkehr", "b.SBahnStation", "S-Bahn-Station", 3_000),
            new("Nahverkehr", "b.UBahnStation", "U-Bahn-Station", 5_000),
            new("Nahverkehr", "b.Containerhafen", "Containerhafen", 6_000),
            new("Nahverkehr", "b.Flughafen", "Flughafen", 15_000),

            new("Nahverkehr", "line.Bus", "Buslinie", 100),
            new("Nahverkehr", "line.Tram", "Tramlinie", 2_000),
            new("Nahverkehr", "line.Zug", "Zuglinie", 2_000),
            new("Nahverkehr", "line.SBahn", "S-Bahn-Linie", 3_000),
            new("Nahverkehr", "line.UBahn", "U-Bahn-Linie", 5_000),

            new("Straßen", "road.Gasse", "Gasse", 0),
            new("Straßen", "road.Stadtstrasse", "Stadtstraße", 0),
            new("Straßen", "road.Hauptstrasse", "Hauptstraße", 300),
            new("Straßen", "road.Allee", "Allee", 600),
            new("Straßen", "road.Auffahrt", "Autobahnauffahrt", 1_000),
            new("Straßen", "road.Autobahn", "Autobahn", 2_500),

            new("Zonen", "zone.Leicht", "Zonen: geringe Dichte", 0),
            new("Zonen", "zone.Mittel", "Zonen: mittlere Dichte", 300),
            new("Zonen", "zone.Stark", "Zonen: hohe Dichte", 2_000),

            new("Werkzeuge", "tool.Zebrastreifen", "Zebrastreifen", 0),
            new("Werkzeuge", "tool.Stromleitung", "Hochspannungsleitung", 300),
            new("Werkzeuge", "tool.Kreisverkehr", "Kreisverkehr", 500),

            new("Gesetze", "law.tempolimit", "Tempo 30", 500),
            new("Gesetze", "law.rauchverbot", "Rauchverbot", 600),
            new("Gesetze", "law.sperrstunde", "Sperrstunde", 800),
            new("Gesetze", "law.gruene_stadt", "Grüne Stadt", 800),
            new("Gesetze", "law.wirtschaftsfoerderung", "Wirtschaftsförderung", 1_000),
            new("Gesetze", "law.seniorenfonds", "Seniorenfonds", 1_000),
            new("Gesetze", "law.kita_kostenlos", "Kostenlose Kita", 1_500),
            new("Gesetze", "law.mietpreisbremse", "Mietpreisbremse", 2_000),
            new("Gesetze", "law.arbeitsfonds", "Arbeitsmarktfonds", 2_500),
            new("Gesetze", "law.videoueberwachung", "Videoüberwachung", 3_000),
            new("Gesetze", "law.buergerhaushalt", "Bürgerhaushalt", 4_000),
            new("Gesetze", "law.bafoeg", "Städtisches BAföG", 6_000),

            new("Politik", "politik.stadtrat", "Stadtrat", 200),
            new("Politik", "politik.koalition", "Koalitionen", 200),
            new("Politik", "politik.buergerbegehren", "Bürgerbegehren", 1_000),
            new("Politik", "politik.ratsbegehren", "Ratsbegehren", 2_000),
            new("Politik", "politik.tvduell", "TV-Duell im Wahlkampf", 3_000),
            new("Politik", "politik.partei_beitreten", "Parteien beitreten", 1_000),
            new("Politik", "politik.partei_gruenden", "Eigene Partei gründen", 5_000),
        };

        /// <summary>Nachschlagen in <see cref="Table"/> über den Schlüssel.</summary>
        private static Dictionary<string, Entry> byKey;
        /// <summary>
        /// Built on first access and cached from then on; if a key were repeated in Table, the
        /// entry listed last would win.
        /// </summary>
        private static Dictionary<string, Entry> ByKey
        {
            get
            {
                if (byKey != null) return byKey;
                byKey = new Dictionary<string, Entry>();
                foreach (Entry e in Table) byKey[e.Key] = e;
                return byKey;
            }
        }

        /// <summary>
        /// Set in Awake; while it is null, the static queries ignore the stored set and use the
        /// current population as the peak.
        /// </summary>
        public static UnlockManager Instance { get; private set; }

        /// <summary>Meldet neue Freischaltungen (Texttafel zeigt den Hinweis).</summary>
        public event Action<string> Message;
        /// <summary>Wird gerufen, wenn sich Freischaltungen geändert haben.</summary>
        public event Action Changed;

        /// <summary>
        /// Keys granted so far. Once added, a key stays unlocked even if Satisfied would later
        /// return false, and only Restore replaces the set as a whole.
        /// </summary>
        private readonly HashSet<string> unlocked = new HashSet<string>();
        private GameClock clock;
        /// <summary>
        /// Highest population recorded by Start, Check or Restore; PeakPopulation also takes the
        /// current population, so a rise between daily checks counts at once.
        /// </summary>
        private int peak;

        /// <summary>
        /// Höchste bisher erreichte Bevölkerung. Solange noch nichts geprüft
        /// wurde (z. B. direkt nach dem Laden), gilt die aktuelle.
        /// </summary>
        public static int PeakPopulation =>
            Instance != null
                ? Mathf.Max(Instance.peak, CityStats.Population)
                : CityStats.Population;

        /// <summary>
        /// Assigning Instance here rather than in Start lets it exist by the time any Start in the
        /// scene runs.
        /// </summary>
        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            clock = GameClock.Instance;
            // Check runs once per in-game day; without a GameClock nothing new is ever announced.
            if (clock != null) clock.DayPassed += Check;
            peak = CityStats.Population;
            // Seeds the set without raising Message, so items already available at load are not
            // reported as new by the first Check. Only Table is covered; laws found only in the
            // catalog are first added by Check.
            foreach (Entry e in Table)
                if (Satisfied(e.Population)) unlocked.Add(e.Key);
        }

        private void OnDestroy()
        {
            if (clock != null) clock.DayPassed -= Check;
        }

        /// <summary>Benötigte Stufe zu einem Schlüssel aus <see cref="Table"/>.</summary>
        public static int Required(string key)
        {
            // A null key needs 0, so IsUnlocked and Reason treat it as unlocked.
            if (key == null) return 0;
            if (ByKey.TryGetValue(key, out Entry t)) return t.Population;
            // Only laws missing from Table reach here: the text after "law." is used as the policy
            // id. Unknown laws and keys with any other prefix need 0 and so count as unlocked.
            if (key.StartsWith("law."))
            {
                Policy p = PolicyCatalog.Find(key.Substring(4));
                return p != null ? p.UnlockPopulation : 0;
            }
            return 0;
        }

        /// <summary>Benötigte Stufe eines Gebäudes; ohne Eintrag gilt das Feld der Definition.</summary>
        public static int Required(BuildingDefinition def)
        {
            if (def == null) return 0;
            // Example: a definition named Kino resolves to "b.Kino" and needs 1,500 whatever its
            // own field says; a definition not listed in Table uses unlockPopulation.
            return ByKey.TryGetValue("b." + def.name, out Entry t) ? t.Population : def.unlockPopulation;
        }

        /// <summary>Benötigte Stufe eines Straßentyps.</summary>
        public static int Required(RoadTypeDefinition type)
        {
            if (type == null) return 0;
            return ByKey.TryGetValue("road." + type.name, out Entry t) ? t.Population : type.unlockPopulation;
        }

        /// <summary>
        /// Genügt einer Bevölkerung? Neben der erreichten Spitze verlangt
        /// das, dass auch der Meilenstein dieser Stufe gewonnen ist.
        /// </summary>
        public static bool Satisfied(int population)
        {
            if (population <= 0) return true;
            // Compares against PeakPopulation, not the current count, so a city that shrank keeps
            // what its peak earned.
            if (PeakPopulation < population) return false;
            MilestoneSystem m = MilestoneSystem.Instance;
            // Example: a requirement of 2,000 with a peak of 2,500 is still refused while Reached
            // is below TierFor(2000). Without a MilestoneSystem, the peak alone decides.
            return m == null || m.Reached >= MilestoneSystem.TierFor(population);
        }

        /// <summary>Ist der Schlüssel bereits freigeschaltet?</summary>
        public static bool IsUnlocked(string key) =>
            Instance != null && Instance.unlocked.Contains(key) || Satisfied(Required(key));

        /// <summary>
        /// Since &amp;&amp; binds tighter than ||, either a stored key or a satisfied requirement
        /// is enough. Unlike the string overload, a null definition is never unlocked.
        /// </summary>
        public static bool IsUnlocked(BuildingDefinition def) =>
            def != null && (Instance != null && Instance.unlocked.Contains("b." + def.name) ||
                            Satisfied(Required(def)));

        public static bool IsUnlocked(RoadTypeDefinition type) =>
            type != null && (Instance != null && Instance.unlocked.Contains("road." + type.name) ||
                             Satisfied(Required(type)));

        /// <summary>Begründung, warum etwas noch fehlt (leer, wenn freigeschaltet).</summary>
        public static string Reason(int population)
        {
            // Tests the conditions in the same order as Satisfied, so the text names the first one
            // that fails; it returns milestone text even when the tier is already won, which
            // Reason(string) avoids by checking IsUnlocked first.
            if (population <= 0) return "";
            // The number is formatted with the group separator of the current culture.
            if (PeakPopulation < population)
                return $"Benötigt {population:N0} Einwohner";
            // Spitze erreicht, aber die Stufe ist noch nicht gewonnen.
            return $"Benötigt Stufe "
                   + $"„{MilestoneSystem.Milestones[MilestoneSystem.TierFor(population)].Name}“";
        }

        public static string Reason(string key) =>
            IsUnlocked(key) ? "" : Reason(Required(key));

        private void Check()
        {
            // The peak is raised first, so Satisfied, reading it through PeakPopulation, judges
            // against today's population.
            peak = Mathf.Max(peak, CityStats.Population);
            List<string> fresh = new List<string>();
            foreach (Entry e in Table)
            {
                if (unlocked.Contains(e.Key) || !Satisfied(e.Population)) continue;
                unlocked.Add(e.Key);
                // Labels are deduplicated, so the three Villa entries unlocking together at 2,000
                // appear once.
                if (!fresh.Contains(e.Label)) fresh.Add(e.Label);
            }
            foreach (Policy p in PolicyCatalog.Policies)
            {
                // Laws listed in Table are skipped because the first loop already handled them
                // with Table's requirement; the key is built as in Required(string), so both agree
                // on which laws are unlocked.
                if (ByKey.ContainsKey("law." + p.Id) || unlocked.Contains("law." + p.Id)
                    || !Satisfied(p.UnlockPopulation)) continue;
                unlocked.Add("law." + p.Id);
                fresh.Add("Gesetz „" + p.Name + "“");
            }
            if (fresh.Count == 0) return;
            // Caps the message at six names: with nine new items it shows the first six followed
            // by " und 3 weitere".
            string list = fresh.Count > 6
                ? string.Join(", ", fresh.GetRange(0, 6)) + $" und {fresh.Count - 6} weitere"
                : string.Join(", ", fresh);
            // Message, Changed and CityStats.NotifyChanged fire only when at least one key was
            // added in this check.
            Message?.Invoke("Neu freigeschaltet: " + list);
            Changed?.Invoke();
            CityStats.NotifyChanged();
        }

        /// <summary>Nächste Freischaltungen aus <see cref="Table"/> (nach Stufe).</summary>
        public static List<Entry> Upcoming(int max)
        {
            // Filters with IsUnlocked, so items already satisfied but not yet recorded by Check
            // are left out too.
            List<Entry> list = new List<Entry>();
            foreach (Entry e in Table)
                if (!IsUnlocked(e.Key)) list.Add(e);
            // List.Sort is not stable, so entries with equal Population may not keep their Table
            // order.
            list.Sort((a, b) => a.Population.CompareTo(b.Population));
            // Keeps only the first max entries; with max 3, the three lowest requirements remain.
            if (list.Count > max) list.RemoveRange(max, list.Count - max);
            return list;
        }

        [Serializable]
        public class State
        {
            public int peak;
            public List<string> unlocked = new List<string>();
        }

        /// <summary>
        /// Saves the higher of the peak and the current population, so a rise since the last Check
        /// is not lost; the keys go into a new list.
        /// </summary>
        public State Capture() => new State
        {
            peak = Mathf.Max(peak, CityStats.Population),
            unlocked = new List<string>(unlocked)
        };

        public void Restore(State s)
        {
            // Without saved data, the peak restarts from the current population, the unlocked set
            // is kept and no events fire.
            if (s == null)
            {
                peak = CityStats.Population;
                return;
            }
            peak = s.peak;
            // Replaces the set outright; keys that are satisfied but missing from the save are
            // added again by the next Check and announced as new.
            unlocked.Clear();
            foreach (string k in s.unlocked) unlocked.Add(k);
            Changed?.Invoke();
            CityStats.NotifyChanged();
        }
    }
}
