/*
 * Runs the mayor's election campaign. A personal fund, fed by monthly business donations, pays for
 * posters and rallies and can optionally be topped up from the city budget. Each action, the TV
 * debate and a single pledge add to a clamped Boost that fades a little every day. Start
 * subscribes to the game clock's day and month ticks and to the politics system's election event,
 * and the campaign window is derived from the months left until the election. On election day a
 * won pledge becomes a promise with a 180-day deadline, and every per-campaign flag, the boost and
 * the spawned posters are reset.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Roads;

namespace QuaveLor.Politics
{
    /// <summary>
    /// Der Wahlkampf vor der Stadtratswahl: Plakatkampagne, Wahlkundgebung, TV-Duell
    /// und Wahlversprechen. Aktiv in den drei Monaten vor dem Wahltermin; gewonnene
    /// Wahlversprechen muss der Bürgermeister binnen sechs Monaten halten.
    /// </summary>
    public class CampaignSystem : MonoBehaviour
    {
        // ---- Persönliche Wahlkampfkasse ---------------------------------------------

        /// <summary>Guthaben der persönlichen Kampagnenkasse.</summary>
        public int Funds { get; private set; } = 20000;

        /// <summary>Wie viele Monate vor der Wahl der Wahlkampf beginnt.</summary>
        public const int CampaignMonths = 3;
        /// <summary>Was eine Plakatkampagne kostet.</summary>
        public const int PosterCost = 12000;
        /// <summary>Was eine Wahlkundgebung kostet.</summary>
        public const int SpeechCost = 4000;
        /// <summary>
        /// Upper bound on placement attempts in SpawnPosters; skipped segments mean fewer posters
        /// actually appear.
        /// </summary>
        const int MaxPosters = 18;

        /// <summary>
        /// Both materials are optional: every assignment checks for null, so the primitives keep
        /// their default material when these are unset.
        /// </summary>
        [SerializeField] Material posterMaterial;    // Wahlplakat/Litfaßsäule
        [SerializeField] Material poleMaterial;

        /// <summary>
        /// Resolved once in Start; most members treat a missing clock or politics system as "no
        /// campaign" or "no cooldown" rather than failing.
        /// </summary>
        GameClock clock;
        PoliticsSystem politics;
        /// <summary>
        /// Elapsed game day before which no further rally is allowed; Speech sets it 10 days ahead.
        /// </summary>
        double nextSpeech;
        /// <summary>
        /// Per-campaign flags cleared by OnElection, so each campaign allows one poster run and one
        /// debate.
        /// </summary>
        bool postersUsed, debateHeld;
        /// <summary>
        /// Poster objects created by SpawnPosters; ClearPosters destroys them together.
        /// </summary>
        readonly List<GameObject> posters = new List<GameObject>();
        /// <summary>
        /// At most one pledge per campaign; it moves to promiseToKeep only after a won election.
        /// </summary>
        string promise;              // vor der Wahl versprochenes Policy
        string promiseToKeep;        // nach dem Wahlsieg: muss bis promiseDeadline beschlossen sein
        /// <summary>
        /// Absolute elapsed-day deadline; OnDay marks the promise broken once ElapsedDays passes
        /// it.
        /// </summary>
        double promiseDeadline;

        // ---- Ergebnis --------------------------------------------------------------

        /// <summary>Wahlkampf-Schub für die nächste Wahl (positiv oder negativ).</summary>
        public float Boost { get; private set; }
        /// <summary>Versprochenes Policy im laufenden Wahlkampf (null, wenn keins).</summary>
        public string Promise => promise;
        /// <summary>Vom Wahlsieger versprochenes, noch nicht umgesetztes Policy.</summary>
        public string PromiseToKeep => promiseToKeep;
        /// <summary>Zuletzt nicht eingelöstes Versprechen (zur Anzeige; null = keines).</summary>
        public string BrokenPromise { get; private set; }
        /// <summary>Ob die persönliche Kasse einmal in die Stadtkasse gegriffen hat.</summary>
        public bool UsedCityMoney { get; private set; }
        /// <summary>Ob in diesem Wahlkampf schon Plakate aufgehängt wurden.</summary>
        public bool PostersUsed => postersUsed;
        /// <summary>Ob das TV-Duell schon stattgefunden hat.</summary>
        public bool DebateHeld => debateHeld;

        /// <summary>Wird gerufen, wenn eine Hinweismeldung für den Spieler anliegt.</summary>
        public event Action<string> Message;
        /// <summary>Wird gerufen, wenn sich der Wahlkampfstand ändert.</summary>
        public event Action Changed;

        /// <summary>Monate bis zur Wahl (0 = Wahlmonat).</summary>
        public int MonthsToElection
        {
            get
            {
                // 99 exceeds CampaignMonths, so InCampaign stays false when either system is
                // missing.
                if (politics == null || clock == null) return 99;
                // Converts both dates to absolute month counts. For example, an election in month
                // 5 with the clock in month 2 of the same year gives 3, the first campaign month;
                // the value turns negative once the election date has passed.
                return politics.ElectionYear * 12 + politics.ElectionMonth - (clock.Year * 12 + clock.Month);
            }
        }

        /// <summary>Ob gerade Wahlkampf ist.</summary>
        public bool InCampaign =>
            politics != null && !politics.Ousted && MonthsToElection <= CampaignMonths && MonthsToElection >= 0;

        /// <summary>Ob eine weitere Wahlkampfrede frühestens möglich ist.</summary>
        public bool SpeechReady => clock == null || clock.ElapsedDays >= nextSpeech;

        /// <summary>Tage bis zur nächsten möglichen Wahlkampfrede.</summary>
        public float SpeechDaysLeft => clock == null ? 0f : Mathf.Max(0f, (float)(nextSpeech - clock.ElapsedDays));

        /// <summary>Die aktive Instanz.</summary>
        public static CampaignSystem Instance { get; private set; }

        /// <summary>
        /// Looked up on every access and possibly null, hence the ?. at each use.
        /// </summary>
        static MediaSystem Media => MediaSystem.Instance;

        void Awake() => Instance = this;

        void Start()
        {
            clock = GameClock.Instance;
            politics = PoliticsSystem.Instance;
            // OnDestroy undoes these subscriptions against the same captured instances.
            if (clock != null) { clock.DayPassed += OnDay; clock.MonthPassed += OnMonth; }
            if (politics != null) politics.ElectionHeld += OnElection;
        }

        void OnDestroy()
        {
            if (clock != null) { clock.DayPassed -= OnDay; clock.MonthPassed -= OnMonth; }
            if (politics != null) politics.ElectionHeld -= OnElection;
        }

        /// <summary>Zahlt einen Betrag in die Wahlkampfkasse ein.</summary>
        public void Donate(int amount)
        {
            // Non-positive amounts are ignored, so a donation can never reduce the fund.
            if (amount <= 0) return;
            Funds += amount;
            Changed?.Invoke();
        }

        // ---- Aktionen --------------------------------------------------------------

        /// <summary>Hängt Wahlplakate in der Stadt auf.</summary>
        public string Posters(bool allowCityMoney)
        {
            if (!InCampaign) return "Plakate gibt es erst im Wahlkampf (drei Monate vor der Wahl).";
            if (postersUsed) return "Die Stadt hängt schon voller Plakate.";
            // Pay runs before any state changes, so a failed payment leaves postersUsed unset and
            // the action can be retried.
            if (!Pay(PosterCost, allowCityMoney)) return "Die Wahlkampfkasse reicht nicht für Plakate.";
            postersUsed = true;
            AddBoost(4);
            // Spawned after the flag is set; Restore uses the same flag to respawn posters after
            // loading.
            SpawnPosters();
            Media?.Report("Plakatflut in der Stadt",
                "An jeder Ecke lächelt jetzt der Bürgermeister von den Laternen.", 0.10f, false);
            Changed?.Invoke();
            return "Plakate hängen – überall in der Stadt.";
        }

        /// <summary>Spricht auf einer Wahlkundgebung.</summary>
        public string Speech(bool allowCityMoney)
        {
            if (!InCampaign) return "Wahlkampfreden gibt es erst im Wahlkampf.";
            if (!SpeechReady) return string.Format("Die nächste Rede ist erst in {0} Tagen geplant.", Mathf.CeilToInt(SpeechDaysLeft));
            if (!Pay(SpeechCost, allowCityMoney)) return "Die Wahlkampfkasse reicht nicht für eine Kundgebung.";
            // Cooldown of 10 days from now; without a clock it counts from day 0.
            nextSpeech = (clock != null ? clock.ElapsedDays : 0) + 10;

            var citizens = CitizenSystem.Instance;
            // Falls back to 60 when there are no citizens, which lands just above the applause
            // threshold below.
            float happy = citizens != null && citizens.All.Count > 0 ? citizens.AverageHappiness : 60f;
            // Maps happiness 35..75 to a gain of 0.5..3 and clamps outside that range. For
            // example, 60 gives 0.625 of the range, so 0.5 + 2.5 × 0.625 = 2.06, just enough for
            // the applause branch (> 2); 55 gives 1.75 and mixed reactions.
            float gain = Mathf.Lerp(0.5f, 3f, Mathf.InverseLerp(35f, 75f, happy));
            AddBoost(gain);
            Media?.Report("Kundgebung auf dem Marktplatz",
                gain > 2f ? "Viel Applaus für den Bürgermeister." : "Pfiffe und Buhrufe mischten sich unter den Applaus.",
                gain > 2f ? 0.20f : -0.10f, false);
            Changed?.Invoke();
            return gain > 2f ? "Die Rede kommt gut an – viel Applaus." : "Gemischte Reaktionen auf dem Marktplatz.";
        }

        /// <summary>Nimmt am TV-Duell teil.</summary>
        public string Debate()
        {
            if (!InCampaign) return "Das TV-Duell findet im Wahlkampf statt.";
            if (debateHeld) return "Das TV-Duell war schon.";
            // Checked before debateHeld is set, so a locked debate stays available once it is
            // unlocked.
            if (!UnlockManager.IsUnlocked("politik.tvduell"))
                return "TV-Duell: " + UnlockManager.Reason("politik.tvduell");
            debateHeld = true;

            var citizens = CitizenSystem.Instance;
            float happy = citizens != null && citizens.All.Count > 0 ? citizens.AverageHappiness : 60f;
            float media = Media != null ? Media.Approval : 50f;
            // The score centers on happiness 55 and approval 50, plus noise of ±3. For example,
            // happiness 67 and approval 58 give 3 + 1 = 4 before noise.
            float score = (happy - 55f) / 4f + (media - 50f) / 8f + UnityEngine.Random.Range(-3f, 3f);
            // Only the boost is clamped to -5..6; the verdict and headline below use the raw
            // score, with ±1.5 separating win, draw and debacle.
            AddBoost(Mathf.Clamp(score, -5f, 6f));

            string rival = Rival();
            string verdict = score > 1.5f ? "Souverän gegen " + rival + ": Der Bürgermeister punktet mit Zahlen und Erfolgen."
                : score < -1.5f ? rival + " treibt den Bürgermeister vor sich her – ein schwacher Abend."
                : "Unentschieden zwischen dem Bürgermeister und " + rival + ".";
            Media?.Report("TV-Duell: " + (score > 1.5f ? "Klarer Sieg" : score < -1.5f ? "Debakel" : "Patt"),
                verdict, Mathf.Clamp(score / 6f, -0.6f, 0.6f), true);
            Changed?.Invoke();
            return verdict;
        }

        /// <summary>Gibt ein inhaltliches Wahlversprechen.</summary>
        public string Pledge(string policyId)
        {
            if (!InCampaign) return "Wahlversprechen gibt man im Wahlkampf.";
            if (promise != null) return "Sie haben schon ein Versprechen gegeben.";
            var pol = PolicyCatalog.Find(policyId);
            // Rejects unknown ids and policies already in force, since a pledge must promise
            // something not yet enacted.
            if (pol == null || politics.IsActive(policyId)) return "Das gibt es schon.";
            if (!UnlockManager.IsUnlocked("law." + policyId)) return UnlockManager.Reason("law." + policyId);
            // Stays set until OnElection, which also blocks a second pledge in the same campaign.
            promise = policyId;
            AddBoost(3);
            Media?.Report("Versprechen: „" + pol.Name + "“",
                "Der Bürgermeister verspricht für die nächste Amtszeit: " + pol.Description, 0.15f, false);
            Changed?.Invoke();
            return "Versprochen: " + pol.Name + ". Nach einem Wahlsieg muss es binnen sechs Monaten kommen.";
        }

        bool Pay(int amount, bool allowCityMoney)
        {
            // Pays from the fund when it covers the full amount. Otherwise, if allowed, the city
            // covers only the shortfall and the fund is emptied. For example, Funds 3000 for a
            // 4000 rally charges the city 1000 and leaves Funds at 0.
            if (Funds >= amount) { Funds -= amount; return true; }
            if (!allowCityMoney) return false;
            var city = UnityEngine.Object.FindAnyObjectByType<CityEconomy>();
            // If the city cannot cover the shortfall, nothing is charged and Funds stays
            // untouched.
            if (city == null || !city.CanAfford(amount - Funds)) return false;
            city.Add(-(amount - Funds));
            Funds = 0;
            // Flagged with only a 40% chance per use; the flag then stays set until
            // ForgetCityMoney clears it.
            if (UnityEngine.Random.value < 0.4f) UsedCityMoney = true;
            return true;
        }

        /// <summary>
        /// Keeps the total boost within -10..15 however many actions stack.
        /// </summary>
        void AddBoost(float v) => Boost = Mathf.Clamp(Boost + v, -10f, 15f);

        /// <summary>Stärkste Oppositionspartei – Gegner im TV-Duell.</summary>
        string Rival()
        {
            string best = null;
            // Starts below any poll share, so the first eligible entry wins; on a tie the earlier
            // entry is kept.
            float bestScore = -1;
            if (politics != null)
                foreach (var kv in politics.LastPoll)
                    if (kv.Key != "du" && kv.Value > bestScore) { bestScore = kv.Value; best = kv.Key; }
            // With no poll entries this falls back to the id "ssp", and to a generic label if that
            // party cannot be found.
            return CouncilSystem.Find(best ?? "ssp")?.Name ?? "die Opposition";
        }

        // ---- Zeitverlauf -----------------------------------------------------------

        void OnDay()
        {
            // Boost fades toward zero from either side by 0.04 per day; a maximal 15 takes 375
            // days to vanish.
            Boost = Mathf.MoveTowards(Boost, 0, 0.04f);

            // Versprechen eingelöst / verfallen
            if (promiseToKeep != null && politics != null)
            {
                // Checked every day, so an enacted policy is reported on the next day tick after
                // it passes.
                if (politics.IsActive(promiseToKeep))
                {
                    Media?.Report("Versprechen gehalten", "„" + PolicyCatalog.Find(promiseToKeep)?.Name + "“ ist beschlossen – wie im Wahlkampf versprochen.", 0.4f, true);
                    promiseToKeep = null;
                }
                else if (clock != null && clock.ElapsedDays > promiseDeadline)
                {
                    // The name is kept for display until ForgetBrokenPromise clears it; it is null
                    // if the policy id no longer resolves.
                    BrokenPromise = PolicyCatalog.Find(promiseToKeep)?.Name;
                    promiseToKeep = null;
                }
            }
        }

        void OnMonth()
        {
            // Persönliche Kampagnenkasse: kleine monatliche Spenden der Wirtschaft
            int businesses = politics != null ? politics.GroupCount(CitizenGroup.Gewerbe) : 0;
            // Defaults to 50 without businesses, though with zero businesses the variable part is
            // zero anyway.
            float unternehmerHappy = politics != null && businesses > 0 ? politics.GroupHappiness(CitizenGroup.Gewerbe) : 50f;
            // Base 800 plus up to 6 per business, scaled by business happiness from 30 to 80; only
            // the variable part doubles during the campaign. For example, 100 businesses at
            // happiness 55 give 100 × 6 × 0.5 × 2 = 600, so 1400 in total.
            Funds += Mathf.RoundToInt(800f + businesses * 6f * Mathf.InverseLerp(30f, 80f, unternehmerHappy)
                                      * (InCampaign ? 2f : 1f));

            if (InCampaign)
            {
                // Die Opposition wirbt und greift an.
                OppositionCampaign();
            }

            // Equals CampaignMonths only in the first campaign month, so the announcement fires
            // once per cycle.
            if (MonthsToElection == CampaignMonths)
                Message?.Invoke("Der Wahlkampf beginnt! Im Fenster „Rathaus“: Plakate, Reden, TV-Duell und Wahlversprechen.");
            Changed?.Invoke();
        }

        /// <summary>Was die Opposition im Wahlkampf unternimmt (Medienberichte).</summary>
        void OppositionCampaign()
        {
            // Jeden Monat greift eine Oppositionspartei mit einem strittigen Thema an
            var party = PolicyCatalog.Parties[UnityEngine.Random.Range(1, PolicyCatalog.Parties.Length)];
            // Index 0 is never drawn above, matching SpawnPosters, where index 0 is the mayor's
            // own posters. A party without favored policies skips this month's attack.
            if (party.Favors.Length == 0) return;
            // A policy id that does not resolve silently skips the report.
            var pol = PolicyCatalog.Find(party.Favors[UnityEngine.Random.Range(0, party.Favors.Length)]);
            if (pol == null) return;
            Media?.Report(party.Short + " im Wahlkampf",
                "Die " + party.Name + " wirbt mit „" + pol.Name + "“ und greift den Bürgermeister scharf an.", -0.10f, false);
        }

        void OnElection(Dictionary<string, float> results, bool won)
        {
            // A pledge carries over only on a win and only if the policy is not already in force;
            // otherwise it is dropped.
            if (won && promise != null && !politics.IsActive(promise))
            {
                promiseToKeep = promise;
                // Deadline of 180 elapsed days from the election, about the six months promised in
                // the pledge text.
                promiseDeadline = (clock != null ? clock.ElapsedDays : 0) + 180;
            }
            promise = null;
            // Cleared so the next campaign can use posters and the debate again.
            postersUsed = debateHeld = false;
            Boost = 0;
            ClearPosters();
            Changed?.Invoke();
        }

        /// <summary>Quittiert, dass ein Versprechen gebrochen wurde.</summary>
        public void ForgetBrokenPromise() => BrokenPromise = null;
        /// <summary>Quittiert, dass die Stadtkasse beansprucht wurde.</summary>
        public void ForgetCityMoney() => UsedCityMoney = false;

        // ---- Plakate ----------------------------------------------------------------

        void SpawnPosters()
        {
            ClearPosters();
            var graph = RoadGraph.Instance;
            if (graph == null || graph.Segments.Count == 0) return;
            // Seeded by the current year, so respawning within the same year on an unchanged road
            // graph repeats the layout, as happens in Restore.
            var rng = new System.Random(clock != null ? clock.Year : 1);
            // Counts attempts, not placements: segments are drawn with replacement, so duplicates
            // are possible, and skipped draws are not retried.
            int count = Mathf.Min(MaxPosters, graph.Segments.Count);
            for (int i = 0; i < count; i++)
            {
                var seg = graph.Segments[rng.Next(graph.Segments.Count)];
                if (seg.type != null && seg.type.isHighway) continue;     // keine Plakate an Autobahnen
                var a = graph.Node(seg.a); var b = graph.Node(seg.b);
                if (a == null || b == null) continue;
                Vector3 dir = (b.position - a.position); dir.y = 0;
                // Skips segments shorter than 10 units (squared length 100) in the ground plane.
                if (dir.sqrMagnitude < 100f) continue;
                // Horizontal perpendicular to the road, used both to step the poster off the
                // carriageway and to orient it.
                Vector3 side = Vector3.Cross(Vector3.up, dir.normalized);
                float halfWidth = seg.type != null ? seg.type.width * 0.5f : 5f;
                // Places the poster 30–70% along the segment and offsets it half the road width
                // plus 1.6 to a random side; 5 is used as half width for untyped segments.
                Vector3 pos = Vector3.Lerp(a.position, b.position, 0.3f + (float)rng.NextDouble() * 0.4f) + side * (halfWidth + 1.6f) * (rng.Next(2) == 0 ? 1f : -1f);
                var terrain = Terrain.activeTerrain;
                // SampleHeight is relative to the terrain origin, hence the added terrain
                // position.
                if (terrain != null) pos.y = terrain.SampleHeight(pos) + terrain.transform.position.y;
                // meist der Bürgermeister, manchmal Konkurrenten
                var party = (i % 3 == 2) ? PolicyCatalog.Parties[1 + rng.Next(PolicyCatalog.Parties.Length - 1)] : PolicyCatalog.Parties[0];
                // Every third poster (i = 2, 5, 8, …) shows a random opposition party; the rest
                // use party index 0.
                posters.Add(Poster(pos, Quaternion.LookRotation(side), party));
            }
        }

        GameObject Poster(Vector3 pos, Quaternion rot, Party party)
        {
            var root = new GameObject("Wahlplakat " + party.Short);
            root.transform.SetPositionAndRotation(pos, rot);
            // zwei Stangen
            foreach (float x in new[] { -0.9f, 0.9f })
            {
                var pole = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Colliders are removed so the decoration adds nothing to physics or raycasts.
                Destroy(pole.GetComponent<Collider>());
                pole.transform.SetParent(root.transform, false);
                pole.transform.localPosition = new Vector3(x, 1.2f, 0);
                pole.transform.localScale = new Vector3(0.08f, 2.4f, 0.08f);
                if (poleMaterial != null) pole.GetComponent<Renderer>().sharedMaterial = poleMaterial;
            }
            // Plakat
            var board = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(board.GetComponent<Collider>());
            board.name = "Plakat";
            board.transform.SetParent(root.transform, false);
            board.transform.localPosition = new Vector3(0, 1.9f, 0);
            board.transform.localScale = new Vector3(2.1f, 1.4f, 0.06f);
            var r = board.GetComponent<Renderer>();
            if (posterMaterial != null) r.sharedMaterial = posterMaterial;
            // A property block tints each poster in its party color without creating a material
            // instance per poster; it needs a shader that exposes _BaseColor.
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor("_BaseColor", party.Color);
            r.SetPropertyBlock(mpb);

            // Streifen vor dem Plakat
            var nose = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(nose.GetComponent<Collider>());
            nose.transform.SetParent(board.transform, false);
            // A child of the board, so these local values are scaled by the board's 2.1 × 1.4 ×
            // 0.06. For example, a depth offset of -0.6 becomes -0.036 and a width of 0.85 becomes
            // 1.785.
            nose.transform.localPosition = new Vector3(0, -0.28f, -0.6f);
            nose.transform.localScale = new Vector3(0.85f, 0.18f, 0.2f);
            if (posterMaterial != null) nose.GetComponent<Renderer>().sharedMaterial = posterMaterial;
            return root;
        }

        void ClearPosters()
        {
            // Unity's null check also catches posters already destroyed elsewhere.
            foreach (var p in posters) if (p != null) Destroy(p);
            posters.Clear();
        }

        // ---- Persistenz ------------------------------------------------------------

        /// <summary>Spielstand erfassen.</summary>
        public State Capture() => new State {
            funds = Funds, boost = Boost, posters = postersUsed, debate = debateHeld,
            cityMoney = UsedCityMoney, promise = promise, promiseToKeep = promiseToKeep,
            broken = BrokenPromise, promiseDeadline = promiseDeadline, nextSpeech = nextSpeech
        };

        /// <summary>Spielstand anwenden.</summary>
        public void Restore(State s)
        {
            if (s == null) return;
            Funds = s.funds;
            Boost = s.boost; postersUsed = s.posters; debateHeld = s.debate; UsedCityMoney = s.cityMoney;
            // Empty strings become null because the rest of the class tests promise fields against
            // null only.
            promise = string.IsNullOrEmpty(s.promise) ? null : s.promise;
            promiseToKeep = string.IsNullOrEmpty(s.promiseToKeep) ? null : s.promiseToKeep;
            BrokenPromise = string.IsNullOrEmpty(s.broken) ? null : s.broken;
            promiseDeadline = s.promiseDeadline; nextSpeech = s.nextSpeech;
            // Posters are not saved themselves; they are regenerated from the year-based seed.
            if (postersUsed) SpawnPosters();
            Changed?.Invoke();
        }

        /// <summary>Spielstand.</summary>
        [Serializable] public class State
        {
            /// <summary>
            /// Matches the initial Funds, so a State without a saved value starts with the same
            /// fund.
            /// </summary>
            public int funds = 20000;
            public float boost;
            public bool posters, debate, cityMoney;
            public string promise, promiseToKeep, broken;
            public double promiseDeadline, nextSpeech;
        }
    }
}
