/*
 * Turns game events into newspaper headlines and short-lived scandals, and keeps the mayor's
 * approval as a value between 0 and 100. Start subscribes to clock, building, council, election,
 * culture and research events. Every handler goes through Report, which puts the headline first in
 * the list, moves approval by four times the tone, and raises the Message and Changed events.
 * OnMonth pulls approval toward average citizen happiness, writes headlines about the budget,
 * mood, crime and population, and may open one scandal. OnDay forces an answer on overdue scandals
 * and counts answered ones down once a week. Capture and Restore copy the state to and from
 * serializable classes.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.World;
using UnityEngine;

namespace QuaveLor.Politics
{
    /// <summary>
    /// "QuaveLor Kurier": erfundene, aber nachvollziehbare Schlagzeilen auf Basis der
    /// Spielzahlen (Umfrage als Stimmung, Zustimmungsbarometer für Änderungen, Skandale).
    /// Hält auch die Zustimmung des Bürgermeisters.
    /// </summary>
    public class MediaSystem : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this to whichever instance woke last. The static VoteBonus reads it and gives
        /// 0 when it is null.
        /// </summary>
        public static MediaSystem Instance { get; private set; }
        public const string Paper = "QuaveLor Kurier";
        /// <summary>
        /// Respond charges this for Response.Untersuchung, but only after CanAfford has passed.
        /// </summary>
        public const int InvestigationCost = 25000;

        /// <summary>
        /// Newest first. Report keeps at most 40 entries.
        /// </summary>
        public IReadOnlyList<Headline> Headlines => headlines;
        /// <summary>
        /// TryScandal will not open another scandal while two are in this list. OnDay removes a
        /// scandal once it is answered and its weeks have run out.
        /// </summary>
        public IReadOnlyList<Scandal> Scandals => scandals;
        /// <summary>
        /// The payload is the paper's name followed by the headline title. It fires only for
        /// reports where toast is true.
        /// </summary>
        public event Action<string> Message;
        public event Action Changed;

        /// <summary>Stimmenbonus für den Bürgermeister.</summary>
        public static float VoteBonus => Instance != null ? (Instance.Approval - 50f) * 0.2f : 0f;
        /// <summary>
        /// Starts at 55. With VoteBonus, 50 gives no bonus, 100 gives +10 and 0 gives −10.
        /// </summary>
        public float Approval { get; private set; } = 55f;

        private readonly List<Headline> headlines = new List<Headline>();
        private readonly List<Scandal> scandals = new List<Scandal>();
        /// <summary>
        /// Landmark roles that already have an opening headline, so each role is announced once.
        /// Start seeds it with roles that already have a building.
        /// </summary>
        private readonly HashSet<BuildingRole> reported = new HashSet<BuildingRole>();
        /// <summary>
        /// AddCandidate skips ids in this set. TryScandal adds the id it opens, and OnMonth empties
        /// the set as soon as TryScandal returns.
        /// </summary>
        private readonly HashSet<string> recentScandals = new HashSet<string>();
        private GameClock clock;
        private CityEconomy economy;
        /// <summary>
        /// The highest population milestone already announced. Only a higher value from Milestone
        /// triggers a headline.
        /// </summary>
        private int lastPopulationMark;
        /// <summary>
        /// Counts OnDay calls since this component started and is not part of State. Weekly scandal
        /// steps happen on every seventh call.
        /// </summary>
        private int dayCounter;
        /// <summary>
        /// −1 means no month has been seen yet, so the first OnMonth skips the month-to-month mood
        /// comparison.
        /// </summary>
        private float lastHappiness = -1f;

        /// <summary>
        /// Roles whose first building gets an "Eröffnet" headline from OnBuildingsChanged.
        /// </summary>
        private static readonly BuildingRole[] Landmarks =
        {
            BuildingRole.Krankenhaus, BuildingRole.Universitaet, BuildingRole.Flughafen,
            BuildingRole.Theater, BuildingRole.Museum, BuildingRole.Forschungsinstitut,
            BuildingRole.Containerhafen, BuildingRole.Bahnhof, BuildingRole.Klaerwerk,
            BuildingRole.Bankenturm,
        };

        private void Awake() => Instance = this;

        /// <summary>
        /// Start runs after the scene's Awake calls, so other systems' Instance values are set by
        /// now. Any system still null is simply not subscribed.
        /// </summary>
        private void Start()
        {
            clock = GameClock.Instance;
            economy = FindAnyObjectByType<CityEconomy>();
            if (clock != null)
            {
                clock.DayPassed += OnDay;
                clock.MonthPassed += OnMonth;
            }
            CityStats.Changed += OnBuildingsChanged;
            var council = CouncilSystem.Instance; if (council != null) council.Voted += OnVoted;
            var politics = PoliticsSystem.Instance; if (politics != null) politics.ElectionHeld += OnElection;
            // Culture and research messages become headlines without a toast. Their tones of 0.15
            // and 0.25 raise approval by 0.6 and 1.0.
            var culture = CultureSystem.Instance; if (culture != null) culture.Message += m => Report("Kultur", m, 0.15f, false);
            var research = ResearchSystem.Instance; if (research != null) research.Message += m => Report("Wissenschaft", m, 0.25f, false);
            // Seeds the milestone so that an existing city is not congratulated on marks it has
            // already passed.
            lastPopulationMark = Milestone(CityStats.Population);
            foreach (var role in Landmarks)
                if (CityStats.WithRole(role).Count > 0) reported.Add(role);
        }

        private void OnDestroy()
        {
            if (clock != null) { clock.DayPassed -= OnDay; clock.MonthPassed -= OnMonth; }
            CityStats.Changed -= OnBuildingsChanged;
            if (CouncilSystem.Instance != null) CouncilSystem.Instance.Voted -= OnVoted;
            if (PoliticsSystem.Instance != null) PoliticsSystem.Instance.ElectionHeld -= OnElection;
        }

        /// <summary>
        /// Zero-padded day.month.year, e.g. day 3 of month 7 gives "03.07." plus the year. It is
        /// empty without a clock.
        /// </summary>
        private string Today => clock != null ? $"{clock.Day:00}.{clock.Month:00}.{clock.Year}" : "";

        /// <summary>
        /// The stored Tone is clamped to −1..1, but approval uses the raw tone times 4. For
        /// example, 0.5 gives +2 and −0.6 gives −2.4.
        /// </summary>
        public void Report(string title, string text, float tone, bool toast = true)
        {
            headlines.Insert(0, new Headline { Date = Today, Title = title, Text = text, Tone = Mathf.Clamp(tone, -1f, 1f) });
            // The 41st entry pushes out the oldest, which is the last in the list.
            if (headlines.Count > 40) headlines.RemoveAt(headlines.Count - 1);
            AddApproval(tone * 4f);
            if (toast) Message?.Invoke(Paper + ": " + title);
            Changed?.Invoke();
        }
        public void AddApproval(float delta) => Approval = Mathf.Clamp(Approval + delta, 0f, 100f);

        public sealed class Headline { public string Date, Title, Text; public float Tone; }

        /// <summary>
        /// Deadline is measured in clock ElapsedDays. WeeksLeft counts the weekly approval
        /// penalties still to come after the scandal is answered.
        /// </summary>
        public sealed class Scandal
        {
            public string Id, Title, Text;
            public float Severity;
            public double Deadline;
            public int WeeksLeft;
            public bool Answered;
        }

        /// <summary>
        /// Aussitzen is also what OnDay applies when a scandal's deadline passes without an answer.
        /// </summary>
        public enum Response { Entschuldigen, Untersuchung, Aussitzen }

        /// <summary>
        /// Looks at every landmark role not yet reported. The role is marked before the headline,
        /// so later change events skip it. The name falls back to the enum name when there is no
        /// Definition.
        /// </summary>
        private void OnBuildingsChanged()
        {
            foreach (var role in Landmarks)
            {
                if (reported.Contains(role)) continue;
                var b = CityStats.First(role);
                if (b == null) continue;
                reported.Add(role);
                string nm = b.Definition != null ? b.Definition.displayName : role.ToString();
                Report($"Eröffnet: {nm}", $"Mit dem neuen Bau „{nm}“ bekommt die Stadt etwas, worauf viele lange gewartet haben. Der Bürgermeister durchschnitt das Band.", 0.5f);
            }
        }

        /// <summary>
        /// A passed motion gives tone 0.05, which is +0.2 approval. A failed one gives −0.15, which
        /// is −0.6. Neither shows a toast.
        /// </summary>
        private void OnVoted(string title, int yes, int no, bool passed) =>
            Report(passed ? "Stadtrat beschließt: " + title : "Stadtrat stoppt: " + title,
                $"Mit {yes} zu {no} Stimmen {(passed ? "hat der Rat zugestimmt" : "fiel die Vorlage durch")}.",
                passed ? 0.05f : -0.15f, false);

        /// <summary>
        /// Results are fractions keyed by party id, and only the OwnList entry is read. A missing
        /// key gives 0. A value of 0.42 is printed as "42 %".
        /// </summary>
        private void OnElection(Dictionary<string, float> results, bool won)
        {
            results.TryGetValue(PartySystem.OwnList, out float own);
            Report(won ? "Bürgermeister im Amt bestätigt" : "Machtwechsel im Rathaus",
                won ? $"Mit {own * 100f:0} % gewinnt die Bürgerliste die Kommunalwahl."
                    : $"Nur {own * 100f:0} % – die Bürgerliste verliert die Wahl.",
                won ? 0.4f : -0.4f);
        }

        /// <summary>
        /// Returns the highest mark not above the population, or 0 below 1000. For example, 27,300
        /// gives 25,000.
        /// </summary>
        private static int Milestone(int population)
        {
            int[] marks = { 1000, 5000, 10000, 25000, 50000, 100000, 250000 };
            int best = 0;
            foreach (int m in marks) if (population >= m) best = m;
            return best;
        }

        /// <summary>
        /// Approval moves 12 % of the way toward happiness. Approval 55 and happiness 80 gives 58.
        /// Without citizens, the value 60 is used.
        /// </summary>
        private void OnMonth()
        {
            var all = CitizenSystem.Instance;
            float happiness = all != null && all.All.Count > 0 ? all.AverageHappiness : 60f;
            Approval = Mathf.Clamp(Mathf.Lerp(Approval, happiness, 0.12f), 0f, 100f);

            // Only a deficit below −20,000 shows a toast. A surplus above 40,000 is reported
            // silently. Anything in between gives no headline.
            if (economy != null)
            {
                int bal = economy.LastMonth.Balance;
                if (bal < -20000)
                    Report("Stadtkasse tief im Minus", $"Im letzten Monat fehlten {GameSettings.Money(-bal)}. Die Opposition spricht von „Misswirtschaft“.", -0.5f);
                else if (bal > 40000)
                    Report("Satter Überschuss im Haushalt", $"Die Stadt hat {GameSettings.Money(bal)} mehr eingenommen als ausgegeben.", 0.3f, false);
            }
            // Needs a previous month and more than 50 citizens. A change of more than 4 points
            // either way makes a headline.
            if (lastHappiness >= 0f && all != null && all.All.Count > 50)
            {
                if (happiness - lastHappiness > 4f)
                    Report("Die Stimmung steigt", $"Laut Umfrage sind die Bürger zufriedener als im Vormonat ({happiness:0} %).", 0.3f, false);
                else if (lastHappiness - happiness > 4f)
                    Report("Unmut wächst", $"Die Zufriedenheit sinkt auf {happiness:0} %. Woran es hapert, sagen die Leute auf der Straße deutlich.", -0.3f);
            }
            // Updated even when the fallback of 60 was used, so the next month compares against
            // that value.
            lastHappiness = happiness;
            var crime = FindAnyObjectByType<CrimeSystem>();
            // Reported every month while the city has over 500 people and the index is above 12,
            // with tone −0.4 each time.
            if (crime != null && CityStats.Population > 500 && crime.CrimeIndex > 12f)
                Report("Kriminalität auf Rekordniveau", $"Einbrüche und Überfälle häufen sich (Index {crime.CrimeIndex:0}). Anwohner fordern mehr Polizei.", -0.4f);

            int mark = Milestone(CityStats.Population);
            // Only the highest mark crossed is announced. A jump from 4,000 to 12,000 gives only
            // the 10,000 headline.
            if (mark > lastPopulationMark)
            {
                lastPopulationMark = mark;
                Report($"{mark:N0} Einwohner!", $"QuaveLor wächst: Die Stadt hat die Marke von {mark:N0} Einwohnern überschritten.", 0.4f);
            }
            // The ids TryScandal added to recentScandals are cleared right after this call.
            TryScandal();
            recentScandals.Clear();
            Changed?.Invoke();
        }

        /// <summary>
        /// The loop runs backwards so RemoveAt does not skip entries. If an overdue scandal is
        /// answered on a weekly day, its countdown starts in the same pass. Each answered scandal
        /// costs 1.2 approval per remaining week and is removed at zero.
        /// </summary>
        private void OnDay()
        {
            double now = clock != null ? clock.ElapsedDays : 0;
            dayCounter++;
            bool weekly = dayCounter % 7 == 0;
            for (int i = scandals.Count - 1; i >= 0; i--)
            {
                var s = scandals[i];
                if (!s.Answered && now >= s.Deadline) Respond(s, Response.Aussitzen);
                if (s.Answered && weekly)
                {
                    if (s.WeeksLeft > 0) { s.WeeksLeft--; AddApproval(-1.2f); }
                    if (s.WeeksLeft <= 0) scandals.RemoveAt(i);
                }
            }
        }

        // --- Skandale ---------------------------------------------------

        private void TryScandal()
        {
            // Never more than two open scandals, and none while the population is under 300.
            if (scandals.Count >= 2 || CityStats.Population < 300) return;
            var candidates = new List<(string id, string title, string text, float severity, float chance)>();
            if (economy != null && economy.Money < 0)
                AddCandidate("schulden", "Stadt pleite? Kassensturz im Rathaus",
                   "Die Stadtkasse ist leer. Wofür wurde das Geld ausgegeben, fragen Opposition und Steuerzahlerbund.", 10f, 0.35f);
            // Example: with 40 homes, 7 without power is more than the 6 allowed by the 15 %
            // limit, so the blackout scandal becomes a candidate.
            var utils = FindAnyObjectByType<Utilities.UtilityNetwork>();
            if (utils != null)
            {
                int homes = 0, unpowered = 0;
                foreach (var h in CityStats.Homes) { homes++; if (!utils.IsPowered(h)) unpowered++; }
                if (homes > 20 && unpowered > homes * 0.15f)
                    AddCandidate("stromausfall", "Stadt im Dunkeln", $"In {unpowered} Häusern bleibt der Strom weg. „Das Rathaus hat das Netz verschlafen“, schimpft ein Anwohner.", 9f, 0.4f);
            }
            if (CampaignSystem.Instance != null && CampaignSystem.Instance.BrokenPromise != null)
                AddCandidate("wortbruch", "Wortbruch! Wahlversprechen gebrochen",
                   "Im Wahlkampf versprach der Bürgermeister „" + CampaignSystem.Instance.BrokenPromise + "“. Passiert ist nichts.", 12f, 0.8f);
            if (CampaignSystem.Instance != null && CampaignSystem.Instance.UsedCityMoney)
                AddCandidate("steuergeld", "Wahlkampf mit Steuergeld?", "Interne Unterlagen legen nahe, dass Plakate aus der Stadtkasse bezahlt wurden.", 14f, 0.5f);
            // Standard-Skandale (können immer mal auftauchen)
            AddCandidate("dienstwagen", "Dienstwagen-Affäre", "Der Bürgermeister soll den Dienstwagen für den Familienurlaub genutzt haben.", 6f, 0.05f);
            AddCandidate("filz", "Filz-Vorwurf bei Bauauftrag", "Ein Auftrag ging an eine Firma aus dem Bekanntenkreis des Bürgermeisters – ohne Ausschreibung.", 8f, 0.05f);
            AddCandidate("baukosten", "Baukosten explodiert", "Das jüngste Großprojekt wird deutlich teurer als geplant. Wer hat da gerechnet?", 7f, 0.04f);

            // Candidates roll in the order they were added, each against its own chance. The first
            // success wins and the loop breaks, so at most one scandal opens per month.
            foreach (var c in candidates)
            {
                if (UnityEngine.Random.value >= c.chance) continue;
                var s = new Scandal
                {
                    Id = c.id, Title = c.title, Text = c.text, Severity = c.severity,
                    Deadline = (clock != null ? clock.ElapsedDays : 0) + 7, WeeksLeft = 4,
                };
                scandals.Add(s);
                recentScandals.Add(c.id);
                Report("SKANDAL: " + c.title, c.text, -0.6f);
                // Adds to the −2.4 from the report's tone. A broken promise with severity 12
                // therefore costs 14.4 approval before clamping.
                AddApproval(-c.severity);
                // CampaignSystem.Instance is not null here, because these ids only become
                // candidates when it exists.
                if (c.id == "wortbruch") CampaignSystem.Instance.ForgetBrokenPromise();
                if (c.id == "steuergeld") CampaignSystem.Instance.ForgetCityMoney();
                break;
            }

            // A local function that closes over candidates and drops ids found in recentScandals.
            void AddCandidate(string id, string title, string text, float severity, float chance)
            { if (!recentScandals.Contains(id)) candidates.Add((id, title, text, severity, chance)); }
        }

        /// <summary>
        /// Returns null for null or already answered scandals. Otherwise it returns the message for
        /// the player. Answered is set first, and the investigation path resets it when money is
        /// short, so the player can answer again.
        /// </summary>
        public string Respond(Scandal s, Response response)
        {
            if (s == null || s.Answered) return null;
            s.Answered = true;
            string result;
            switch (response)
            {
                case Response.Entschuldigen:
                    AddApproval(-2f);
                    s.WeeksLeft = 1;
                    result = "Sie entschuldigen sich öffentlich. Das tut kurz weh, aber die Geschichte ist bald vom Tisch.";
                    Report("Bürgermeister entschuldigt sich", $"Zu „{s.Title}“: „Das war ein Fehler. Es tut mir leid.“", 0.1f, false);
                    break;
                case Response.Untersuchung:
                    if (economy != null && !economy.CanAfford(InvestigationCost))
                    { s.Answered = false; return "Für eine unabhängige Untersuchung fehlt das Geld."; }
                    // Without an economy, the investigation costs nothing.
                    economy?.Add(-InvestigationCost);
                    if (UnityEngine.Random.value < 0.65f)
                    {
                        // Severity 12 gives +8.4, plus +2 from the report's tone. WeeksLeft 0
                        // removes the scandal on the next weekly step with no penalty.
                        AddApproval(s.Severity * 0.7f);
                        s.WeeksLeft = 0;
                        result = "Die Untersuchung entlastet Sie – die Vorwürfe sind haltlos.";
                        Report("Vorwürfe ausgeräumt", $"Eine unabhängige Untersuchung zu „{s.Title}“ entlastet den Bürgermeister.", 0.5f);
                    }
                    else
                    {
                        // A failed investigation costs −5 now and −2 from the report. WeeksLeft 3
                        // adds up to 3.6 more through OnDay.
                        AddApproval(-5f);
                        s.WeeksLeft = 3;
                        result = "Die Untersuchung bestätigt Teile der Vorwürfe. Das wird teuer fürs Ansehen.";
                        Report("Untersuchung belastet Rathaus", $"Zu „{s.Title}“: Der Bericht bestätigt Teile der Vorwürfe.", -0.5f);
                    }
                    break;
                // Staying silent gives four weekly penalties, 4.8 in total. In 30 % of cases a
                // silent headline takes a further 1.6.
                default:
                    s.WeeksLeft = 4;
                    result = "Sie schweigen. Die Zeitung bleibt dran – wochenlang.";
                    if (UnityEngine.Random.value < 0.3f)
                        Report("Rathaus schweigt", $"Auch nach einer Woche keine Stellungnahme zu „{s.Title}“.", -0.4f, false);
                    break;
            }
            Changed?.Invoke();
            return result;
        }

        [Serializable]
        public class HeadlineState { public string date, title, text; public float tone; }
        [Serializable]
        public class ScandalState { public string id, title, text; public float severity; public double deadline; public int weeks; public bool answered; }
        /// <summary>
        /// Saves the approval, the announced milestone, the headlines, the scandals and the
        /// reported roles as ints. It does not save dayCounter, lastHappiness or recentScandals.
        /// </summary>
        [Serializable]
        public class State
        {
            public float approval = 55f;
            public int populationMark;
            public List<HeadlineState> headlines = new List<HeadlineState>();
            public List<ScandalState> scandals = new List<ScandalState>();
            public List<int> reported = new List<int>();
        }

        public State Capture()
        {
            var s = new State { approval = Approval, populationMark = lastPopulationMark };
            foreach (var h in headlines) s.headlines.Add(new HeadlineState { date = h.Date, title = h.Title, text = h.Text, tone = h.Tone });
            foreach (var sc in scandals)
                s.scandals.Add(new ScandalState { id = sc.Id, title = sc.Title, text = sc.Text, severity = sc.Severity, deadline = sc.Deadline, weeks = sc.WeeksLeft, answered = sc.Answered });
            foreach (var r in reported) s.reported.Add((int)r);
            return s;
        }

        /// <summary>
        /// A null state is ignored. Otherwise the lists are cleared and rebuilt, and reported roles
        /// are cast back from their int values.
        /// </summary>
        public void Restore(State s)
        {
            if (s == null) return;
            Approval = s.approval;
            lastPopulationMark = s.populationMark;
            headlines.Clear(); scandals.Clear(); reported.Clear();
            foreach (var h in s.headlines) headlines.Add(new Headline { Date = h.date, Title = h.title, Text = h.text, Tone = h.tone });
            foreach (var sc in s.scandals) scandals.Add(new Scandal { Id = sc.id, Title = sc.title, Text = sc.text, Severity = sc.severity, Deadline = sc.deadline, WeeksLeft = sc.weeks, Answered = sc.answered });
            foreach (var r in s.reported) reported.Add((BuildingRole)r);
            Changed?.Invoke();
        }
    }
}
