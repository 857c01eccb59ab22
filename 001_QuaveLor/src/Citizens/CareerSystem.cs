/*
 * Simulates citizens' working lives from the game clock. Each day it recounts staff per job level
 * at every workplace and tallies businesses by kind. It then walks every housed citizen to accrue
 * experience and notice vanished workplaces, and gives each one a review roughly every 30 days,
 * staggered by id. A review may dismiss, promote, move or set the citizen up in business.
 * Self-employed citizens instead get their business health adjusted, which sets their daily income
 * and can end in bankruptcy. Short-lived mood effects are kept per citizen id and read through
 * MoodOf, and Capture/Restore save businesses and the monthly counters.
 */
using System.Collections.Generic;
using UnityEngine;
using QuaveLor.Building;
using QuaveLor.Core;

namespace QuaveLor.Citizens
{
    /// <summary>
    /// Berufsleben der Bürger: Beförderungen per Erfahrung, Kündigungen,
    /// Jobwechsel und Gründung eigener Kleinbetriebe. Eigenständige Firmen
    /// wachsen und schrumpfen mit Talent, Versorgung, Steuersatz und
    /// Viertel; der Chef verdient das Geschäftsergebnis.
    /// </summary>
    public class CareerSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the static helpers MoodOf and SelfEmployedIncome fall back to fixed values
        /// while it is null.
        /// </summary>
        public static CareerSystem Instance { get; private set; }

        /// <summary>
        /// Resolved in Start; if economy or utilities stay null, tax and power effects are simply
        /// skipped everywhere.
        /// </summary>
        GameClock clock;
        CitizenSystem citizens;
        CityEconomy economy;
        QuaveLor.Utilities.UtilityNetwork utilities;

        /// <summary>
        /// Keyed by the owner's citizen id, so a citizen can hold at most one business; entries are
        /// dropped once the owner no longer exists.
        /// </summary>
        readonly Dictionary<int, Business> businesses = new Dictionary<int, Business>();
        /// <summary>
        /// Citizen id to (last day the effect lasts, mood value); a citizen holds one entry, so a
        /// newer event overwrites an older one.
        /// </summary>
        readonly Dictionary<int, (int until, float mood)> moods = new Dictionary<int, (int, float)>();
        /// <summary>
        /// Per workplace, a four-slot headcount for job levels 0 to 3, rebuilt daily and patched in
        /// place on promotion.
        /// </summary>
        readonly Dictionary<PlacedBuilding, int[]> levelCounts = new Dictionary<PlacedBuilding, int[]>();
        /// <summary>
        /// Dismissals per workplace in the running month, cleared by OnMonth after reporting.
        /// </summary>
        readonly Dictionary<PlacedBuilding, int> firedAt = new Dictionary<PlacedBuilding, int>();
        /// <summary>
        /// Number of businesses of each kind, rebuilt daily and used as the competition count.
        /// </summary>
        readonly Dictionary<string, int> kindCounts = new Dictionary<string, int>();

        // Gründbare Kleinbetriebe: Art, benötigte Bildung, braucht Ladenlokal,
        // typischer Tagesgewinn eines guten Betriebs
        static readonly (string kind, Education min, bool shop, int income)[] Kinds = {
            ("Kiosk", Education.Ohne, true, 1900),
            ("Café", Education.Ohne, true, 2300),
            ("Friseursalon", Education.Ausbildung, true, 2400),
            ("Fahrradladen", Education.Ausbildung, true, 2500),
            ("Schreinerei", Education.Ausbildung, false, 2900),
            ("Elektrobetrieb", Education.Ausbildung, false, 3100),
            ("Malerbetrieb", Education.Ausbildung, false, 2700),
            ("Online-Shop", Education.Abitur, false, 2600),
            ("Grafikbüro", Education.Abitur, false, 2800),
            ("IT-Dienstleister", Education.Studium, false, 4200),
            ("Architekturbüro", Education.Studium, false, 4000),
            ("Beratung", Education.Studium, false, 3800),
        };

        /// <summary>
        /// Serializable for saving; the shop reference is not saved, so after loading only shopPos
        /// remains and UpdateBusiness re-finds the building with ShopAt.
        /// </summary>
        [System.Serializable]
        public class Business
        {
            /// <summary>
            /// Citizen id of the owner, also used as the dictionary key on Restore.
            /// </summary>
            public int owner;
            public string name;
            public string kind;
            public bool hasShop;
            [System.NonSerialized] public PlacedBuilding shop;
            public Vector3 shopPos;
            public float health;     // 0..1 Geschäftslage
            public int founded;
            /// <summary>
            /// Consecutive reviews with health below 0.2; four in a row trigger bankruptcy.
            /// </summary>
            public int monthsInRed;
            public int lastIncome;   // zuletzt ausgegebener Tagesgewinn
        }
        [System.Serializable]
        public class Stats
        {
            /// <summary>
            /// closures counts adults whose workplace disappeared, not closed businesses.
            /// </summary>
            public int promotions, dismissals, quits, closures, founded, bankrupt;
        }

        [System.Serializable]
        public class State
        {
            public List<Business> businesses = new List<Business>();
            public Stats thisMonth, lastMonth;
        }
        public Stats ThisMonth { get; private set; } = new Stats();
        public Stats LastMonth { get; private set; } = new Stats();
        /// <summary>
        /// Counts business entries, not citizens carrying the SelfEmployed flag.
        /// </summary>
        public int SelfEmployedCount => businesses.Count;
        /// <summary>
        /// Recomputed daily: job seekers without work for more than 360 days.
        /// </summary>
        public int LongTermUnemployed { get; private set; }

        void Awake() { Instance = this; }

        void Start()
        {
            clock = GameClock.Instance;
            citizens = CitizenSystem.Instance;
            economy = FindAnyObjectByType<CityEconomy>();
            utilities = FindAnyObjectByType<QuaveLor.Utilities.UtilityNetwork>();
            if (clock != null)
            {
                clock.DayPassed += OnDay;
                clock.MonthPassed += OnMonth;
            }
        }

        void OnDestroy()
        {
            if (clock != null) { clock.DayPassed -= OnDay; clock.MonthPassed -= OnMonth; }
        }

        /// <summary>
        /// Whole elapsed days; 0 without a clock, so durations then never grow.
        /// </summary>
        int Today => clock != null ? (int)clock.ElapsedDays : 0;
        string Date => clock != null ? clock.DateText : "";

        /// <summary>
        /// Turns a yearly probability into one roll per review, which happens about monthly: 0.35
        /// per year gives about 0.029 per roll.
        /// </summary>
        static bool RollMonth(float perYear) => Random.value < perYear / 12f;

        void OnMonth()
        {
            // Strukturmeldungen bei Mehrfachentlassung desselben Betriebs
            foreach (KeyValuePair<PlacedBuilding, int> kv in firedAt)
            {
                // Only workplaces with five or more dismissals this month get a news report;
                // destroyed buildings compare equal to null and are skipped.
                if (kv.Key != null && kv.Value >= 5)
                    QuaveLor.Politics.MediaSystem.Instance?.Report(
                        "Entlassungen bei " + kv.Key.Definition.displayName,
                        kv.Value + " Beschäftigte haben ihre Kündigung bekommen. Der Betrieb kämpft mit Problemen.", -0.05f, false);
            }
            firedAt.Clear();

            // The finished month's object becomes LastMonth and a fresh one starts counting.
            LastMonth = ThisMonth;
            ThisMonth = new Stats();
        }

        void OnDay()
        {
            if (citizens == null || clock == null) return;
            int today = Today;

            // Counts must be current before reviews, because TryPromote checks free senior seats
            // against them.
            CountLevels();
            kindCounts.Clear();
            foreach (Business bb in businesses.Values)
            {
                kindCounts.TryGetValue(bb.kind, out int k); kindCounts[bb.kind] = k + 1;
            }

            int longTerm = 0;
            // Iterates a snapshot so reviews that change jobs cannot disturb the loop.
            foreach (Citizen c in new List<Citizen>(citizens.All))
            {
                if (c.Home == null) continue;
                Track(c, today);
                // Long-term means over 360 days since UnemployedSince.
                if (c.WantsJob && !c.Employed && c.UnemployedSince >= 0 && today - c.UnemployedSince > 360)
                    longTerm++;
                // Spreads reviews: each citizen is reviewed when Id plus the clock's day is a
                // multiple of 30.
                if ((c.Id + clock.Day) % 30 == 0) Review(c, today);
            }
            LongTermUnemployed = longTerm;

            // Geschäfte, deren Inhaber es nicht mehr gibt
            List<int> gone = null;
            // Keys are collected first and removed afterwards, since removing from a dictionary
            // during enumeration throws.
            foreach (int key in businesses.Keys)
                if (citizens.ById(key) == null) (gone ??= new List<int>()).Add(key);
            if (gone != null) foreach (int key in gone) businesses.Remove(key);
        }

        // Erfahrung sammeln, Quereinsteiger nachjustieren
        void Track(Citizen c, int today)
        {
            // Abgeschlossene Bildung ohne Erfahrungswert: geschätzter Berufseinstieg
            if (c.Experience == 0f && c.Stage == LifeStage.Erwachsener && c.Age > 20)
            {
                // Estimated career start age by education; e.g. a 40-year-old with Abitur gets
                // (40-21) times 0.6 to 0.95, i.e. 11.4 to 18.05 years.
                int start = c.Education == Education.Studium ? 26 : c.Education == Education.Abitur ? 21 : 19;
                c.Experience = Mathf.Max(0f, (c.Age - start) * Random.Range(0.6f, 0.95f));

                // Typische Laufbahn bis zum heutigen Alter nach Berufserfahrung,
                // begrenzt durch Ausbildung und Arbeitsplatz – mit etwas Zufall.
                float roll = Random.value;
                // Starting level from experience with chance: 10+ years gives level 3 in 25 % of
                // rolls, 5+ years level 2 in 50 %, else level 1 from 1.5 years.
                int target =
                    (c.Experience >= 10f && roll < 0.25f) ? 3
                    : (c.Experience >= 5f && roll < 0.5f) ? 2
                    : (c.Experience >= 1.5f) ? 1 : 0;
                // Without a workplace the cap depends only on education, matching MaxLevel's
                // education cap.
                int cap = c.Work != null ? MaxLevel(c, c.Work)
                    : c.Education == Education.Studium ? 3 : c.Education == Education.Ohne ? 1 : 2;
                c.JobLevel = Mathf.Min(target, cap);
                // Initial performance centred on talent: talent 0.6 gives 0.6 plus or minus 0.1.
                c.Performance = Mathf.Clamp01(0.3f + c.Talent * 0.5f + Random.Range(-0.1f, 0.1f));
            }

            // Remembers the workplace name so its later disappearance can be detected.
            if (c.Work != null && c.WorkName == null)
            {
                c.WorkName = c.Work.Definition.displayName;
                if (c.JobSince == 0) c.JobSince = today;
            }
            // Work gone but a name still stored means the building vanished; only adults get a
            // memory, a closure count and an unemployment start.
            if (c.Work == null && c.WorkName != null && !c.SelfEmployed)
            {
                if (c.Stage == LifeStage.Erwachsener)
                {
                    c.Remember(Date, "Arbeitsplatz verloren: " + c.WorkName + " gibt es nicht mehr");
                    ThisMonth.closures++;
                    c.UnemployedSince = today;
                }
                c.WorkName = null;
            }
            // One year of experience per 360 employed days.
            if (c.Employed && c.WantsJob) c.Experience += 1f / 360f;
            if (c.WantsJob && !c.Employed && c.UnemployedSince < 0) c.UnemployedSince = today;

            // Rentner gibt seinen Betrieb auf
            if (c.Stage == LifeStage.Rentner && c.SelfEmployed) CloseBusiness(c, "Geht in Rente und gibt den Betrieb auf");
        }

        // Hierarchie: wie viele der Belegschaft stehen auf welcher Stufe
        void CountLevels()
        {
            // Self-employed citizens are left out, so business owners never occupy seats in the
            // hierarchy.
            levelCounts.Clear();
            foreach (Citizen c in citizens.All)
            {
                if (c.Work == null || c.SelfEmployed) continue;
                if (!levelCounts.TryGetValue(c.Work, out int[] n)) levelCounts[c.Work] = n = new int[4];
                // Clamped so an out-of-range level cannot overflow the four slots.
                n[Mathf.Clamp(c.JobLevel, 0, 3)]++;
            }
        }

        // 30-Tage-Leistungsprüfung
        void Review(Citizen c, int today)
        {
            if (!c.WantsJob) return;
            // Needs values are divided by 100, so they are taken as 0 to 100.
            float healthFactor = c.Needs[3] / 100f; // Arbeitsmotivation
            // Weights add up to 1; talent 0.6, happiness 70, need 50 and a random 0.5 give 0.27 +
            // 0.175 + 0.075 + 0.075 = 0.595.
            float eval = Mathf.Clamp01(0.45f * c.Talent + 0.25f * c.Happiness / 100f
                + 0.15f * healthFactor + 0.15f * Random.value);
            // Moves performance halfway toward the new evaluation, so one bad month does not wipe
            // out a good record.
            c.Performance = Mathf.Lerp(c.Performance, eval, 0.5f);

            // Owners are handled entirely by UpdateBusiness and never reach firing or founding.
            if (c.SelfEmployed) { UpdateBusiness(c, today); return; }

            if (c.Work != null)
            {
                float distress = Distress(c.Work);
                // Kündigung nur in Krisen oder bei schlechter Leistung.
                float firing = 0.015f + (c.Performance < 0.35f ? 0.10f : c.Performance < 0.5f ? 0.03f : 0f)
                    + distress * 0.30f;
                // Yearly firing chance; performance 0.4 with no distress gives 0.045, about 0.004
                // per review, scaled by the law factor.
                if (RollMonth(firing * Politics.LawSystem.Factor("kuendigung")))
                {
                    // Distress above 0.3 labels the dismissal as job cuts, otherwise as poor
                    // performance.
                    Dismiss(c, distress > 0.3f ? "Stellenabbau" : "Leistung");
                    return;
                }

                // Order matters: a dismissed citizen is not promoted, and a promoted one does not
                // change jobs the same review.
                if (TryPromote(c, today)) return;

                if (TryChange(c)) return;
            }

            // Reached by citizens without a workplace and by employees who neither got promoted
            // nor moved.
            TryFound(c, today);
        }

        /// <summary>Höchste Position, in die jemand mit dieser Ausbildung überhaupt kommt.</summary>
        public static int MaxLevel(Citizen c, PlacedBuilding job)
        {
            // The reachable level is the lower of the building's tier (1 without a job) and the
            // education cap.
            int tier = job != null ? CitizenSystem.JobTier(job.Definition) : 1;
            int cap = c.Education == Education.Studium ? 3 : c.Education == Education.Ohne ? 1 : 2;
            return Mathf.Min(tier, cap);
        }

        /// <summary>
        /// Years of experience needed to reach each level.
        /// </summary>
        static float YearsFor(int level) => level == 1 ? 1.5f : level == 2 ? 5f : 10f;

        bool TryPromote(Citizen c, int today)
        {
            int next = c.JobLevel + 1;
            // Needs room below the cap, enough experience and performance of at least 0.5.
            if (next > MaxLevel(c, c.Work) || c.Experience < YearsFor(next) || c.Performance < 0.5f) return false;

            // Die Leitungsstellen sind rar
            int jobs = c.Work.Definition.jobs;
            // Senior seats are limited: with 80 jobs at most 10 staff at levels 2 and 3 together
            // and at most 2 at level 3, and never fewer than one seat.
            if (next >= 2 && levelCounts.TryGetValue(c.Work, out int[] n))
            {
                int superiors = n[2] + n[3];
                if (next == 2 && superiors >= Mathf.Max(1, jobs / 8)) return false;
                if (next == 3 && n[3] >= Mathf.Max(1, jobs / 40)) return false;
            }
            if (!RollMonth(0.35f * Politics.LawSystem.Factor("befoerderung"))) return false;

            // Adjusts the counts in place so later reviews the same day see the taken seat.
            if (levelCounts.TryGetValue(c.Work, out int[] m)) { m[c.JobLevel]--; m[next]++; }
            c.JobLevel = next;
            c.Remember(Date, "Befördert: " + c.LevelName + " bei " + c.Work.Definition.displayName);
            // Promotion lifts mood by 5 for 90 days.
            moods[c.Id] = (today + 90, 5f);
            ThisMonth.promotions++;
            return true;
        }

        // Wie schlecht es dem Standort geht (0..1)
        float Distress(PlacedBuilding b)
        {
            // Example: unpowered (0.5) plus a tax of 15 (3 × 0.04 = 0.12) gives 0.62 before the
            // law modifier.
            float d = 0f;
            if (utilities != null && !utilities.IsPowered(b)) d += 0.5f;
            if (b.Condition < 0.3f) d += 0.3f;
            if (economy != null)
            {
                int t = b.Definition.category == BuildCategory.Industrie ? economy.IndustrialTax : economy.CommercialTax;
                if (t > 12) d += (t - 12) * 0.04f;
            }
            // Wirtschaftsprogramm: gute Rahmenbedingungen entlasten den Standort
            d -= Politics.LawSystem.Modifier("firmenerfolg");
            return Mathf.Clamp01(d);
        }

        void Dismiss(Citizen c, string reason)
        {
            PlacedBuilding j = c.Work;
            // A higher job-search factor shortens the wait: a draw of 60 days with factor 1.5
            // becomes 40.
            float f = QuaveLor.World.CityServices.Instance != null ? QuaveLor.World.CityServices.Instance.JobSearchFactor : 1f; // 🎓 Berufsberatung
            // The integer Random.Range excludes its upper bound, so the draw is 20 to 89 days.
            int wait = Mathf.RoundToInt(Random.Range(20, 90) / f);
            c.Remember(Date, reason == "Stellenabbau" ? "Gekündigt: Stellenabbau bei " + j.Definition.displayName
                                                      : "Gekündigt bei " + j.Definition.displayName);
            citizens.LeaveJob(c, wait);
            moods[c.Id] = (Today + 120, -6f);
            // j was read before LeaveJob, so the building is still known for the message and the
            // tally.
            firedAt[j] = firedAt.TryGetValue(j, out int n) ? n + 1 : 1;
            ThisMonth.dismissals++;
        }

        // Stellenwechsel: etwas Besseres oder näher dran finden
        bool TryChange(Citizen c)
        {
            float commute = Vector3.Distance(c.Home.transform.position, c.Work.transform.position);
            // Moving is considered only with a commute over 1500 or happiness below 45, then with
            // a 15 % yearly chance.
            bool wantsMove = commute > 1500f || c.Happiness < 45f;
            if (!wantsMove || !RollMonth(0.15f)) return false;

            PlacedBuilding alt = c.Work;
            int tier = CitizenSystem.JobTier(alt.Definition);
            // Long commuters search within 500 less than their current distance; others search
            // within 2500.
            PlacedBuilding neu = citizens.FindJob(c, tier, commute > 1500f ? commute - 500f : 2500f);
            if (neu == null) return false;

            float d2 = Vector3.Distance(c.Home.transform.position, neu.transform.position);
            // A job of the same tier must be at least 400 closer to count; a different tier is
            // accepted regardless of distance.
            if (CitizenSystem.JobTier(neu.Definition) == tier && d2 > commute - 400f) return false;

            string altName = c.Work.Definition.displayName;
            citizens.TakeJob(c, neu, true);
            c.Remember(Date, "Wechselt von " + altName + " zu " + neu.Definition.displayName);
            ThisMonth.quits++;
            return true;
        }

        // Selbstständigkeit: Arbeitslose häufiger als Beschäftigte
        void TryFound(Citizen c, int today)
        {
            // Founders must be 24 to 60, talented enough, not self-employed and past any debt
            // period left by a bankruptcy.
            if (c.SelfEmployed || c.Age < 24 || c.Age > 60 || c.Talent < 0.45f || c.DebtUntil > today) return;
            // Counts as jobless only after more than 90 days without work.
            bool jobless = !c.Employed && c.UnemployedSince >= 0 && Today - c.UnemployedSince > 90;
            if (c.Employed && c.Experience < 3f) return; // braucht Berufserfahrung
            // Yearly chance of 5 % when jobless, 1.2 % when employed, scaled by law and commercial
            // tax.
            float chance = (jobless ? 0.05f : 0.012f) * Politics.LawSystem.Factor("gruendung");
            if (economy != null) chance *= CityEconomy.TaxFactor(economy.CommercialTax);
            if (!RollMonth(chance)) return;

            Found(c, today);
        }

        void Found(Citizen c, int today)
        {
            // Art abhängig von der Ausbildung
            var options = new List<int>();
            // Relies on the Education enum being ordered from lowest to highest.
            for (int i = 0; i < Kinds.Length; i++) if ((int)c.Education >= (int)Kinds[i].min) options.Add(i);
            if (options.Count == 0) return;
            var kind = Kinds[options[Random.Range(0, options.Count)]];

            // If no shop is free, a shop-free kind is drawn instead; with none available founding
            // is abandoned.
            PlacedBuilding shop = kind.shop ? FreeShop(c.Home.transform.position) : null;
            if (kind.shop && shop == null)
            {
                List<int> shoplessOptions = options.FindAll(i => !Kinds[i].shop);
                if (shoplessOptions.Count == 0) return;
                kind = Kinds[shoplessOptions[Random.Range(0, shoplessOptions.Count)]];
            }

            // Starting health around 0.45 plus 0.2 × talent, with up to 0.1 noise either way.
            Business b = new Business
            {
                owner = c.Id, kind = kind.kind, name = kind.kind + " " + c.LastName,
                hasShop = shop != null, shopPos = shop != null ? shop.transform.position : Vector3.zero,
                shop = shop, health = Mathf.Clamp01(0.45f + c.Talent * 0.2f + Random.Range(-0.1f, 0.1f)),
                founded = today, lastIncome = kind.income,
            };

            // A shop owner is placed as worker in the shop; a shop-free founder leaves any current
            // job with no wait.
            if (shop != null) citizens.TakeJob(c, shop, true);
            else if (c.Work != null) citizens.LeaveJob(c, 0);
            c.SelfEmployed = true;
            c.UnemployedSince = -1;
            c.WorkName = shop != null ? shop.Definition.displayName : null;

            businesses[c.Id] = b;
            c.Remember(Date, "Macht sich selbstständig: " + b.name);
            moods[c.Id] = (today + 90, 4f);
            ThisMonth.founded++;
        }

        // Freier Laden im Umkreis: Gewerbe, passende Größe, noch nicht belegt
        PlacedBuilding FreeShop(Vector3 near)
        {
            var used = new HashSet<PlacedBuilding>();
            foreach (Business bb in businesses.Values) if (bb.shop != null) used.Add(bb.shop);

            PlacedBuilding best = null;
            // Searches within a radius of 1500, compared as squared distances.
            float bestD = 1500f * 1500f;
            foreach (PlacedBuilding b in citizens.JobSites)
            {
                if (b == null) continue;
                // Only commercial buildings of non-high density qualify, and none already held by
                // a business or fully staffed.
                if (b.Definition.category != BuildCategory.Gewerbe || b.Definition.density == Density.Stark) continue;
                if (used.Contains(b) || citizens.WorkersAt(b) >= b.Definition.jobs) continue;
                float d = (b.transform.position - near).sqrMagnitude;
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        // Geschäftslage eigenständiger Bürger
        void UpdateBusiness(Citizen c, int today)
        {
            // A flag without a business entry is reset to not self-employed.
            if (!businesses.TryGetValue(c.Id, out Business b)) { c.SelfEmployed = false; return; }
            // Re-links the shop after loading, and bankrupts the owner if no building is found at
            // the saved position.
            if (b.hasShop && b.shop == null) b.shop = ShopAt(b.shopPos);
            if (b.hasShop && b.shop == null) { Bankrupt(c, b, "Das Ladenlokal gibt es nicht mehr"); return; }

            // Talent 0.7 and performance 0.6 add 0.016 + 0.006, plus noise of up to ±0.12.
            float delta = (c.Talent - 0.5f) * 0.08f + (c.Performance - 0.5f) * 0.06f + Random.Range(-0.12f, 0.12f);
            if (economy != null) delta += (CityEconomy.TaxFactor(economy.CommercialTax) - 1f) * 0.1f;
            delta += Politics.LawSystem.Modifier("firmenerfolg");
            if (b.shop != null)
            {
                var n = QuaveLor.World.NeighborhoodSystem.Instance?.At(b.shop.transform.position);
                // Neighbourhood score 80 adds 0.05, score 20 subtracts 0.05.
                if (n != null) delta += (n.Score - 50f) / 600f; // Kundschaft kommt aus dem Viertel
                if (utilities != null && !utilities.IsPowered(b.shop)) delta -= 0.1f;
                delta -= VacationSystem.ShareAway * 0.3f; // Inhaber im Urlaub ☀️
            }
            int same = kindCounts.TryGetValue(b.kind, out int counted) ? counted : 1;
            // Competition penalty: 3 kiosks with 3000 inhabitants give 3 - 2 = 1, i.e. -0.02.
            delta -= Mathf.Max(0f, same - CityStats.Population / 1500f) * 0.02f; // Konkurrenz
            // Extra -0.02 during the first 720 days.
            if (today - b.founded < 720) delta -= 0.02f; // Gründungsjahr
            b.health = Mathf.Clamp01(b.health + delta);

            // Falls back to 2500 if the kind is not in the table.
            int wage = 2500;
            foreach (var k in Kinds) if (k.kind == b.kind) wage = k.income;
            // Income runs from 0.2 to 1.9 times the typical value; a café at health 0.5 earns 2300
            // × 1.05 = 2415.
            b.lastIncome = Mathf.RoundToInt(wage * Mathf.Lerp(0.2f, 1.9f, b.health));

            b.monthsInRed = b.health < 0.2f ? b.monthsInRed + 1 : 0;
            if (b.monthsInRed >= 4) Bankrupt(c, b, "Insolvenz");
        }

        PlacedBuilding ShopAt(Vector3 p)
        {
            foreach (PlacedBuilding b in citizens.JobSites)
                if (b != null && (b.transform.position - p).sqrMagnitude < 1f) return b;
            return null;
        }

        /// <summary>
        /// Bankruptcy leaves a 30-day job search and 1080 days of debt, which blocks new founding
        /// and lowers mood.
        /// </summary>
        void Bankrupt(Citizen c, Business b, string reason)
        {
            int today = Today;
            businesses.Remove(c.Id);
            c.SelfEmployed = false;
            if (c.Work != null) citizens.LeaveJob(c, 30);
            c.UnemployedSince = today;
            c.JobSearchUntil = today + 30;
            c.DebtUntil = today + 1080;
            c.WorkName = null;
            c.Remember(Date, reason + ": " + b.name + " muss schließen");
            moods[c.Id] = (today + 180, -8f);
            ThisMonth.bankrupt++;
            // Only businesses with a shop make the news.
            if (b.hasShop)
                QuaveLor.Politics.MediaSystem.Instance?.Report(
                    "Aus für " + b.name, "Nach " + Mathf.Max(1, (today - b.founded) / 30) + " Monaten schließt " + b.name + ". " + c.FullName + " steht vor einem Schuldenberg.", 0f, false);
        }

        /// <summary>
        /// Unlike Bankrupt, this leaves employment, debt and unemployment dates untouched.
        /// </summary>
        void CloseBusiness(Citizen c, string text)
        {
            businesses.Remove(c.Id);
            c.SelfEmployed = false;
            c.Remember(Date, text);
        }

        /// <summary>Gibt zuletzt ausbezahlten Tagesgewinn für die Bürgerliste.</summary>
        public static int SelfEmployedIncome(Citizen c)
        {
            // Citizens without a business entry are shown with a fixed 1800.
            if (Instance != null && Instance.businesses.TryGetValue(c.Id, out Business b)) return b.lastIncome;
            return 1800;
        }

        public Business BusinessOf(Citizen c)
        {
            return c != null && businesses.TryGetValue(c.Id, out Business b) ? b : null;
        }

        /// <summary>Inhaber eines Ladenlokals.</summary>
        public Business OwnerOf(PlacedBuilding shop)
        {
            if (shop == null) return null;
            // Linear search over all businesses; the first match wins.
            foreach (Business x in businesses.Values) if (x.shop == shop) return x;
            return null;
        }

        /// <summary>Gewerbesteuer des laufenden Monats (Richtwert aus den Gewinnen).</summary>
        public int MonthTradeTax
        {
            get
            {
                // The base rate of 12 % scales with commercial tax over 9: a tax of 9 gives 12 %,
                // a tax of 12 gives 16 %.
                float rate = 0.12f * (economy != null ? economy.CommercialTax / 9f : 1f);
                int profit = 0;
                foreach (Business b in businesses.Values) profit += b.lastIncome;
                return Mathf.RoundToInt(profit * rate);
            }
        }

        /// <summary>
        /// Thresholds are exclusive, so exactly 0.75 counts as "läuft gut".
        /// </summary>
        public static string HealthName(float h)
            => h > 0.75f ? "läuft hervorragend" : h > 0.5f ? "läuft gut" : h > 0.3f ? "läuft mäßig" : "steht schlecht da";

        /// <summary>
        /// Adds an active event mood, a business term (health 0.8 gives +2.8) and -4 while in debt;
        /// expired events are removed here on read.
        /// </summary>
        public static float MoodOf(Citizen c, int today)
        {
            if (Instance == null) return 0f;
            float m = 0f;
            if (Instance.moods.TryGetValue(c.Id, out var mm))
            {
                if (mm.until > today) m += mm.mood;
                else Instance.moods.Remove(c.Id);
            }
            if (c.SelfEmployed && Instance.businesses.TryGetValue(c.Id, out Business b))
                m += (b.health - 0.45f) * 8f;
            if (c.DebtUntil > today) m -= 4f;
            return m;
        }

        // ---------------------------------------------------------- Speichern

        public State Capture()
        {
            // Copies live shop positions into shopPos first, because the shop reference itself is
            // not saved.
            State s = new State { thisMonth = ThisMonth, lastMonth = LastMonth };
            foreach (Business b in businesses.Values)
            {
                if (b.shop != null) b.shopPos = b.shop.transform.position;
                s.businesses.Add(b);
            }
            return s;
        }

        /// <summary>
        /// Moods are not saved and start empty; shop links are rebuilt at the owner's next review
        /// through ShopAt.
        /// </summary>
        public void Restore(State s)
        {
            if (s == null) return;
            businesses.Clear();
            moods.Clear();
            if (s.businesses != null) foreach (Business b in s.businesses) businesses[b.owner] = b;
            ThisMonth = s.thisMonth ?? new Stats();
            LastMonth = s.lastMonth ?? new Stats();
        }
    }
}
