/*
 * Runs quick-play scenarios and spreads periodic work across frames. ScenarioSystem keeps a lazily
 * built static catalogue of scenarios, each with a layout, starting money, a day limit and goals
 * that read live city statistics through closures. Begin picks a scenario, resets the run state,
 * runs its Setup and shows a side panel and an intro dialog. After that, clock hour events smooth
 * a shared congestion value, and clock day events check the loss rule, then the deadline, then the
 * goals; a scenario is won once every goal has held for 30 days, and CaptureId and Restore carry
 * the run state as one pipe-separated string. Ticker calls registered ITickable targets
 * round-robin, grouped by interval, and UiFocus holds a static typing flag.
 */
namespace QuaveLor.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using QuaveLor.Building;
    using QuaveLor.Citizens;
    using QuaveLor.Politics;
    using QuaveLor.Traffic;
    using QuaveLor.UI;
    using QuaveLor.World;
    using UnityEngine;
    using UnityEngine.SceneManagement;
    using UnityEngine.UIElements;

    /// <summary>
    /// Quick-play scenarios. Each sets a budget, a deadline and goals over the
    /// city's own statistics.
    /// </summary>
    public class ScenarioSystem : MonoBehaviour
    {
        // Smoothed hourly from traffic samples and read by the scenario goal.
        private static float congestion;

        /// <summary>
        /// Value is invoked on every read of Met and on every panel refresh, so goals always
        /// reflect the current city rather than a stored snapshot.
        /// </summary>
        public sealed class Goal
        {
            public string Text;
            public Func<float> Value;
            public float Target;
            public bool Below;     // goal is "stay under"
            /// <summary>
            /// Both comparisons include equality, so a congestion of exactly 0.25 against a Below
            /// target of 0.25 counts as met.
            /// </summary>
            public bool Met => Below ? Value() <= Target : Value() >= Target;
            public Func<float, string> Format = v => v.ToString("0");
        }

        /// <summary>
        /// Setup runs once in Begin, FirstDay runs when one day has passed (and again on Restore),
        /// and Lost returns a loss reason or null; Days is counted from startDay.
        /// </summary>
        public sealed class Scenario
        {
            public string Id, Title, Story, Hint;
            public CityGenerator.Layout Layout;
            public int Money;
            public int Days;
            public int Stars;
            public List<Goal> Goals = new List<Goal>();
            public Action Setup;
            public Action FirstDay;
            public Func<string> Lost;
        }

        public static ScenarioSystem Instance { get; private set; }
        public Scenario Active { get; private set; }

        /// <summary>
        /// Clock day on which Begin ran; every elapsed-day figure in the run is Today minus this.
        /// </summary>
        int startDay;
        string result;                 // null, "won" or "lost"
        /// <summary>
        /// Returns the fraction of completed homes within 120 units of heavy industry (an Industrie
        /// category without light density) or a power plant. For example, 40 homes with 6 near a
        /// source give 0.15, which misses the 0.1 target. With no completed homes it returns 0, so
        /// that goal reads as met in an empty city. The cost is homes times sources, paid on every
        /// goal check and panel refresh.
        /// </summary>
        public static float SmogShare()
        {
            int homes = 0, dirty = 0;
            var industry = new List<Vector3>();
            foreach (var b in CityStats.Complete)
            {
                if (b == null || b.Definition == null) continue;
                var d = b.Definition;
                bool heavy = d.category == BuildCategory.Industrie && d.density != Density.Leicht;
                bool plant = d.Role == BuildingRole.Kraftwerk || d.Role == BuildingRole.Gaskraftwerk;
                if (heavy || plant) industry.Add(b.transform.position);
            }

            foreach (var h in CityStats.Homes)
            {
                if (h == null || !h.IsComplete) continue;
                homes++;
                foreach (var i in industry)
                {
                    // Squared distances avoid a square root; the threshold is 14400.
                    if ((i - h.transform.position).sqrMagnitude < 120f * 120f)
                    {
                        dirty++;
                        // Stops at the first nearby source so a home close to several is counted
                        // once.
                        break;
                    }
                }
            }
            return homes == 0 ? 0f : (float)dirty / homes;
        }

        static float Happiness => CitizenSystem.Instance != null ? CitizenSystem.Instance.AverageHappiness : 0f;
        static float Population => CityStats.Population;
        /// <summary>
        /// Looks the economy up on every read and falls back to 0 when none exists.
        /// </summary>
        static float Money => UnityEngine.Object.FindAnyObjectByType<CityEconomy>()?.Money ?? 0;
        static float Balance => UnityEngine.Object.FindAnyObjectByType<CityEconomy>()?.Forecast().Balance ?? 0;

        /// <summary>
        /// Turns a 0–1 fraction into a rounded percentage, e.g. 0.253 gives "25 %".
        /// </summary>
        static string Pct(float v) => $"{v * 100f:0} %";
        static string Euro(float v) => GameSettings.Money(v, false);

        // ---------- catalogue ----------

        static List<Scenario> catalog;
        /// <summary>
        /// Built on first access and then cached for the rest of the process.
        /// </summary>
        public static IReadOnlyList<Scenario> Catalog => catalog ?? (catalog = BuildCatalog());

        static List<Scenario> BuildCatalog()
        {
            // Shared by the smog scenario's FirstDay and its population goal through the closure.
            // It is not saved, so after a restore past day one it is retaken from the population
            // at restore time.
            int startPop = 0;
            return new List<Scenario>
            {
                new Scenario
                {
                    // Happiness is divided by 100 so it shares the 0–1 scale and the Pct format
                    // with the congestion goal.
                    Id = "stau", Title = "Stillstand in Steinfeld", Stars = 1,
                    Story = "Alle wohnen im Westen, alle arbeiten im Osten – und dazwischen nur enge "
                          + "Gassen. Jeden Morgen steht ganz Steinfeld im Stau. Die Bürger sind wütend.",
                    Hint = "Breitere Straßen, Kreisverkehre, Bus und Tram, Arbeitsplätze im Westen, Wohnungen im Osten.",
                    Layout = CityGenerator.Layout.Stau,
                    Money = 180000, Days = 720,
                    Goals =
                    {
                        new Goal { Text = "Stau-Index höchstens 25 %", Value = () => congestion, Target = 0.25f, Below = true, Format = Pct },
                        new Goal { Text = "Zufriedenheit mindestens 60 %", Value = () => Happiness / 100f, Target = 0.6f, Format = Pct },
                    }
                },
                new Scenario
                {
                    Id = "pleite", Title = "Pleitestadt Brückhafen", Stars = 2,
                    Story = "Dein Vorgänger hat Universität, Stadion, Theater und zwei Kliniken "
                          + "gebaut – für 3 000 Einwohner. Die Steuern hat er gesenkt, die Kredite "
                          + "aufgenommen. Die Kasse ist leer.",
                    Hint = "Steuern anpassen, teure Bauten abreißen oder auslasten, Gewerbe ansiedeln, Kredite tilgen.",
                    Layout = CityGenerator.Layout.Pleite,
                    Money = 15000, Days = 1080,
                    Setup = () =>
                    {
                        // Without an economy component the scenario starts with no loans and the
                        // default treasury.
                        var econ = UnityEngine.Object.FindAnyObjectByType<CityEconomy>();
                        if (econ == null) return;
                        // Two loans and a dead treasury, but a fair tax base.
                        econ.TakeLoan(0);
                        // Restore runs after both loans; passing econ.RoadMaintenance back keeps
                        // that setting unchanged.
                        econ.TakeLoan(1);
                        econ.Restore(15000, 5, 5, 5, econ.RoadMaintenance);
                    },
                    Goals =
                    {
                        new Goal { Text = "Kontostand mindestens 150.000 €", Value = () => Money, Target = 150000, Format = Euro },
                        new Goal { Text = "Monatssaldo im Plus", Value = () => Balance, Target = 1, Format = Euro },
                    },
                    Lost = () => Money < -100000 ? "Die Stadt ist zahlungsunfähig. Das Land setzt einen Sparkommissar ein." : null
                },
                new Scenario
                {
                    Id = "smog", Title = "Dicke Luft in Rußheim", Stars = 3,
                    Story = "Rußheim ist mitten um seine Fabriken gewachsen. Schlote qualmen neben "
                          + "Wohnhäusern und der Grundschule, Kinder husten, die Ärzte schlagen Alarm.",
                    Hint = "Industrie verlagern, Parks und Grüngürtel, saubere Energie – aber ohne dass die Jobs verschwinden.",
                    Layout = CityGenerator.Layout.Smog,
                    Money = 220000, Days = 1080,
                    FirstDay = () => startPop = Mathf.RoundToInt(Population),
                    Goals =
                    {
                        new Goal { Text = "Höchstens 10 % der Wohnungen im Industriedunst", Value = SmogShare, Target = 0.1f, Below = true, Format = Pct },
                        new Goal { Text = "Zufriedenheit mindestens 65 %", Value = () => Happiness / 100f, Target = 0.65f, Format = Pct },
                        new Goal { Text = "Mindestens 90 % der Einwohner halten", Value = () => startPop > 0 ? Population / startPop : 1f, Target = 0.9f, Format = Pct },
                    }
                },
            };
        }

        /// <summary>
        /// Linear search; an unknown id gives null, which Begin and Restore treat as "no scenario".
        /// </summary>
        public static Scenario Find(string id)
        {
            foreach (var s in Catalog) if (s.Id == id) return s;
            return null;
        }

        // ---------- run ----------

        void Awake() => Instance = this;

        /// <summary>
        /// Taken from GameClock in Start; if it is missing, Today stays 0 and no hour or day events
        /// arrive.
        /// </summary>
        GameClock clock;
        VisualElement panel, goalList;
        Label timeLabel;
        /// <summary>
        /// -1 means the goals are not all met right now; any miss in OnDay resets it.
        /// </summary>
        int metSince = -1;              // first day all goals were met

        void Start()
        {
            clock = GameClock.Instance;
            if (clock != null)
            {
                clock.DayPassed += OnDay;
                clock.HourPassed += OnHour;
            }
        }

        /// <summary>
        /// Unsubscribes so the clock does not keep calling handlers on a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            if (clock != null)
            {
                clock.DayPassed -= OnDay;
                clock.HourPassed -= OnHour;
            }
        }

        /// <summary>
        /// Truncates fractional elapsed days, so day arithmetic works on whole days.
        /// </summary>
        int Today => clock != null ? (int)clock.ElapsedDays : 0;

        /// <summary>
        /// State is reset before Setup runs, and the panel is built before the intro dialog. The
        /// congestion value is static and is set to 0.4 so the smoothing starts above the 0.25
        /// target and the traffic goal is not met at once.
        /// </summary>
        public void Begin(string id)
        {
            Active = Find(id);
            if (Active == null) return;
            startDay = Today;
            metSince = -1;
            result = null;
            congestion = 0.4f;
            Active.Setup?.Invoke();
            BuildPanel();
            Intro();
        }

        /// <summary>
        /// Reused buffer, cleared each hour before the traffic system fills it.
        /// </summary>
        readonly List<(Vector3, float)> samples = new List<(Vector3, float)>();

        // Sampled on the hour so every scenario is measured the same way.
        void OnHour()
        {
            if (Active == null) return;
            var traffic = UnityEngine.Object.FindAnyObjectByType<TrafficSystem>();
            if (traffic == null) return;

            samples.Clear();
            traffic.CollectCongestion(samples);
            // With fewer than five samples the previous smoothed value stays unchanged.
            if (samples.Count < 5) return;

            // Each hour moves the value 8 % of the way toward the hourly mean; from 0.4 with a
            // mean of 0.2 it becomes 0.384.
            float sum = 0;
            foreach (var (_, c) in samples) sum += c;
            // Heavy smoothing so the goal reads city-wide, not per pocket.
            congestion = Mathf.Lerp(congestion, sum / samples.Count, 0.08f);
        }

        void OnDay()
        {
            if (Active == null) return;

            // Fires only on the day exactly one day after the start; for the smog scenario this
            // records the starting population.
            if (Today - startDay == 1) Active.FirstDay?.Invoke();

            // Refreshes before the result check, so goal values keep updating after a win or loss
            // in free play.
            RefreshPanel();
            if (result != null) return;

            string loss = Active.Lost?.Invoke();
            // The Lost rule takes precedence over the deadline. The deadline trips when elapsed
            // days exceed Days, so with 720 days the loss comes when 721 have passed.
            if (loss == null && Today - startDay > Active.Days) loss = "Die Frist ist abgelaufen.";
            if (loss != null)
            {
                Finish(false, loss);
                return;
            }

            bool all = true;
            // Evaluates every goal, even after one fails.
            foreach (var g in Active.Goals) all &= g.Met;

            if (!all)
            {
                metSince = -1;
                return;
            }

            if (metSince < 0) metSince = Today;
            // If all goals are first met on day 100, the win comes on day 130. Because the
            // deadline is checked earlier, a streak still running when time expires ends in a
            // loss.
            if (Today - metSince >= 30)
                Finish(true, "Alle Ziele waren einen Monat lang erfüllt.");
        }

        /// <summary>
        /// Setting result makes later OnDay calls skip all win and loss checks. The media report
        /// carries a positive or negative 0.3 depending on the outcome.
        /// </summary>
        void Finish(bool won, string reason)
        {
            result = won ? "won" : "lost";
            MediaSystem.Instance?.Report(won ? "Geschafft: " + Active.Title : "Gescheitert: " + Active.Title,
                reason, won ? 0.3f : -0.3f, false);
            Dialog(won ? "Szenario geschafft!" : "Szenario gescheitert", reason + (won
                ? "\nDie Stadt dankt dir. Du kannst frei weiterspielen."
                : ""), won);
            RefreshPanel();
        }

        // ---------- panel ----------

        VisualElement Root()
        {
            // Prefers a UIDocument on this object and otherwise takes any in the scene; with none,
            // the panel and dialogs are skipped.
            var doc = GetComponent<UIDocument>() ?? UnityEngine.Object.FindAnyObjectByType<UIDocument>();
            return doc != null ? doc.rootVisualElement : null;
        }

        void BuildPanel()
        {
            var root = Root();
            if (root == null) return;
            // Removes any earlier panel so repeated Begin or Restore calls do not stack panels.
            panel?.RemoveFromHierarchy();

            panel = new VisualElement { name = "Szenario" };
            UiKit.Window(panel);
            panel.style.position = Position.Absolute;
            panel.style.right = 16;
            panel.style.top = 76;
            panel.style.width = 300;
            panel.style.paddingLeft = 14; panel.style.paddingRight = 14;
            panel.style.paddingTop = 10; panel.style.paddingBottom = 10;

            var title = new Label(GameSettings.T(Active.Title));
            title.style.unityFontStyleAndWeight = FontStyle.Bold;
            title.style.fontSize = 15;
            title.style.color = new Color(0.98f, 0.78f, 0.32f);
            panel.Add(title);

            timeLabel = new Label();
            timeLabel.style.fontSize = 12;
            timeLabel.style.color = new Color(0.7f, 0.74f, 0.8f);
            panel.Add(timeLabel);

            goalList = new VisualElement();
            goalList.style.marginTop = 6;
            panel.Add(goalList);

            root.Add(panel);
            RefreshPanel();
        }

        void RefreshPanel()
        {
            if (panel == null || Active == null) return;
            // Clamped at 0 so the label never shows negative days after the deadline.
            int left = Mathf.Max(0, Active.Days - (Today - startDay));
            // Priority: the final result first, then the 30-day hold countdown, then the days
            // left.
            timeLabel.text = result == "won" ? GameSettings.T("Geschafft – freies Spiel")
                : result == "lost" ? GameSettings.T("Gescheitert – freies Spiel")
                : metSince >= 0 ? string.Format(GameSettings.T("Alle Ziele erfüllt – noch {0} Tage halten"), Mathf.Max(0, 30 - (Today - metSince)))
                : string.Format(GameSettings.T("Noch {0} Tage"), left);

            // Rows are rebuilt from scratch on each refresh rather than updated in place.
            goalList.Clear();
            foreach (var g in Active.Goals)
            {
                var row = new VisualElement();
                row.style.flexDirection = FlexDirection.Row;
                row.style.marginTop = 3;

                bool met = g.Met;
                var mark = new Label(met ? "✓" : "•");
                mark.style.width = 16;
                mark.style.color = met ? new Color(0.45f, 0.85f, 0.5f) : new Color(0.95f, 0.55f, 0.4f);
                row.Add(mark);

                // Calls Value again after Met, so each goal is computed twice per refresh.
                var t = new Label(GameSettings.T(g.Text) + "  (" + g.Format(g.Value()) + ")");
                t.style.flexShrink = 1;
                t.style.whiteSpace = WhiteSpace.Normal;
                t.style.fontSize = 12;
                t.style.color = met ? Color.white : new Color(0.85f, 0.87f, 0.9f);
                row.Add(t);

                goalList.Add(row);
            }
        }

        void Intro()
        {
            Dialog(Active.Title, Active.Story + "\n\n" + GameSettings.T("Tipp") + ": " + Active.Hint, true, true);
        }

        /// <summary>
        /// Builds a dimmed full-screen overlay with the blocks-input class; every button removes
        /// the overlay before running its action.
        /// </summary>
        void Dialog(string title, string text, bool good, bool intro = false)
        {
            var root = Root();
            if (root == null) return;
            var overlay = new VisualElement();
            overlay.AddToClassList("blocks-input");
            overlay.style.position = Position.Absolute;
            overlay.style.left = overlay.style.right = overlay.style.top = overlay.style.bottom = 0;
            overlay.style.backgroundColor = new Color(0, 0, 0, 0.5f);
            overlay.style.alignItems = Align.Center;
            overlay.style.justifyContent = Justify.Center;

            var card = new VisualElement();
            UiKit.Window(card);
            card.style.width = 520;
            card.style.paddingLeft = 24; card.style.paddingRight = 24;
            card.style.paddingTop = 20; card.style.paddingBottom = 20;

            var head = new Label(GameSettings.T(title));
            head.style.fontSize = 22;
            head.style.unityFontStyleAndWeight = FontStyle.Bold;
            head.style.color = good ? new Color(0.98f, 0.78f, 0.32f) : new Color(0.95f, 0.45f, 0.4f);
            card.Add(head);

            var body = new Label(GameSettings.T(text));
            body.style.whiteSpace = WhiteSpace.Normal;
            body.style.marginTop = 10;
            body.style.fontSize = 14;
            body.style.color = new Color(0.88f, 0.9f, 0.93f);
            card.Add(body);

            if (intro)
            {
                // Integer division by 360 gives whole years: 720 days show as 2, and 1080 as 3.
                var goals = new Label(GameSettings.T("Ziele") + ":\n• " + string.Join("\n• ", Active.Goals.ConvertAll(g => GameSettings.T(g.Text))) +
                    "\n" + string.Format(GameSettings.T("Zeit: {0} Jahre"), Active.Days / 360));
                goals.style.whiteSpace = WhiteSpace.Normal;
                goals.style.marginTop = 10;
                goals.style.color = Color.white;
                card.Add(goals);
            }

            var buttons = new VisualElement();
            buttons.style.flexDirection = FlexDirection.Row;
            buttons.style.justifyContent = Justify.FlexEnd;
            buttons.style.marginTop = 16;

            // Local helper that closes over the overlay and the button row.
            Button btn(string label, Action a)
            {
                var b = new Button(() => { overlay.RemoveFromHierarchy(); a?.Invoke(); })
                { text = GameSettings.T(label) };
                b.style.height = 36; b.style.paddingLeft = 16; b.style.paddingRight = 16; b.style.marginLeft = 8;
                buttons.Add(b);
                return b;
            }

            if (intro) btn("Los geht's", null);
            else
            {
                // Offered only after a loss; it records the scenario id for GameStart and reloads
                // the city scene.
                if (!good) btn("Neu versuchen", () => { GameStart.Requested = GameStart.Mode.Scenario; GameStart.ScenarioId = Active.Id; SceneManager.LoadScene("Stadt"); });
                btn("Hauptmenü", () => SceneManager.LoadScene("Hauptmenue"));
                btn("Weiterspielen", null);
            }
            card.Add(buttons);

            overlay.Add(card);
            root.Add(overlay);
        }

        /// <summary>
        /// Produces, for example, "stau|12|-1||0.253"; an empty field means no result, and the
        /// invariant culture keeps the decimal point stable across locales.
        /// </summary>
        public string CaptureId() => Active == null ? null
            : $"{Active.Id}|{startDay}|{metSince}|{result ?? ""}|{congestion.ToString("0.000", CultureInfo.InvariantCulture)}";

        /// <summary>
        /// Fields are read by position, and fields missing from a shorter string keep their current
        /// values. A present but unparsable number leaves 0, because TryParse writes 0 on failure.
        /// Neither Setup nor the intro dialog runs here.
        /// </summary>
        public void Restore(string s)
        {
            if (string.IsNullOrEmpty(s)) return;
            var p = s.Split('|');
            Active = Find(p[0]);
            if (Active == null) return;
            if (p.Length > 1) int.TryParse(p[1], out startDay);
            if (p.Length > 2) int.TryParse(p[2], out metSince);
            result = p.Length > 3 && p[3] != "" ? p[3] : null;
            if (p.Length > 4) float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out congestion);
            // Re-runs FirstDay once a day has passed, so the smog starting population is taken
            // from the population at restore time.
            if (Today - startDay >= 1) Active.FirstDay?.Invoke();
            BuildPanel();
        }
    }
}

namespace QuaveLor.Core
{
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Distributes periodic work across frames. Targets that share an interval
    /// are grouped under one shared tick and spread evenly over it.
    /// </summary>
    public class Ticker : MonoBehaviour
    {
        /// <summary>
        /// Created on first Register by Ensure.
        /// </summary>
        static Ticker instance;
        /// <summary>
        /// Static, so registrations survive scene loads together with the persistent host object.
        /// </summary>
        readonly static List<Group> groups = new List<Group>();

        sealed class Entry
        {
            public ITickable Target;
            public float Last;
        }

        sealed class Group
        {
            public float Interval;
            /// <summary>
            /// Next entry to tick; the group works through its entries round-robin.
            /// </summary>
            public int Cursor;
            /// <summary>
            /// Fractional ticks owed, carried from frame to frame.
            /// </summary>
            public float Carry;
            public readonly List<Entry> Entries = new List<Entry>();
            /// <summary>
            /// Used for duplicate checks and Unregister, while Entries holds the tick order.
            /// </summary>
            public readonly Dictionary<ITickable, Entry> Lookup = new Dictionary<ITickable, Entry>();
        }

        // ---------- API ----------

        public static void Register(ITickable target, float interval)
        {
            // Ignored outside play mode.
            if (target == null || !Application.isPlaying) return;
            Ensure();

            // Groups are matched approximately, and a new group's interval is clamped to at least
            // 0.01 seconds.
            var group = groups.Find(g => Mathf.Approximately(g.Interval, interval));
            if (group == null)
            {
                group = new Group { Interval = Mathf.Max(0.01f, interval) };
                groups.Add(group);
            }

            // A repeat registration in the same group is ignored; the same target with another
            // interval joins a second group.
            if (group.Lookup.ContainsKey(target)) return;

            // Starting Last at the current time makes the first delta measure from registration.
            var entry = new Entry { Target = target, Last = Time.time };
            group.Lookup[target] = entry;
            group.Entries.Add(entry);
        }

        public static void Unregister(ITickable target)
        {
            if (target == null) return;
            foreach (var group in groups)
            {
                if (group.Lookup.TryGetValue(target, out var entry))
                {
                    group.Lookup.Remove(target);
                    // Only nulls the target; Update removes the entry from the list when the
                    // cursor reaches it.
                    entry.Target = null;
                }
            }
        }

        static void Ensure()
        {
            if (instance != null) return;
            // Hidden and kept across scene loads.
            var go = new GameObject("Taktgeber") { hideFlags = HideFlags.HideInHierarchy };
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Ticker>();
        }

        // ---------- dispatch ----------

        void Update()
        {
            float now = Time.time;

            foreach (var group in groups)
            {
                int n = group.Entries.Count;
                if (n == 0) continue;

                // With n entries due every Interval, ticks accrue at n / Interval per second. For
                // example, 10 entries at a 2 s interval add 0.08 per 16 ms frame, which gives one
                // tick about every 12.5 frames.
                group.Carry += n * Time.deltaTime / group.Interval;
                // Capped at n per frame so no entry ticks twice in one frame; the remainder stays
                // in Carry for later frames.
                int due = Mathf.Min(n, Mathf.FloorToInt(group.Carry));
                group.Carry -= due;

                for (int i = 0; i < due; i++)
                {
                    // Wraps around, and also covers a list that has shrunk.
                    if (group.Cursor >= group.Entries.Count) group.Cursor = 0;

                    var entry = group.Entries[group.Cursor];
                    // Drops unregistered targets and destroyed Unity objects, which compare equal
                    // to null. The last entry is swapped into this slot without advancing the
                    // cursor, so it ticks next; each removal uses up one of the due ticks.
                    if (entry.Target == null || (entry.Target is UnityEngine.Object uo && uo == null))
                    {
                        if (entry.Target != null) group.Lookup.Remove(entry.Target);
                        int last = group.Entries.Count - 1;
                        group.Entries[group.Cursor] = group.Entries[last];
                        group.Entries.RemoveAt(last);
                        if (group.Entries.Count == 0) break;
                        continue;
                    }

                    // The real time since this entry last ran, roughly Interval.
                    float delta = now - entry.Last;
                    entry.Last = now;
                    entry.Target.Tick(delta);
                    group.Cursor++;
                }
            }
        }
    }

    /// <summary>Shared flag so city shortcuts don't fire while a text box has focus.</summary>
    public static class UiFocus
    {
        /// <summary>
        /// A single global flag that other code sets and reads.
        /// </summary>
        public static bool IsTyping { get; set; }
    }
}
