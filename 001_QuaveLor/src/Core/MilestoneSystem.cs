using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Politics;
using UnityEngine;

namespace QuaveLor.Core
{
    /// <summary>
    /// Die Städteskala in Bildern: Dörfer werden Kleinstädte, Kleinstädte Städte, Städte Großstädte.
    /// Eine neue Stufe gibt es nicht geschenkt – dieselbe Anzahl Menschen, aber ordentlich
    /// zufrieden und solide finanziert. Mit der Stufe gibt das Land einmalig Geld dazu.
    /// </summary>
    public class MilestoneSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and never cleared, so it refers to the most recently awakened instance.
        /// </summary>
        public static MilestoneSystem Instance { get; private set; }

        /// <summary>
        /// One step on the ladder. Happiness, Money and PositiveBalance set at zero or false switch
        /// that requirement off in Requirements, apart from the cash line, which stays whenever
        /// Happiness is set.
        /// </summary>
        public sealed class Milestone
        {
            public string Name;
            public int Population;          // Einwohner
            public float Happiness;         // Mindest-Zufriedenheit (%)
            public int Money;               // Mindest-Kassenstand (0 = egal)
            public bool PositiveBalance;    // letzter Monat ohne Defizit
            public int Grant;               // Zuschuss vom Land bei Erreichen
            public string Perk;             // kurze Beschreibung, was danach möglich ist
        }

        // Die Leiter. Index 0 ist die Gründung; der letzte Eintrag ist die Spitzenklasse.
        public static readonly Milestone[] Milestones =
        {
            new Milestone { Name = "Siedlung", Population = 0 },
            new Milestone { Name = "Dorf", Population = 300, Happiness = 50f, Grant = 15000,
                Perk = "Gemeinderat tagt (ab 200 Einwohnern), erste Versorgungsbauten" },
            new Milestone { Name = "Kleinstadt", Population = 1000, Happiness = 52f, Money = 0, Grant = 40000,
                Perk = "Bibliothek, Museen, Sägewerk und mehr" },
            new Milestone { Name = "Stadt", Population = 2500, Happiness = 55f, Money = 0, PositiveBalance = true, Grant = 80000,
                Perk = "Theater, Containerhafen, Stadtrat mit 20 Sitzen" },
            new Milestone { Name = "Mittelstadt", Population = 5000, Happiness = 56f, Money = 50000, PositiveBalance = true, Grant = 150000,
                Perk = "Forschungsinstitut, Pumpspeicherwerk, Hochhäuser" },
            new Milestone { Name = "Großstadt", Population = 10000, Happiness = 58f, Money = 150000, PositiveBalance = true, Grant = 300000,
                Perk = "Stadtrat mit 32 Sitzen, Großprojekte" },
            new Milestone { Name = "Metropole", Population = 25000, Happiness = 60f, Money = 300000, PositiveBalance = true, Grant = 600000,
                Perk = "Wahrzeichen und Weltstadt-Projekte rücken näher" },
            new Milestone { Name = "Weltstadt", Population = 50000, Happiness = 62f, Money = 600000, PositiveBalance = true, Grant = 1000000,
                Perk = "Stadtrat mit 48 Sitzen – die ganze Welt schaut auf QuaveLor" },
            new Milestone { Name = "Megacity", Population = 100000, Happiness = 64f, Money = 1000000, PositiveBalance = true, Grant = 2000000,
                Perk = "Der Gipfel" },
        };

        /// <summary>
        /// Index into Milestones; Restore clamps it to 0..Length-1 so that Current can never go out
        /// of range.
        /// </summary>
        public int Reached { get; private set; }              // Index der höchsten erreichten Stufe
        public Milestone Current => Milestones[Reached];
        /// <summary>
        /// Null at the top tier, which makes Check stop and CatchUp end its loop.
        /// </summary>
        public Milestone Next => Reached + 1 < Milestones.Length ? Milestones[Reached + 1] : null;

        public event Action<string> Message;                  // Meldung für den UI-Hinweis
        public event Action<Milestone> Achieved;              // Stufe geschafft – die Oberfläche feiert das

        private GameClock clock;
        private CityEconomy economy;

        /// <summary>
        /// Instance is set in Awake so that other components can reach it in their Start, before
        /// this one has hooked up to the clock.
        /// </summary>
        private void Awake() { Instance = this; }

        private void Start()
        {
            clock = GameClock.Instance;
            economy = FindAnyObjectByType<CityEconomy>();
            // Tiers are only checked once per game day, so a city that meets the rules in the
            // middle of a day goes up at the next day change.
            if (clock != null) clock.DayPassed += Check;
        }

        /// <summary>Nach dem Laden: alle bereits erreichten Stufen anerkennen, ohne Zuschuss und Feier.</summary>
        public void CatchUp()
        {
            while (Next != null && CityStats.Population >= Next.Population) Reached++;
            // CatchUp looks at population alone, so after loading, a tier can be recognised even
            // though happiness or finances would not be enough for Check.
            CityStats.NotifyChanged();
        }

        private void OnDestroy()
        {
            // Unhooks from the clock so that a destroyed component is not called on each new day.
            if (clock != null) clock.DayPassed -= Check;
        }

        /// <summary>Welche Stufe gilt für diese Einwohnerzahl – zum Anzeigen nach dem Laden.</summary>
        public static int TierFor(int population)
        {
            // The ladder has to be sorted by ascending Population: the loop keeps the last index
            // it passed. For example, 2,600 residents give tier 3 and 299 give tier 0.
            int tier = 0;
            for (int i = 0; i < Milestones.Length; i++)
                if (Milestones[i].Population <= population) tier = i;
            return tier;
        }

        // Der Zustand kommt aus dem UnlockManager.
        public static bool Unlocked(int unlockPopulation) => UnlockManager.Satisfied(unlockPopulation);

        // Was dafür noch fehlt – für die gesperrten Einträge in den Menüs.
        public static string LockText(int unlockPopulation) => UnlockManager.Reason(unlockPopulation);

        /// <summary>Zufriedenheit der Bevölkerung; ohne eine einzige Person gilt neutrale Stimmung.</summary>
        public static float Happiness
        {
            get
            {
                var cs = CitizenSystem.Instance;
                // An empty city counts as 60 %, which is above the happiness bar for every tier up
                // to "Metropole".
                return cs != null && cs.All.Count > 0 ? cs.AverageHappiness : 60f;
            }
        }

        /// <summary>
        /// Was noch fehlt, einzeln aufgeschlüsselt. Jede Zeile: Beschreibung, erfüllt?,
        /// Fortschritt 0..1 (für den Balken). Erfüllt bedeutet genau das, was Met() prüft:
        /// die Stadt steigt von selbst auf.
        /// </summary>
        public List<(string text, bool ok, float progress)> Requirements(Milestone m)
        {
            var list = new List<(string, bool, float)>();
            if (m == null) return list;

            int pop = CityStats.Population;
            // Index 0 with Population 0 would divide by zero, so it reports full progress instead.
            list.Add(($"{pop:N0} von {m.Population:N0} Einwohnern", pop >= m.Population,
                m.Population > 0 ? Mathf.Clamp01(pop / (float)m.Population) : 1f));

            if (m.Happiness > 0f)
            {
                float happy = Happiness;
                list.Add(($"Zufriedenheit {happy:0} % (nötig {m.Happiness:0} %)", happy >= m.Happiness,
                    Mathf.Clamp01(happy / m.Happiness)));
            }

            if (economy != null)
            {
                // If Money is 0 but Happiness is set, the row still checks that the balance is not
                // below zero, since money >= 0 is the test. Only "Siedlung" leaves out this row.
                if (m.Money > 0 || m.Happiness > 0f)
                {
                    int money = economy.Money;
                    // With no required amount, progress is all or nothing: 1 when the balance is
                    // zero or more, otherwise 0.
                    list.Add((m.Money > 0
                            ? "Stadtkasse " + GameSettings.Money(money) + " (nötig " + GameSettings.Money(m.Money) + ")"
                            : "Stadtkasse nicht im Minus (" + GameSettings.Money(money) + ")",
                        money >= m.Money,
                        m.Money > 0 ? Mathf.Clamp01(money / (float)m.Money) : (money >= 0 ? 1f : 0f)));
                }
                // Both finance rows are skipped entirely when no economy is found, so without one
                // a tier can be reached on population and happiness alone.
                if (m.PositiveBalance)
                {
                    int b = economy.LastMonth.Balance;
                    // The sign is written by hand and the absolute value is formatted, so a
                    // deficit of 1,200 shows as "−" followed by the amount for 1,200.
                    list.Add(("Letzter Monat ohne Defizit (" + (b >= 0 ? "+" : "−") + GameSettings.Money(Mathf.Abs(b)) + ")",
                        b >= 0, b >= 0 ? 1f : 0f));
                }
            }
            return list;
        }

        private bool Met(Milestone m)
        {
            // Met relies on Requirements, so a row added there also becomes a condition for going
            // up.
            foreach (var req in Requirements(m))
                if (!req.ok) return false;
            return true;
        }

        /// <summary>
        /// At most one tier is gained per day, even if several tiers are met at once. Each step
        /// pays its own grant and is reported on its own.
        /// </summary>
        private void Check()
        {
            Milestone next = Next;
            if (next == null || !Met(next)) return;
            // The tier is raised before the grant is paid and the events fire, so any handler that
            // reads Current or Next already sees the new tier.
            Reached++;
            // The grant is added only when an economy exists. Without one the tier still goes up
            // and the grant is lost.
            economy?.Add(next.Grant);
            MediaSystem.Instance?.AddApproval(5f);
            MediaSystem.Instance?.Report(
                "QuaveLor ist jetzt " + Article(next.Name) + " " + next.Name + "!",
                $"Mit {CityStats.Population:N0} Einwohnern steigt die Stadt auf. Das Land gibt {GameSettings.Money(next.Grant)} Zuschuss.",
                0.5f);
            Message?.Invoke("Neue Stufe: " + next.Name + "! +" + GameSettings.Money(next.Grant) + " Zuschuss vom Land. " + next.Perk);
            Achieved?.Invoke(next);
            CityStats.NotifyChanged();
        }

        /// <summary>
        /// The German article depends on the name; only "Dorf" is neuter, and every other tier name
        /// here takes "eine".
        /// </summary>
        private static string Article(string name) => name == "Dorf" ? "ein" : "eine";

        // Zum Vorzeigen: die Ehrung ungeachtet der Bedingungen (Kontextmenü am Skript).
        [ContextMenu("Feier-Fenster ansehen")]
        public void PreviewCelebration() => Achieved?.Invoke(Next ?? Current);

        /// <summary>Bauten, die in dieser Stufe freigeschaltet werden.</summary>
        public static List<BuildingDefinition> UnlocksOf(int tier, IEnumerable<BuildingDefinition> catalog)
        {
            var list = new List<BuildingDefinition>();
            foreach (BuildingDefinition d in catalog)
            {
                // Growable buildings and those with no population requirement never show up in a
                // tier's unlock list.
                if (d == null || d.Growable || UnlockManager.Required(d) <= 0) continue;
                // A building belongs to the tier its required population falls into. For example,
                // a requirement of 1,200 falls into tier 2, "Kleinstadt".
                if (TierFor(UnlockManager.Required(d)) == tier) list.Add(d);
            }
            // Sorted by required population so that the list reads in the order the buildings
            // become available.
            list.Sort((a, b) => UnlockManager.Required(a).CompareTo(UnlockManager.Required(b)));
            return list;
        }

        // — Speichern —
        [Serializable]
        public class State
        {
            /// <summary>
            /// Only the tier index is saved. Grants already paid are not recorded, so restoring a
            /// lower value lets the same grants be paid again.
            /// </summary>
            public int reached;
        }

        public State Capture()
        {
            return new State { reached = Reached };
        }

        public void Restore(State s)
        {
            // A save that has no milestone state leaves the current tier as it is.
            if (s == null) return;
            // The clamp guards against save files from a longer ladder or with a corrupted value.
            Reached = Mathf.Clamp(s.reached, 0, Milestones.Length - 1);
            CityStats.NotifyChanged();
        }
    }
}
