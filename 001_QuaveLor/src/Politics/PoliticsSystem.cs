/*
 * Runs the city's politics as a Unity component driven by the game clock. It keeps a set of active
 * policy ids with their monthly costs and per-group happiness effects, and holds monthly polls and
 * elections. It also manages at most one demonstration at a time in front of the town hall. Daily
 * ticks refresh group averages and start, advance or end the demonstration. Monthly ticks poll
 * adult citizens, hold the election once its month index is reached or let the ruling party change
 * one law while the player is out of office, and prune expired temporary happiness modifiers,
 * which EffectFor adds on top of policy effects. Capture and Restore carry the policies, the
 * election month and the ousted state for save games.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Traffic;
using UnityEngine;

namespace QuaveLor.Politics
{
    /// <summary>
    /// Die Politik: aktive Gesetze, Parteien und Zufriedenheit der Bürger, monatliche Umfragen und Verfolgung von Wahlversprechen.
    /// </summary>
    public class PoliticsSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; with more than one instance, the last one to wake wins.
        /// </summary>
        public static PoliticsSystem Instance { get; private set; }

        /// <summary>
        /// Source of day and month ticks and of ElapsedDays; without it no ticks are subscribed,
        /// Now stays 0 and no election gets scheduled.
        /// </summary>
        [SerializeField] private GameClock clock;
        /// <summary>
        /// May be null: polls then count no voters, group stats stay empty and demonstrations never
        /// start.
        /// </summary>
        [SerializeField] private CitizenSystem citizens;
        [Tooltip("Treffpunkt, solange noch kein Rathaus gebaut ist und die Stadt leer ist")]
        [SerializeField] private Vector3 demoCenter = new Vector3(0f, 0f, 12f);
        /// <summary>
        /// Set by PlaceDemo before each demonstration is built; Person maps crowd-local positions
        /// through demoOrigin and demoFrame.
        /// </summary>
        private Vector3 demoOrigin;
        private Quaternion demoFrame = Quaternion.identity;
        /// <summary>
        /// Optional; without a customizable prefab, demonstrators fall back to capsules.
        /// </summary>
        [SerializeField] private CharacterLibrary library;
        [SerializeField] private Material signMaterial;
        [SerializeField] private Material poleMaterial;
        /// <summary>Die Partei, mit der die Stadt aktuell regiert wird</summary>
        public string RulingParty { get; private set; } = "du";
        /// <summary>Ob der Spieler diese Partei vertritt (als Oberbürgermeister ist er Kandidat)</summary>
        public bool Candidate { get; set; } = true;
        /// <summary>
        /// Months between elections; also the delay from Start to the first one.
        /// </summary>
        [SerializeField] private int electionIntervalMonths = 12;
        [Tooltip("Anteil einer Bevölkerungsgruppe, der dasselbe fordert, bevor eine Demonstration entsteht")]
        [SerializeField, Range(0.05f, 0.6f)] private float demoThreshold = 0.22f;
        [Tooltip("Ab dieser Bevölkerungszahl gibt es Demonstrationen")]
        [SerializeField] private int minPopulationForDemos = 30;
        /// <summary>
        /// Ids of enacted policies; because the set ignores duplicates, SetActive can ignore
        /// repeated calls.
        /// </summary>
        private readonly HashSet<string> active = new HashSet<string>();
        /// <summary>
        /// Maps slogan text to its rendered material, so each slogan is rendered to a texture only
        /// once and shared by all of its signs.
        /// </summary>
        private readonly Dictionary<string, UnityEngine.Material> sloganMaterials = new Dictionary<string, UnityEngine.Material>();
        /// <summary>Wird bei jeder Veränderung von Gesetzen erhöht</summary>
        public int Version { get; private set; }
        /// <summary>
        /// Temporary happiness offsets that EffectFor adds until their expiry day; OnMonth prunes
        /// the expired ones.
        /// </summary>
        private readonly List<Modifier> modifiers = new List<Modifier>();
        private readonly Dictionary<string, float> lastPoll = new Dictionary<string, float>();
        /// <summary>
        /// Per group flag, the member count and average happiness, rebuilt by UpdateGroups each day
        /// and before each poll.
        /// </summary>
        private readonly Dictionary<CitizenGroup, (int count, float happiness)> groupStats = new Dictionary<CitizenGroup, (int, float)>();
        /// <summary>
        /// Month index (Year * 12 + Month) of the next election; -1 means not yet scheduled.
        /// </summary>
        private int nextElection = -1;

        /// <summary>Letztes Umfrageergebnis (Partei-ID → Anteil)</summary>
        public IReadOnlyDictionary<string, float> LastPoll => lastPoll;

        /// <summary>Der Spieler wurde per Misstrauensvotum abgesetzt</summary>
        public bool Ousted { get; private set; }
        /// <summary>Es steht eine Demonstration vor dem Rathaus</summary>
        public bool HasDemo => demo != null;
        /// <summary>Das Anliegen der Demonstration</summary>
        public string DemoSlogan => demo == null ? null : PolicyCatalog.Slogan(demo.Complaint);
        /// <summary>Kalenderjahr, in dem die nächste Wahl stattfindet</summary>
        public int ElectionYear => nextElection / 12;
        /// <summary>Monat (1-12) der nächsten Wahl</summary>
        public int ElectionMonth => nextElection % 12 == 0 ? 12 : nextElection % 12;

        /// <summary>
        /// Raised after law changes, daily and monthly ticks, an ousting, a return to office and a
        /// restore.
        /// </summary>
        public event Action Changed;
        public event Action<string> Message;
        /// <summary>Wahlergebnis: Sitzanteile pro Partei, ob der Spieler gewählt wurde</summary>
        public event Action<Dictionary<string, float>, bool> ElectionHeld;

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Subscriptions mirror OnDisable, so a disabled component receives no ticks.
        /// </summary>
        private void OnEnable()
        {
            if (clock == null) return;
            clock.DayPassed += OnDay;
            clock.MonthPassed += OnMonth;
        }

        private void OnDisable()
        {
            if (clock == null) return;
            clock.DayPassed -= OnDay;
            clock.MonthPassed -= OnMonth;
        }

        private void Start()
        {
            // Only schedules when no value was set yet, so a month index restored earlier is kept.
            if (nextElection < 0 && clock != null) nextElection = MonthIndex() + electionIntervalMonths;
        }

        /// <summary>
        /// Year 3, month 4 gives 40; this is the value compared against nextElection.
        /// </summary>
        private int MonthIndex() => clock.Year * 12 + clock.Month;

        // ---------- Gesetze ----------

        public bool IsActive(string id) => active.Contains(id);
        public IEnumerable<string> ActivePolicies => active;

        public void SetActive(string id, bool on)
        {
            // HashSet Add returns false for an id already present and Remove returns false for one
            // that is absent, so a call that changes nothing returns before Version is bumped or
            // anyone is notified.
            if (on ? !active.Add(id) : !active.Remove(id)) return;
            Version++;
            // An unknown id still changes the set; its message then ends after the prefix, because
            // the name is null.
            var p = PolicyCatalog.Find(id);
            Message?.Invoke(on ? "Beschlossen: " + p?.Name : "Abgeschafft: " + p?.Name);
            // Citizens re-evaluate so the changed policy effects reach their happiness right away.
            citizens?.Reevaluate();
            Changed?.Invoke();
        }

        /// <summary>Monatliche Verwaltungskosten aller aktiven Gesetze</summary>
        public int MonthlyCost
        {
            get
            {
                // The sum stays unrounded until the end, so it can differ from adding up CostOf:
                // two policies costing 2.4 each give 5 here but 2 + 2 there.
                float sum = 0f;
                foreach (string id in active)
                    if (PolicyCatalog.Find(id) is { } p)
                    {
                        sum += p.BaseCost;
                        // Per-member cost uses group counts from the last UpdateGroups, which runs
                        // daily and before polls.
                        if (p.CostGroup != CitizenGroup.None) sum += p.CostPerMember * GroupCount(p.CostGroup);
                    }
                return Mathf.RoundToInt(sum);
            }
        }

        public int CostOf(Policy p)
        {
            return Mathf.RoundToInt(p.BaseCost + (p.CostGroup == CitizenGroup.None ? 0 : p.CostPerMember * GroupCount(p.CostGroup)));
        }

        /// <summary>Summe aller Wirkungen aktiver Gesetze (und Vorfälle) auf einen Bürger</summary>
        public float EffectFor(Citizen c, CitizenGroup groups)
        {
            // Each policy effect counts once when its target flags overlap the citizen's group
            // mask, however many bits overlap.
            float total = 0f;
            foreach (string id in active)
                if (PolicyCatalog.Find(id) is { } p)
                    foreach (var (target, value) in p.Effects)
                        if ((groups & target) != 0) total += value;
            double now = Now;
            // Modifiers with a null complaint apply to everyone, the others only to citizens
            // currently holding that complaint; a modifier counts while its expiry day is still
            // ahead.
            foreach (var m in modifiers)
                if (m.Until > now && (m.Complaint == null || m.Complaint == c.Complaint)) total += m.Delta;
            return total;
        }

        // ---------- Gruppen ----------

        public int GroupCount(CitizenGroup g) => groupStats.TryGetValue(g, out var s) ? s.count : 0;
        /// <summary>
        /// Groups without members give 0 rather than an average.
        /// </summary>
        public float GroupHappiness(CitizenGroup g) => groupStats.TryGetValue(g, out var s) && s.count > 0 ? s.happiness : 0f;

        private void UpdateGroups()
        {
            // Cleared first, so groups that lost all their members disappear and GroupCount falls
            // to 0.
            groupStats.Clear();
            if (citizens == null) return;
            var sums = new Dictionary<CitizenGroup, (int n, float sum)>();
            foreach (var c in citizens.All)
            {
                var g = CitizenSystem.GroupsOf(c);
                // Only flags listed in GroupNames are tracked; a citizen in several groups is
                // added to each of them.
                foreach (var (flag, _) in PolicyCatalog.GroupNames)
                {
                    if ((g & flag) == 0) continue;
                    sums.TryGetValue(flag, out var s);
                    sums[flag] = (s.n + 1, s.sum + c.Happiness);
                }
            }
            foreach (var kv in sums)
                groupStats[kv.Key] = (kv.Value.n, kv.Value.sum / Mathf.Max(1, kv.Value.n));
        }

        // ---------- Wahlen ----------

        private void OnMonth()
        {
            // Polling first also refreshes the group stats that the election and the law costs
            // read.
            Poll();
            // An election takes priority; the ruling party only acts on its own in months without
            // one.
            if (nextElection > 0 && MonthIndex() >= nextElection) HoldElection();
            else if (Ousted) GovernWithoutPlayer();
            modifiers.RemoveAll(m => m.Until < Now);
            Changed?.Invoke();
        }

        /// <summary>Ob die letzte Absetzung des Spielers durch ein Misstrauensvotum geschah</summary>
        public bool LastWasNoConfidence { get; private set; }

        /// <summary>
        /// Makes at most one law change per month: it abolishes the first opposed law that is still
        /// active, otherwise it enacts the first favored, unlocked and inactive law; with nothing
        /// to do, nothing changes.
        /// </summary>
        private void GovernWithoutPlayer()
        {
            // A ruling id not found among the parties leaves the laws untouched.
            var party = Array.Find(PolicyCatalog.Parties, p => p.Id == RulingParty);
            if (party == null) return;
            // die regierende Partei schafft zuerst Gesetze ab, die sie ablehnt
            foreach (string id in party.Opposes)
                if (active.Contains(id))
                {
                    SetActive(id, false);
                    MediaSystem.Instance?.Report(party.Short + " schafft ab: " + PolicyCatalog.Find(id)?.Name,
                        "Die neue Stadtregierung macht eine Entscheidung ihres Vorgängers rückgängig.", 0f);
                    return;
                }
            foreach (string id in party.Favors)
                if (!active.Contains(id) && UnlockManager.IsUnlocked("law." + id))
                {
                    SetActive(id, true);
                    MediaSystem.Instance?.Report(party.Short + " beschließt: " + PolicyCatalog.Find(id)?.Name,
                        "Die Stadtregierung setzt ihr Wahlprogramm um.", 0f);
                    return;
                }
        }

        /// <summary>Misstrauensvotum: der Spieler wird abgesetzt</summary>
        public void Oust(string by, Dictionary<string, float> seatShares)
        {
            // Repeated votes while already ousted are ignored.
            if (Ousted) return;
            Ousted = true;
            RulingParty = by;
            LastWasNoConfidence = true;
            // Pauses the game; listeners receive the seat shares with the lost flag.
            clock.SetSpeed(0);
            ElectionHeld?.Invoke(seatShares, false);
            Changed?.Invoke();
        }

        /// <summary>Wählerstimmung: wer gewählt würde</summary>
        public Dictionary<string, float> Poll()
        {
            UpdateGroups();
            var votes = new Dictionary<string, int>();
            // Every party starts at zero, so parties without voters still appear with share 0;
            // VoteOf has to return one of these ids for the increment below.
            foreach (var p in PolicyCatalog.Parties) votes[p.Id] = 0;
            int total = 0;
            if (citizens != null)
                foreach (var c in citizens.All)
                {
                    // Only citizens aged 18 or over vote.
                    if (c.Age < 18) continue;
                    votes[VoteOf(c)]++;
                    total++;
                }
            lastPoll.Clear();
            foreach (var kv in votes)
                lastPoll[kv.Key] = total > 0 ? (float)kv.Value / total : (kv.Key == PartySystem.PlayerPartyId ? 1f : 0f);
            // Returns a copy, so callers can change it without touching LastPoll.
            return new Dictionary<string, float>(lastPoll);
        }

        /// <summary>Wahlentscheidung eines Bürgers</summary>
        public string VoteOf(Citizen c)
        {
            // About a tenth of citizens, fixed per citizen id by the hash, always vote for the
            // player's party.
            if (Hash01(c.Id, 9) < 0.1f) return PartySystem.PlayerPartyId;
            var groups = CitizenSystem.GroupsOf(c);
            string best = "du";
            // The player's score is happiness + 6, a per-citizen offset within ±12, the media
            // bonus and any campaign boost; with happiness 50 and no offset or bonus it is 56.
            float bestScore = c.Happiness + 6f + (Hash01(c.Id, 7) - 0.5f) * 24f
                + MediaSystem.VoteBonus + (CampaignSystem.Instance != null ? CampaignSystem.Instance.Boost : 0f);
            foreach (var party in PolicyCatalog.Parties)
            {
                if (party.Id == "du") continue;
                // A rival's base is 46 plus 7 per group flag shared with the party's base; sharing
                // two flags gives 60, which beats the 56 above.
                float score = 46f + 7f * BitCount((int)groups & (int)party.Base);
                foreach (string id in party.Favors)
                    if (!active.Contains(id) && Benefits(id, groups) > 0) score += 3f;
                foreach (string id in party.Opposes)
                    if (active.Contains(id) && Benefits(id, groups) < 0) score += 4f;
                // Voters below 40 happiness lean to every rival by 8.
                if (c.Happiness < 40f) score += 8f;
                // Per-party offset within ±10, salted with the party id's hash, so one voter can
                // rank rivals differently.
                score += (Hash01(c.Id, party.Id.GetHashCode()) - 0.5f) * 20f;
                // A rival needs a strictly greater score, so a tie keeps the player.
                if (score > bestScore) { bestScore = score; best = party.Id; }
            }
            return best == "du" ? PartySystem.PlayerPartyId : best;
        }

        /// <summary>Wie stark ein Gesetz einer Wählergruppe nützt</summary>
        private static float Benefits(string policyId, CitizenGroup groups)
        {
            // Sums the effect values whose target overlaps the voter's groups; positive means the
            // law helps, negative means it hurts, and an unknown id gives 0.
            var p = PolicyCatalog.Find(policyId);
            float sum = 0f;
            if (p != null)
                foreach (var (target, value) in p.Effects)
                    if ((groups & target) != 0) sum += value;
            return sum;
        }

        /// <summary>
        /// Holds the scheduled election, schedules the next one and moves the government according
        /// to the result and to whether the player was in office.
        /// </summary>
        private void HoldElection()
        {
            var poll = Poll();
            string winner = PartySystem.PlayerPartyId;
            string challenger = winner;
            // The challenger is the party with the highest share, which can be the player's own;
            // on equal shares the first one seen stays.
            float challengerBest = -1f;
            foreach (var kv in poll)
                if (kv.Value > challengerBest) { challengerBest = kv.Value; challenger = kv.Key; }
            // A player party missing from the poll counts as 0; a tie with the leader wins (0.4
            // against 0.4 keeps the player), and with Candidate false the player always loses.
            poll.TryGetValue(winner, out float playerShare);
            // der Bürgermeister gewinnt nur, wenn keine Partei vor seiner eigenen liegt
            bool playerWins = Candidate && playerShare >= challengerBest;
            // The next election is counted from this month: month index 40 with interval 12 gives
            // 52.
            nextElection = MonthIndex() + electionIntervalMonths;
            // The current state is now the result of an election, not a no-confidence vote.
            LastWasNoConfidence = false;
            if (!Ousted)
            {
                // Losing while in office: the challenger governs and the game pauses.
                if (!playerWins) { Ousted = true; RulingParty = challenger; clock.SetSpeed(0); }
                else RulingParty = winner;
            }
            else if (playerWins)
            {
                // Winning back office after a loss: the player takes office again and the game
                // pauses.
                Ousted = false;
                RulingParty = winner;
                Player.MayorLife.Instance?.TakeOffice();
                clock.SetSpeed(0);
            }
            else RulingParty = challenger;
            // Listeners receive the full poll and whether the player won.
            ElectionHeld?.Invoke(poll, playerWins);
        }

        public void ContinueAfterDefeat()
        {
            // Puts the player back in office without an election; the election schedule stays as
            // it is.
            Ousted = false;
            RulingParty = PartySystem.PlayerPartyId;
            Changed?.Invoke();
        }

        // ---------- Demonstrationen ----------

        private class Modifier
        {
            /// <summary>
            /// Null applies to every citizen; otherwise only citizens with this complaint are
            /// affected.
            /// </summary>
            public string Complaint;
            public float Delta;
            /// <summary>
            /// Expiry in elapsed simulation days.
            /// </summary>
            public double Until;
        }

        private class Demo
        {
            public string Complaint;
            public GameObject Root;
            public Transform Leader;
            public readonly List<Transform> Signs = new List<Transform>();
            /// <summary>
            /// Day the demonstration began; it dissolves after 25 days unless a promise is pending.
            /// </summary>
            public double Started;
            /// <summary>
            /// One-time flags, so listening and sending the crowd home change mood only once per
            /// demonstration.
            /// </summary>
            public bool Listened;
            public bool Promised;
            public bool SentHome;
            /// <summary>
            /// Day by which a promised fix has to resolve the complaint.
            /// </summary>
            public double PromiseDeadline;
        }

        /// <summary>
        /// Null means no demonstration is running.
        /// </summary>
        private Demo demo;
        /// <summary>
        /// No new demonstration starts before this day.
        /// </summary>
        private double demoCooldownUntil;

        /// <summary>Vergangene Simulationstage</summary>
        private double Now
        {
            get
            {
                // Without a clock, time stands at day 0.
                if (clock == null) return 0;
                return clock.ElapsedDays;
            }
        }

        private void OnDay()
        {
            // Group stats are refreshed daily so GroupCount and GroupHappiness stay current
            // between polls.
            UpdateGroups();
            // A running demonstration is advanced instead of a new one being started.
            if (demo != null) UpdateDemo();
            else TryStartDemo();
            Changed?.Invoke();
        }

        private void TryStartDemo()
        {
            if (citizens == null || Now < demoCooldownUntil) return;
            int population = citizens.All.Count;
            if (population < minPopulationForDemos) return;
            string worst = null;
            int worstCount = 0;
            foreach (var kv in citizens.ComplaintCounts)
                if (kv.Value > worstCount) { worstCount = kv.Value; worst = kv.Key; }
            // Needs at least the threshold share: a population of 100 at 0.22 needs 22 people with
            // the same complaint; ties between complaints go to the first one counted.
            if (worst == null || worstCount < population * demoThreshold) return;
            // The crowd is a quarter of the complainers, kept within 8 to 28: 40 complainers give
            // 10, while 22 give 6, which is raised to 8.
            StartDemo(worst, Mathf.Clamp(Mathf.RoundToInt(worstCount * 0.25f), 8, 28));
        }

        private float ShareOf(string complaint)
        {
            // An empty city gives 0, which UpdateDemo reads as resolved.
            if (citizens == null || citizens.All.Count == 0) return 0f;
            return citizens.ComplaintCounts.TryGetValue(complaint, out int n) ? (float)n / citizens.All.Count : 0f;
        }

        private void UpdateDemo()
        {
            double now = Now;
            // Resolved once the share drops below 60 % of the start threshold, for example below
            // 0.132 at the default.
            bool resolved = ShareOf(demo.Complaint) < demoThreshold * 0.6f;
            // A broken promise is handled first and clears Promised, so the same tick can also
            // dissolve the demonstration if it is already older than 25 days.
            if (demo.Promised && now > demo.PromiseDeadline && !resolved)
            {
                // Complainers lose 8 and everyone loses 3, both for 60 days.
                AddModifier(demo.Complaint, -8f, 60);
                AddModifier(null, -3f, 60);
                demo.Promised = false;
                Message?.Invoke("Versprechen gebrochen: „" + PolicyCatalog.Slogan(demo.Complaint) + "“ – die Stimmung kippt.");
            }
            if (resolved)
            {
                // Resolving after a promise rewards more: +6 instead of +3 for complainers, plus
                // +2 for everyone.
                AddModifier(demo.Complaint, demo.Promised ? 6f : 3f, 30);
                if (demo.Promised) AddModifier(null, 2f, 60);
                Message?.Invoke("Demo beendet: „" + PolicyCatalog.Slogan(demo.Complaint) + "“ – das Anliegen wurde gelöst.");
                // The cooldown after a success is shorter than after dissolving (15) or a police
                // clearance (20).
                EndDemo(10);
            }
            else if (now - demo.Started > 25 && !demo.Promised)
            {
                // A promise that is still pending keeps the crowd beyond 25 days, until its
                // deadline.
                Message?.Invoke("Die Demo „" + PolicyCatalog.Slogan(demo.Complaint) + "“ löst sich auf – der Ärger bleibt.");
                EndDemo(15);
            }
        }

        private void AddModifier(string complaint, float delta, int days)
        {
            // Expiry counts from today: day 100 with 60 days gives 160.
            modifiers.Add(new Modifier { Complaint = complaint, Delta = delta, Until = Now + days });
        }

        private void StartDemo(string complaint, int size)
        {
            // Assigned first because Person parents the figures under demo.Root; PlaceDemo has to
            // run before any figure is made, so the origin and frame are current.
            demo = new Demo { Complaint = complaint, Started = Now };
            PlaceDemo();
            demo.Root = new GameObject("Demo: " + PolicyCatalog.Slogan(complaint));
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            // The seed mixes the complaint and the day, so layouts differ between demonstrations.
            var rng = new System.Random(complaint.GetHashCode() + (int)Now);
            for (int i = 0; i < size; i++)
            {
                // Seven figures per row, 2.6 m apart from x = -8, with rows 2.2 m deep from z =
                // -3, each jittered by up to 0.4 m; figure 9 sits near (-2.8, -0.8).
                float x = -8f + i % 7 * 2.6f + (float)(rng.NextDouble() - 0.5) * 0.8f;
                float z = -3f + i / 7 * 2.2f + (float)(rng.NextDouble() - 0.5) * 0.8f;
                // Each figure turns up to 15 degrees either way.
                var body = Person(new Vector3(x, 0f, z), Quaternion.Euler(0f, (float)(rng.NextDouble() - 0.5) * 30f, 0f));
                // The first four figures and every even-numbered one carry a sign.
                if (i % 2 == 0 || i < 4) demo.Signs.Add(Sign(body.transform, PolicyCatalog.Slogan(complaint), font));
            }
            // Wortführer direkt vor dem Rathaus
            var leader = Person(new Vector3(0f, 0f, -4.5f), Quaternion.Euler(0f, 180f, 0f));
            leader.name = "Wortfuehrer";
            demo.Signs.Add(Sign(leader.transform, PolicyCatalog.Slogan(complaint), font));
            // The leader is what FindDemoLeader and DemoPosition report.
            demo.Leader = leader.transform;
            Message?.Invoke("Demo vor dem Rathaus: „" + PolicyCatalog.Slogan(complaint) + "“");
        }

        private GameObject Person(Vector3 local, Quaternion rotation)
        {
            // Crowd-local coordinates become world positions through the frame set by PlaceDemo;
            // the height snaps to 0.1 m above the ground.
            var world = demoOrigin + demoFrame * local;
            world.y = Roads.RoadCurve.Ground(world) + 0.1f;
            GameObject go;
            if (library != null && library.customizablePrefab != null)
            {
                // Created under the demonstration root, so EndDemo removes it with everything
                // else.
                go = Instantiate(library.customizablePrefab, demo.Root.transform);
                AdvancedPeopleAdapter.Randomize(go);
                var anim = go.GetComponentInChildren<Animator>();
                // Root motion is off, so animation cannot move the figure from its spot.
                if (anim != null) anim.applyRootMotion = false;
            }
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                go.transform.SetParent(demo.Root.transform, false);
                go.transform.localScale = new Vector3(0.5f, 0.85f, 0.4f);
            }
            // Colliders are removed so the figures don't physically block anything.
            foreach (var col in go.GetComponentsInChildren<Collider>()) Destroy(col);
            // The rotation is composed with the frame, so the crowd turns with the town hall's
            // orientation.
            go.transform.SetPositionAndRotation(world, demoFrame * rotation);
            return go;
        }

        /// <summary>Ein Schild an einem Stock; der Text wird als Textur auf die Tafel gelegt</summary>
        private Transform Sign(Transform holder, string text, Font font)
        {
            // The pivot sits at the offset that Update keeps while bobbing it vertically.
            var pivot = new GameObject("Schild").transform;
            pivot.SetParent(holder, false);
            pivot.localPosition = new Vector3(0.35f, 0f, 0.25f);
            var pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(pole.GetComponent<Collider>());
            pole.transform.SetParent(pivot, false);
            // A Unity cylinder is 2 units tall, so scale 1.3 makes a 2.6 m pole that reaches from
            // the pivot to just above the board centre at 2.55.
            pole.transform.localPosition = new Vector3(0f, 1.3f, 0f);
            pole.transform.localScale = new Vector3(0.04f, 1.3f, 0.04f);
            if (poleMaterial != null) pole.GetComponent<Renderer>().sharedMaterial = poleMaterial;
            var board = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(board.GetComponent<Collider>());
            board.transform.SetParent(pivot, false);
            board.transform.localPosition = new Vector3(0f, 2.55f, 0f);
            // The board is 1.3 × 0.6 m and 0.04 m thick, so its faces lie at ±0.02.
            board.transform.localScale = new Vector3(1.3f, 0.6f, 0.04f);
            if (signMaterial != null) board.GetComponent<Renderer>().sharedMaterial = signMaterial;
            // der Text sitzt auf beiden Seiten, damit das Schild von hinten nicht spiegelverkehrt zu lesen ist
            var textMat = SloganMaterial(text, font);
            foreach (float side in new[] { -1f, 1f })
            {
                var face = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Destroy(face.GetComponent<Collider>());
                face.transform.SetParent(pivot, false);
                // Text quads sit at ±0.022, just outside the board's faces, so they don't z-fight
                // with it.
                face.transform.localPosition = new Vector3(0f, 2.55f, 0.022f * side);
                face.transform.localRotation = Quaternion.Euler(0f, side > 0 ? 180f : 0f, 0f);
                // Slightly smaller than the board, which leaves a visible rim.
                face.transform.localScale = new Vector3(1.26f, 0.56f, 1f);
                face.GetComponent<Renderer>().sharedMaterial = textMat;
            }
            return pivot;
        }

        private Material SloganMaterial(string text, Font font)
        {
            // Reuse keeps one texture per distinct slogan across all demonstrations.
            if (sloganMaterials.TryGetValue(text, out var cached)) return cached;
            // Text abseits der Szene rendern und in eine Textur abfotografieren
            var textGo = new GameObject("SchildText");
            // The text is placed far below the scene and on layer 31, so the capture camera, which
            // sees only that layer, renders nothing else.
            textGo.transform.position = new Vector3(0f, -2000f, 0f);
            textGo.layer = 31;
            var tm = textGo.AddComponent<TextMesh>();
            tm.text = text;
            tm.font = font;
            tm.fontSize = 96;
            tm.characterSize = 0.1f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontStyle = FontStyle.Bold;
            tm.color = new Color(0.12f, 0.10f, 0.10f);
            textGo.GetComponent<MeshRenderer>().sharedMaterial = font.material;
            var bounds = textGo.GetComponent<MeshRenderer>().bounds;
            var camGo = new GameObject("SchildKamera");
            var cam = camGo.AddComponent<Camera>();
            cam.orthographic = true;
            cam.cullingMask = 1 << 31;
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.96f, 0.95f, 0.90f);
            cam.transform.position = textGo.transform.position - Vector3.forward * 5f;
            // The half-height has to fit both the text's height and half its width, because the
            // 512×256 target is twice as wide as it is tall; extents of 3 by 0.5 give max(0.5,
            // 1.5) × 1.25 = 1.875.
            cam.orthographicSize = Mathf.Max(bounds.extents.y, bounds.extents.x * 256f / 512f) * 1.25f;
            var rt = new RenderTexture(512, 256, 16, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            cam.targetTexture = rt;
            // Renders once by hand into the target, outside normal frame rendering.
            cam.Render();
            // ReadPixels copies from the active render texture, so rt has to be made active first.
            RenderTexture.active = rt;
            var tex = new Texture2D(512, 256, TextureFormat.RGB24, true);
            tex.ReadPixels(new Rect(0f, 0f, 512f, 256f), 0, 0);
            // Apply uploads the read pixels to the GPU texture, including its mip levels.
            tex.Apply();
            RenderTexture.active = null;
            cam.targetTexture = null;
            // Targets are reset and the render texture is released before the helper objects are
            // destroyed.
            rt.Release();
            Destroy(camGo);
            Destroy(textGo);
            // A copy of the sign material, or a URP Lit material, takes the slogan as its base map
            // with a white tint, so the texture shows unaltered.
            var mat = signMaterial != null ? new Material(signMaterial) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            mat.SetTexture("_BaseMap", tex);
            mat.SetColor("_BaseColor", Color.white);
            sloganMaterials[text] = mat;
            return mat;
        }

        private void Update()
        {
            if (demo == null) return;
            float t = Time.time;
            for (int i = 0; i < demo.Signs.Count; i++)
            {
                var sign = demo.Signs[i];
                // Skips signs that Unity reports as destroyed.
                if (sign == null) continue;
                // Each sign bounces between 0 and 0.25 m above its base with a phase offset of 0.9
                // per index, so the signs don't move in unison.
                sign.localPosition = new Vector3(0.35f, Mathf.Abs(Mathf.Sin(t * 2.2f + i * 0.9f)) * 0.25f, 0.25f);
            }
        }

        private void EndDemo(int cooldownDays)
        {
            // Destroying the root removes all figures and signs created under it.
            if (demo?.Root != null) Destroy(demo.Root);
            demo = null;
            // Restore passes 0, so a new demonstration may start on the next day.
            demoCooldownUntil = Now + cooldownDays;
            // Citizens re-evaluate, since demonstration modifiers may have changed.
            citizens?.Reevaluate();
            Changed?.Invoke();
        }

        /// <summary>Wortführer einer Demo in der Nähe, sonst null</summary>
        public Transform FindDemoLeader(Vector3 position, float range)
        {
            if (demo == null || demo.Leader == null) return null;
            // Uses a strict comparison, so a leader exactly at range counts as too far.
            return Vector3.Distance(demo.Leader.position, position) < range ? demo.Leader : null;
        }

        /// <summary>
        /// Falls back to the last placed origin when no leader exists.
        /// </summary>
        public Vector3 DemoPosition => demo != null && demo.Leader != null ? demo.Leader.position : demoOrigin;

        /// <summary>Der Ort der Kundgebung liegt vor dem Rathaus – auch bevor der Spieler in der Stadt ist</summary>
        private void PlaceDemo()
        {
            PlacedBuilding town = null;
            // The average position of complete buildings, flattened, is used when no town hall
            // exists; with no buildings at all, the inspector point is used.
            var at = Vector3.zero;
            int n = 0;
            foreach (var b in CityStats.Buildings)
            {
                if (b == null || !b.IsComplete || b.Definition == null) continue;
                // The first complete town hall found is used; every complete building still feeds
                // the average.
                if (b.Definition.Role == BuildingRole.Rathaus && town == null) town = b;
                at += b.transform.position;
                n++;
            }
            // Reset to identity, so both fallbacks face world +z.
            demoFrame = Quaternion.identity;
            if (town != null)
            {
                // Richtung zur nächsten Straße beim Rathaus
                var away = -town.transform.forward;
                var graph = Roads.RoadGraph.Instance;
                if (graph != null)
                {
                    // Searches road segments within 60 m of the town hall.
                    int hit = graph.FindSegment(town.transform.position, 60f, out float along, out _);
                    if (hit >= 0)
                    {
                        var edge = graph.Segment(hit);
                        var other = graph.CurveOf(edge).PointFlat(along) - town.transform.position;
                        var toward = Roads.RoadCurve.Flat(other);
                        // The road direction is used only if the road point is more than 0.1 m
                        // away horizontally; otherwise the hall's back direction stays.
                        if (toward.sqrMagnitude > 0.01f) away = toward.normalized;
                    }
                }
                away.y = 0f;
                var footprint = town.Definition.FootprintMeters;
                // The gathering spot lies half the footprint depth plus 4 m from the hall centre;
                // a footprint 16 m deep gives 12 m.
                demoOrigin = town.transform.position + away.normalized * (footprint.y * 0.5f + 4f);
                // Local +z faces the hall, so crowd figures built at a yaw near 0 face it.
                demoFrame = Quaternion.LookRotation(-away.normalized);
            }
            else demoOrigin = n > 0 ? Roads.RoadCurve.Flat(at / n) : demoCenter;
        }

        /// <summary>Was jemand von der Kundgebung zu dem Spieler sagt</summary>
        public string DemoOpening()
        {
            // Returns an empty string when no demonstration is running; unknown complaint keys get
            // a generic line.
            if (demo == null) return "";
            switch (demo.Complaint)
            {
                case "arbeit": return "„Wir wollen arbeiten! In dieser Stadt gibt es einfach keine Jobs!“";
                case "steuern": return "„Die Steuern fressen uns auf! Runter damit!“";
                case "kriminalitaet": return "„Wir haben Angst auf unseren eigenen Straßen! Wo ist die Polizei?“";
                case "wasser": return "„Kein Wasser, kein Abwasser – wie im Mittelalter!“";
                case "laeden": return "„Die Regale sind leer! Wir wollen einkaufen können!“";
                case "strassen": return "„Unsere Straßen zerfallen! Reparieren Sie sie endlich!“";
                case "laerm": return "„Jede Nacht Lärm bis in den Morgen! Wir wollen schlafen!“";
                case "park": return "„Nur Beton und Asphalt! Wir wollen Grün für unsere Kinder!“";
                case "kultur": return "„Keine Bühne, kein Museum! Diese Stadt braucht Kultur!“";
                case "schule": return "„Unsere Kinder haben keinen Schulplatz! Bildung für alle!“";
                case "krankenhaus": return "„Kein Krankenhaus weit und breit! Das ist lebensgefährlich!“";
                case "miete": return "„Wohnen darf kein Luxus sein! Wir können die Mieten nicht mehr bezahlen!“";
                default: return "„Wir sind hier, weil uns niemand zuhört!“";
            }
        }

        /// <summary>Zuhören beruhigt ein wenig</summary>
        public string DemoListen()
        {
            if (demo == null) return "";
            // The calming +2 for 10 days applies only once per demonstration; later calls just
            // repeat the reply.
            if (!demo.Listened)
            {
                demo.Listened = true;
                AddModifier(demo.Complaint, 2f, 10);
                citizens?.Reevaluate();
            }
            // The share is reported as a rounded percent: 0.237 gives 24.
            return string.Format("„Danke, dass Sie wenigstens zuhören. {0} Prozent der Stadt sehen das genauso wie wir.“",
                Mathf.RoundToInt(ShareOf(demo.Complaint) * 100f));
        }

        /// <summary>Versprechen gibt der Kundgebung Hoffnung – und setzt voraus, dass der Spieler liefert</summary>
        public string DemoPromise()
        {
            if (demo == null) return "";
            // A second promise changes nothing, and it does not extend the deadline.
            if (demo.Promised) return "„Sie haben es schon versprochen. Jetzt liefern Sie auch!“";
            demo.Promised = true;
            // The 30-day deadline is what UpdateDemo checks; until then the crowd stays past its
            // usual 25 days.
            demo.PromiseDeadline = Now + 30;
            // Complainers gain +3 right away, for the same 30 days.
            AddModifier(demo.Complaint, 3f, 30);
            citizens?.Reevaluate();
            Message?.Invoke("Versprechen gegeben: „" + PolicyCatalog.Slogan(demo.Complaint) + "“ – 30 Tage Zeit.");
            return "„Gut. Wir geben Ihnen 30 Tage. Wenn sich dann nichts getan hat, sind wir wieder da – und lauter.“";
        }

        public string DemoSendHome()
        {
            if (demo == null) return "";
            if (!demo.SentHome)
            {
                demo.SentHome = true;
                // Angers the complainers by 4 for 20 days, once; the demonstration goes on.
                AddModifier(demo.Complaint, -4f, 20);
                citizens?.Reevaluate();
            }
            return "„Nach Hause? Wir bleiben, bis sich etwas ändert!“";
        }

        /// <summary>Ob eine fertige Polizeiwache in der Stadt steht</summary>
        public bool PoliceAvailable
        {
            get
            {
                // True as soon as one complete police station exists.
                foreach (var b in CityStats.Buildings)
                    if (b != null && b.IsComplete && b.Definition != null && b.Definition.Role == BuildingRole.Polizeiwache) return true;
                return false;
            }
        }

        public string DemoPolice()
        {
            if (demo == null) return "";
            // Without a station, nothing changes apart from the reply.
            if (!PoliceAvailable) return "„Polizei? Sie haben ja nicht mal eine Wache!“";
            // Clearing by force costs complainers 10 for 60 days and everyone 2 for 30 days, and
            // blocks new demonstrations for 20 days.
            AddModifier(demo.Complaint, -10f, 60);
            AddModifier(null, -2f, 30);
            Message?.Invoke("Die Polizei hat die Demo vor dem Rathaus aufgelöst.");
            EndDemo(20);
            return "„Das werden wir nicht vergessen! Bei der Wahl sehen wir uns wieder!“";
        }

        /// <summary>Regierung aus einem Spielstand wiederherstellen</summary>
        public void RestoreGovernment(string ruling, bool candidate)
        {
            // A missing or empty saved party falls back to the player's party.
            RulingParty = string.IsNullOrEmpty(ruling) ? PartySystem.PlayerPartyId : ruling;
            Candidate = candidate;
        }

        /// <summary>Zustand für den Spielstand</summary>
        public (List<string> policies, int election, bool ousted) Capture()
        {
            // Copies the active set, so later law changes don't alter the captured list.
            return (new List<string>(active), nextElection, Ousted);
        }

        public void Restore(List<string> policies, int election, bool ousted)
        {
            active.Clear();
            // Replaces the set directly, bypassing SetActive, so no messages or citizen
            // re-evaluation happen here; Version still changes once.
            if (policies != null) foreach (var id in policies) active.Add(id);
            Version++;
            // Only a positive saved index replaces the schedule.
            if (election > 0) nextElection = election;
            Ousted = ousted;
            // Temporary modifiers and any running demonstration are discarded.
            modifiers.Clear();
            if (demo != null) EndDemo(0);
            Changed?.Invoke();
        }

        // ---------- helpers ----------

        private static int BitCount(int v)
        {
            int n = 0;
            // Counts set bits by shifting right; 0b0101 gives 2, so a voter sharing those two
            // groups with a party adds 14 to its score.
            for (; v != 0; v >>= 1) n += v & 1;
            return n;
        }

        private static float Hash01(int a, int b)
        {
            // Wraps on overflow even if the project enables checked arithmetic.
            unchecked
            {
                // Mixes both integers with multiplications and shifts; the same pair always gives
                // the same value, so a citizen's offsets stay stable between polls.
                int h = a * 73856093 ^ b * 19349663;
                h = (h ^ (h >> 13)) * 1540483477;
                // Masking the sign bit and dividing by int.MaxValue yields a value from 0 to 1.
                return ((h ^ (h >> 15)) & 0x7fffffff) / (float)int.MaxValue;
            }
        }
    }
}
