/*
 * Runs the city's housing market once per game day: it prices flats, computes each household's
 * rent burden, lets some households leave or move to a better flat, and brings in new households
 * when the city is attractive and has free space. Each day, OnDay calls UpdateBurdens and
 * RefreshPlaces to rebuild the park, loud-place and vacancy lists, then picks leavers, movers and
 * arrivals. Every move passes StartMove, then BeginMove, then Complete. Space is held in the
 * reserved map from BeginMove until Complete, so FreeSpace already excludes people on their way.
 * Moves with road access wait in a queue that Update releases one at a time as moving trucks,
 * within the maxMovingTrucks limit.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.Utilities;
using UnityEngine;

namespace QuaveLor.Citizens
{
    /// <summary>
    /// The housing market: rents follow building size, location and condition. Households leave
    /// the city when rent burden or unhappiness gets bad, and dissatisfied ones look for a better
    /// free apartment. When the city is attractive and flats stand empty, families move in.
    /// Moves across town drive a moving lorry along the roads.
    /// </summary>
    public class HousingMarket : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake. The last instance to wake wins if several exist.
        /// </summary>
        public static HousingMarket Instance { get; private set; }

        [Tooltip("Grundmiete pro Haushalt und Monat in einem kleinen Haus")]
        [SerializeField] private int baseRent = 620;
        [SerializeField] private int maxArrivalsPerDay = 40;
        [Tooltip("Höchstens so viele Umzugswagen gleichzeitig; alle weiteren ziehen ohne sichtbaren Wagen um")]
        [SerializeField] private int maxMovingTrucks = 6;
        [Tooltip("Sekunden zwischen zwei abfahrenden Umzugswagen (damit sie nicht gestapelt starten)")]
        [SerializeField] private float dispatchInterval = 1.5f;
        /// <summary>
        /// Moves waiting for a truck. Update releases one per dispatchInterval, and together with
        /// driving it is measured against maxMovingTrucks.
        /// </summary>
        private readonly Queue<PendingMove> dispatch = new Queue<PendingMove>();
        private float dispatchTimer;
        /// <summary>
        /// Trucks on the road, both for moves and for departures. Their arrival callbacks decrement
        /// it, clamped at zero.
        /// </summary>
        private int driving;
        [SerializeField] private GameClock clock;
        [SerializeField] private CitizenSystem citizens;
        [SerializeField] private QuaveLor.Roads.RoadGraph graph;
        [SerializeField] private QuaveLor.Traffic.TrafficSystem traffic;
        [SerializeField] private UtilityNetwork utilities;

        public int Apartments { get; private set; }
        public int FreeApartments { get; private set; }
        public float VacancyRate => Apartments == 0 ? 0f : FreeApartments / (float)Apartments;
        public float AverageRent { get; private set; }
        public float AverageBurden { get; private set; }       // rent / income
        public int Seekers { get; private set; }                // households wanting to change
        public int Brokers { get; private set; }                // real-estate offices in the city
        public int ArrivalsThisMonth { get; private set; }
        public int DeparturesThisMonth { get; private set; }
        public int MovesThisMonth { get; private set; }
        public int ArrivalsToday { get; private set; }
        public int DeparturesToday { get; private set; }
        public float Attractiveness { get; private set; }
        /// <summary>
        /// Counts queued moves as well as trucks already driving, matching the limit check in
        /// BeginMove and Leave.
        /// </summary>
        public int MovingTrucks => driving + dispatch.Count;

        /// <summary>
        /// Starts at -1, so the first day always resets the monthly counters.
        /// </summary>
        int lastMonth = -1;
        /// <summary>
        /// People per building who hold a place but have not arrived yet. BeginMove adds to it, and
        /// Complete subtracts from it before re-checking space.
        /// </summary>
        readonly Dictionary<PlacedBuilding, int> reserved = new Dictionary<PlacedBuilding, int>();
        /// <summary>
        /// Every started move until Complete removes it. Removal is the marker that a move is
        /// finished, and it stops a queued or driving move from completing twice.
        /// </summary>
        readonly List<PendingMove> pending = new List<PendingMove>();
        readonly List<PlacedBuilding> vacancies = new List<PlacedBuilding>();
        readonly List<PlacedBuilding> parks = new List<PlacedBuilding>();
        readonly List<PlacedBuilding> loud = new List<PlacedBuilding>();

        /// <summary>Fired after moves change anything about households or empty flats.</summary>
        public event System.Action Changed;

        void Awake() => Instance = this;

        void OnEnable()
        {
            // Subscribing in OnEnable and unsubscribing in OnDisable keeps the handler from being
            // added twice when the component is re-enabled.
            if (clock != null) clock.DayPassed += OnDay;
        }

        void OnDisable()
        {
            if (clock != null) clock.DayPassed -= OnDay;
        }

        /// <summary>A move under way, possibly by moving lorry through the city.</summary>
        class PendingMove
        {
            public int Size;
            public PlacedBuilding To;
            public bool Driving;
            public int Seed;
            public int Household = -1;      // -1: arrivals
            public int FromNode = -1;
            public int ToNode = -1;
        }

        void Update()
        {
            // The timer only counts down while something is queued, so after an idle spell the
            // first truck leaves on the next frame.
            if (dispatch.Count == 0 || (dispatchTimer -= Time.deltaTime) > 0f) return;
            dispatchTimer = dispatchInterval;
            var move = dispatch.Dequeue();
            if (!pending.Contains(move)) return;                 // cancelled before departure
            // Completion is deferred to the truck's arrival callback. If no truck spawns, the move
            // finishes at once.
            move.Driving = traffic != null && traffic.SpawnTruck(move.FromNode, move.ToNode, () => Complete(move));
            if (move.Driving) driving++;
            else Complete(move);                                  // no road access: move quietly
        }

        float MarketFactor()
        {
            // Rent rises when vacancy is below 6 % and with the number of seekers, clamped to
            // 0.8–1.35. For example, 0 % vacancy and 50 seekers give 1 + 0.18 + 0.1 = 1.28, and 6
            // % vacancy with no seekers gives exactly 1.
            float market = Mathf.Clamp(1f + (0.06f - VacancyRate) * 3f + Seekers * 0.002f, 0.8f, 1.35f);
            var politics = Politics.PoliticsSystem.Instance;
            // An active "mietpreisbremse" policy caps the market factor at 1.02 before the
            // rent-law factor is applied.
            if (politics != null && politics.IsActive("mietpreisbremse")) market = Mathf.Min(market, 1.02f);
            return market * Politics.LawSystem.Factor("miete");  // rent law
        }

        /// <summary>Monthly rent for a flat in this building, lower with poor condition (up to 30 % less).
        /// Premium for size, height, park view and being central — cheaper near loud places.</summary>
        public int RentOf(PlacedBuilding home)
        {
            // Buildings without residents have no rent. Callers then get 0, which keeps burden and
            // scoring finite.
            if (home == null || home.Definition == null || home.Definition.residents <= 0) return 0;
            var def = home.Definition;
            float rent = baseRent;
            if (def.residents > 12) rent *= 1.15f;
            if (def.residents > 60) rent *= 1.2f;
            if (def.height > 30f) rent *= 1.1f;                 // high-rise
            Vector3 p = home.transform.position;
            if (NearAny(p, parks, 160f)) rent *= 1.15f;
            if (NearAny(p, loud, 80f)) rent *= 0.85f;
            // Centrality is the distance from the world origin. At the origin this adds 15 %, and
            // from 1500 units outward it adds nothing.
            rent *= 1f + Mathf.Clamp01(1f - p.magnitude / 1500f) * 0.15f;   // central location
            // Condition is used as a 0..1 lerp parameter: condition 0 gives 70 % of the rent,
            // condition 1 gives full rent.
            rent *= Mathf.Lerp(0.7f, 1f, home.Condition);       // decrepit flats rent for far less
            rent *= World.NeighborhoodSystem.RentAt(p);             // the neighborhood's appetite
            // Rounds to the nearest 10. For example, 620 for a small house with residents 20
            // becomes 713, and at market factor 1 that rounds to 710.
            return Mathf.RoundToInt(rent * MarketFactor() / 10f) * 10;
        }

        static bool NearAny(Vector3 p, List<PlacedBuilding> list, float radius)
        {
            // Compares squared distances, so no square root is taken per building.
            float sqR = radius * radius;
            foreach (var b in list)
                if (b != null && (b.transform.position - p).sqrMagnitude < sqR) return true;
            return false;
        }

        /// <summary>Monthly net income in €. Students live from BAföG or family support;
        /// without aid that is 520 €. Active funds raise pensions and the income of the unemployed.</summary>
        public static int IncomeOf(Citizen c)
        {
            var politics = Politics.PoliticsSystem.Instance;
            // Incomes are fixed amounts per life stage, except for employed adults. Any stage not
            // listed gets 250.
            switch (c.Stage)
            {
                case LifeStage.Rentner:
                    return 1350 + (politics != null && politics.IsActive("seniorenfonds") ? 120 : 0);
                case LifeStage.Student:
                    if (c.Employed) return 1100;                  // working student
                    return politics != null && politics.IsActive("bafoeg") ? 930 : 520;
                case LifeStage.Erwachsener:
                    if (c.SelfEmployed) return Garnish(c, CareerSystem.SelfEmployedIncome(c));  // results = pay
                    if (c.Work == null || c.Work.Definition == null)
                        return 560 + (politics != null && politics.IsActive("arbeitsfonds") ? 80 : 0);  // Bürgergeld
                    int tier = CitizenSystem.JobTier(c.Work.Definition);
                    // Job tier picks the base pay. Tiers other than 2 and 3 pay the lowest rate.
                    int pay = tier == 3 ? 3500 : tier == 2 ? 2500 : 1900;
                    // Experience, skill and schooling pay: a year of experience +25 € (up to 20 years),
                    // skill up to +400 € (talent 0..1), graduates +200 €.
                    pay = Mathf.RoundToInt(pay * (1f + 0.15f * c.JobLevel))  // promotions pay more
                          + Mathf.RoundToInt(Mathf.Min(c.Experience, 20f) * 25f)
                          + Mathf.RoundToInt(c.Talent * 400f)
                          + (c.Education == Education.Studium ? 200 : 0);
                    // For example, tier 2, JobLevel 1, 10 years of experience, talent 0.5 and
                    // Studium give 2875 + 250 + 200 + 200 = 3525. An active debt then cuts this to
                    // 2644.
                    return Garnish(c, pay);
                default:
                    return 250;
            }
        }

        /// <summary>An active levy takes a quarter of an indebted person's net income.</summary>
        static int Garnish(Citizen c, int income)
        {
            var clock = GameClock.Instance;
            // Debt counts while DebtUntil lies after the current elapsed day. Without a game
            // clock, income is never reduced.
            return clock != null && c.DebtUntil > (int)clock.ElapsedDays ? Mathf.RoundToInt(income * 0.75f) : income;
        }

        public void UpdateBurdens()
        {
            // Must run first, because RentOf reads the park and loud-place lists that this
            // rebuilds.
            RefreshPlaces();
            float sum = 0f, rentSum = 0f;
            int counted = 0;
            foreach (var hh in citizens.Households)
            {
                // The first member stands for the whole household: its home is used for rent, and
                // every member gets the same burden.
                if (hh.Count == 0 || hh[0].Home == null) continue;
                int income = 0;
                foreach (var c in hh) income += IncomeOf(c);
                // Household size scales the rent: one person pays 0.92 of the flat rent, three pay
                // 1.16.
                float rent = RentOf(hh[0].Home) * (0.8f + 0.12f * hh.Count);
                // Income is floored at 300 so that households with little or no income get a large
                // but finite burden. For example, 812 rent on 2000 income gives 0.406.
                float burden = rent / Mathf.Max(300f, income);
                foreach (var c in hh) c.RentBurden = burden;
                sum += burden;
                rentSum += rent;
                counted++;
            }
            AverageBurden = counted > 0 ? sum / counted : 0f;
            // With no housed households, the average rent falls back to baseRent rather than 0.
            AverageRent = counted > 0 ? rentSum / counted : baseRent;
        }

        void RefreshPlaces()
        {
            parks.Clear();
            loud.Clear();
            vacancies.Clear();
            int livingCount = 0, free = 0, brokers = 0;
            foreach (var b in CityStats.Buildings)
            {
                // Unfinished or undefined buildings count neither as amenities nor as housing.
                if (b == null || !b.IsComplete || b.Definition == null) continue;
                var def = b.Definition;
                if (def.category == BuildCategory.Parks || def.kind == BuildingKind.Zoo) parks.Add(b);
                if ((def.tags & (BuildingTag.Nachtleben | BuildingTag.Rotlicht)) != 0) loud.Add(b);
                if (def.Role == BuildingRole.Maklerbuero) brokers++;
                if (def.residents <= 0) continue;
                livingCount += def.residents;
                // Only buildings with space left after occupants and reservations become
                // vacancies.
                int space = FreeSpace(b);
                if (space > 0) { vacancies.Add(b); free += space; }
            }
            // Residents and free spaces counted in flats of PeoplePerApartment people each.
            Apartments = Mathf.RoundToInt(livingCount / PeoplePerApartment);
            FreeApartments = Mathf.RoundToInt(free / PeoplePerApartment);
            Brokers = brokers;
        }

        public const float PeoplePerApartment = 2.2f;

        /// <summary>
        /// Can go negative if a building holds more people than its definition allows. Callers only
        /// check for values above 0 or at least the size needed.
        /// </summary>
        public int FreeSpace(PlacedBuilding b) =>
            b.Definition.residents - citizens.Occupants(b) - (reserved.TryGetValue(b, out int r) ? r : 0);

        void OnDay()
        {
            if (citizens == null || clock == null) return;
            // Monthly counters reset on the first day of a new month, while the daily counters
            // reset every day.
            if (clock.Month != lastMonth)
            {
                lastMonth = clock.Month;
                DeparturesThisMonth = MovesThisMonth = ArrivalsThisMonth = 0;
            }
            DeparturesToday = ArrivalsToday = 0;
            UpdateBurdens();
            // Each real-estate office adds 0.5, counting at most three offices, so the effort
            // ranges from 1 to 2.5.
            float effort = 1f + Mathf.Min(Brokers, 3) * 0.5f;   // Makler vermitteln aktiv

            // Stay or leave: unhappiness and rent burden push households out; the dissatisfied look around.
            var leaving = new List<int>();
            var seekers = new List<List<Citizen>>();
            foreach (var hh in citizens.Households)
            {
                // Households with a move already under way are neither re-evaluated nor allowed to
                // leave.
                if (hh.Count == 0 || IsPending(hh[0].HouseholdId)) continue;
                float happiness = 0f; foreach (var c in hh) happiness += c.Happiness;
                happiness /= hh.Count;
                float burden = hh[0].RentBurden;
                string complaint = hh[0].Complaint;
                // Below 35 happiness and above 0.55 burden the chances add up. For example,
                // happiness 25 and burden 0.75 give 0.04 + 0.05 = 0.09 per day.
                float leaveChance = (happiness < 35f ? (35f - happiness) * 0.004f : 0f)
                                    + (burden > 0.55f ? (burden - 0.55f) * 0.25f : 0f);
                if (UnityEngine.Random.value < leaveChance) leaving.Add(hh[0].HouseholdId);
                else if (burden > 0.38f
                         || (happiness < 55f && (complaint == "laerm" || complaint == "pendeln" || complaint == "park"
                             || complaint == "miete" || complaint == "zustand" || complaint == "viertel")))
                    seekers.Add(hh);
            }
            // Leavers are collected first and removed afterwards, because Leave changes
            // citizens.Households, which the loop above is iterating.
            foreach (int id in leaving) Leave(id);

            Seekers = seekers.Count;
            // Refreshed after departures so the freed flats count as vacancies for seekers.
            RefreshPlaces();
            // About 8 % of seekers, scaled by effort and rounded up. For example, 30 seekers with
            // two offices give ceil(4.8) = 5 moves.
            int budget = Mathf.CeilToInt(seekers.Count * 0.08f * effort);
            foreach (var hh in seekers)
            {
                if (budget <= 0) break;
                var target = FindBetterHome(hh);
                // A failed search does not use up the budget, so later seekers still get a chance.
                if (target == null) continue;
                budget--;
                StartMove(hh[0].HouseholdId, hh.Count, hh[0].Home, target);
            }

            // Arrivals: only when the city is attractive and has empty flats.
            RefreshPlaces();
            int openJobs = Mathf.Max(0, CityStats.Jobs - citizens.Employed);
            float happinessAvg = citizens.All.Count > 0
                                 ? citizens.AverageHappiness : 65f;
            // Happiness counts 70 %, open jobs 30 % and burden above 0.35 subtracts. For example,
            // happiness 60, 30 open jobs and burden 0.45 give 0.35 + 0.15 - 0.08 = 0.42.
            Attractiveness = Mathf.Clamp((happinessAvg - 45f) / 30f, -1f, 1f) * 0.7f
                             + Mathf.Clamp01(openJobs / 60f) * 0.3f - Mathf.Clamp01(AverageBurden - 0.35f) * 0.8f;
            int freeSpaces = 0;
            foreach (var v in vacancies) freeSpaces += FreeSpace(v);
            if (Attractiveness > 0f && freeSpaces > 0)
            {
                // For example, 50 free spaces, attractiveness 0.42 and effort 1 give ceil(4 ×
                // 0.42) = 2 arrivals.
                int arrivals = Mathf.Min(maxArrivalsPerDay, Mathf.CeilToInt((1f + freeSpaces * 0.06f) * Attractiveness * effort));
                for (int i = 0; i < arrivals; i++)
                {
                    // Multiplying two random values skews sizes toward small households, and the
                    // size always stays between 1 and 4.
                    int size = 1 + Mathf.Min(3, (int)(Random.value * Random.value * 5f));
                    var flat = FindVacancy(size);
                    // Stops at the first size that fits nowhere, even though a smaller household
                    // might still fit.
                    if (flat == null) break;
                    StartMove(-1, size, null, flat);
                }
            }

            // Waiting time: demand the empty flats can't meet counts as seekers.
            Seekers += Mathf.Max(0, Mathf.RoundToInt(Attractiveness * 20f) - freeSpaces);
            UpdateBurdens();
            Changed?.Invoke();
        }

        /// <summary>Does this household already have a move in the pipeline?</summary>
        bool IsPending(int household)
        {
            // A linear scan over moves in progress. Arrivals use -1, so this never matches a real
            // household id as long as those are non-negative.
            foreach (var m in pending) if (m.Household == household) return true;
            return false;
        }

        /// <summary>Best free flat that still fits: cheap, near parks, served, online and with clean air.</summary>
        PlacedBuilding FindVacancy(int size)
        {
            PlacedBuilding best = null;
            float bestScore = float.MinValue;
            foreach (var v in vacancies)
            {
                int space = FreeSpace(v);
                if (space < size) continue;
                // The random term of up to 4 spreads arrivals across similar flats, so they don't
                // all pick the same building.
                float score = -RentOf(v) * 0.01f + (NearAny(v.transform.position, parks, 160f) ? 3f : 0f) + Random.value * 4f;
                if (utilities != null && !utilities.IsServed(v)) score -= 15f;
                if (utilities != null && !utilities.IsPowered(v)) score -= 12f;
                var phone = QuaveLor.Utilities.TelecomSystem.Instance;
                if (phone != null && phone.Nodes > 0 && !phone.HasInternet(v)) score -= 5f;
                // Pollution lowers the score continuously, while missing services, power or
                // internet subtract fixed amounts.
                if (utilities != null) score -= utilities.PollutionAt(v.transform.position) * 10f;  // Vorzug gesunder Wohnlagen
                if (score > bestScore) { bestScore = score; best = v; }
            }
            return best;
        }

        PlacedBuilding FindBetterHome(List<Citizen> members)
        {
            var current = members[0].Home;
            int income = 0; foreach (var c in members) income += IncomeOf(c);
            // Falls back to the current home when no member works. The loop below replaces it
            // before Score is first called, and the local function sees that change because it
            // captures the variable.
            Vector3 work = current.transform.position;
            float Score(PlacedBuilding b)
            {
                float burden = RentOf(b) * (0.8f + 0.12f * members.Count) / Mathf.Max(300f, income);
                // Burden up to 0.3 costs nothing, and every 0.01 above it costs 0.6. Distance to
                // work costs 0.004 per unit.
                float score = -Mathf.Max(0f, burden - 0.3f) * 60f
                              - Vector3.Distance(b.transform.position, work) * 0.004f;
                if (NearAny(b.transform.position, loud, 80f)) score -= 6f;
                if (NearAny(b.transform.position, parks, 160f)) score += 5f;
                return score;
            }
            foreach (var c in members) if (c.Work != null) { work = c.Work.transform.position; break; }

            // Staying gets a bonus of 3, so a candidate must beat the current home by more than
            // that to be chosen.
            float currentScore = Score(current) + 3f;  // inertia: staying is easy
            PlacedBuilding best = null;
            float bestScore = currentScore;
            foreach (var b in vacancies)
            {
                if (b == current) continue;
                // The whole household must fit within the space left after reservations.
                if (FreeSpace(b) < members.Count) continue;
                float score = Score(b);
                if (score > bestScore) { bestScore = score; best = b; }
            }
            return best;
        }

        void StartMove(int household, int size, PlacedBuilding from, PlacedBuilding to)
        {
            // Fixes the new household's randomness now, so a delayed approval still creates the
            // same people.
            int seed = Random.Range(-int.MaxValue, int.MaxValue);
            var lord = LandlordSystem.Instance;
            // The move starts here only when there is no landlord system or the request returns
            // true. Otherwise the only route to BeginMove is the callback passed to RequestMoveIn.
            if (lord != null && !lord.RequestMoveIn(to, size, household, seed, () => BeginMove(household, size, from, to, seed))) return;  // approval first
            BeginMove(household, size, from, to, seed);
        }

        void BeginMove(int household, int size, PlacedBuilding from, PlacedBuilding to, int seed)
        {
            // Checked again here because space may have been taken between the request and the
            // approval.
            if (to == null || FreeSpace(to) < size) return;
            var move = new PendingMove { Household = household, Size = size, To = to, Seed = seed };
            // Space is reserved before the move is queued, so FindVacancy and FindBetterHome no
            // longer offer it.
            reserved[to] = (reserved.TryGetValue(to, out int r) ? r : 0) + size;
            pending.Add(move);
            move.FromNode = from != null ? NodeFor(from) : EntryNode();
            move.ToNode = NodeFor(to);
            // Moves without nodes, with identical nodes or over the truck limit skip the truck and
            // finish immediately.
            if (traffic != null && move.FromNode >= 0 && move.ToNode >= 0
                && move.FromNode != move.ToNode && driving + dispatch.Count < maxMovingTrucks)
                dispatch.Enqueue(move);
            else
                Complete(move);
        }

        void Complete(PendingMove move)
        {
            // Prevents a second completion, and also ignores moves that were never recorded as
            // started.
            if (!pending.Remove(move)) return;
            if (move.Driving) { driving = Mathf.Max(0, driving - 1); move.Driving = false; }
            // The reservation is released before the free-space check, so the household's own
            // reservation does not block its arrival.
            if (move.To != null && reserved.TryGetValue(move.To, out int r))
                reserved[move.To] = Mathf.Max(0, r - move.Size);
            // If the target is unfinished or full, the move is dropped: an arrival never happens,
            // and a moving household stays where it was.
            if (move.To == null || !move.To.IsComplete || FreeSpace(move.To) < move.Size) return;
            if (move.Household < 0)
            {
                citizens.AddHousehold(move.To, move.Size, move.Seed);
                ArrivalsThisMonth++;
                ArrivalsToday++;
            }
            else
            {
                citizens.MoveHousehold(move.Household, move.To);
                MovesThisMonth++;
            }
            Changed?.Invoke();
        }

        void Leave(int household)
        {
            List<Citizen> hh = null;
            foreach (var h in citizens.Households)
                if (h.Count > 0 && h[0].HouseholdId == household) { hh = h; break; }
            if (hh == null) return;
            var from = hh[0].Home;
            // The departing lorry is cosmetic: the household is removed at once whether or not a
            // lorry spawns. It counts in driving until it arrives, so departures stay within
            // maxMovingTrucks too.
            if (traffic != null && from != null && driving + dispatch.Count < maxMovingTrucks)
            {
                // Departing trucks head to EntryNode, the same exit point that arriving moves
                // start from.
                int fromNode = NodeFor(from), toNode = EntryNode();
                if (fromNode >= 0 && toNode >= 0 && fromNode != toNode
                    && traffic.SpawnTruck(fromNode, toNode, () => driving = Mathf.Max(0, driving - 1))) driving++;
            }
            citizens.RemoveHousehold(household);
            DeparturesThisMonth++;
            DeparturesToday++;
        }

        /// <summary>People already on their way into this building.</summary>
        public int IncomingTo(PlacedBuilding b) => reserved.TryGetValue(b, out int r) ? r : 0;

        /// <summary>End of the building's road segment nearest to its entrance.</summary>
        int NodeFor(PlacedBuilding b)
        {
            if (graph == null || b == null) return -1;
            // Uses the building's stored road segment while it still exists. Otherwise it searches
            // within 80 units.
            int seg = b.RoadSegmentId >= 0 && graph.Segment(b.RoadSegmentId) != null
                      ? b.RoadSegmentId
                      : graph.FindSegment(b.transform.position, 80f, out _, out _);
            if (seg < 0) return -1;
            var s = graph.Segment(seg);
            Vector3 entrance = RoadCurve.Flat(b.transform.position);
            // On a tie between both ends, end a is chosen.
            return Vector3.Distance(graph.Node(s.a).position, entrance) <= Vector3.Distance(graph.Node(s.b).position, entrance)
                   ? s.a : s.b;
        }

        /// <summary>Node where removers drive off: a highway end if there is one, else the road
        /// end farthest from the centre.</summary>
        int EntryNode()
        {
            if (graph == null) return -1;
            int best = -1, fallback = -1;
            float bestDist = -1f, fallbackDist = -1f;
            foreach (var s in graph.Segments)
                foreach (int n in new[] { s.a, s.b })
                {
                    // Distance from the world origin stands for distance from the centre.
                    float d = graph.Node(n).position.magnitude;
                    // One-way highways are skipped, presumably so that trucks can drive both in
                    // and out.
                    if (s.type != null && s.type.isHighway && !s.type.oneWay && d > bestDist) { bestDist = d; best = n; }
                    if (d > fallbackDist) { fallbackDist = d; fallback = n; }
                }
            // Returns -1 only when the graph has no segments, and then moves skip the truck.
            return best < 0 ? fallback : best;
        }
    }
}
