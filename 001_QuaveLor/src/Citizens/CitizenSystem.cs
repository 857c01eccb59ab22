/*
 * Keeps every citizen of the city, grouped into households and tied to buildings for home, work,
 * school, hospital and current location. When CityStats raises Changed, Sync sorts the finished
 * buildings into kinds of place, clears links to buildings that are gone, moves or removes
 * households whose home vanished, and fills newly finished homes with generated households. The
 * clock drives everything else: each day citizens age, get school places and jobs, and have their
 * needs, happiness and complaints recalculated. Each hour every citizen picks an activity and a
 * place, and car trips are queued for Update to hand to traffic. Index lazily counts residents,
 * workers and students per building; Capture and Restore save citizens and find buildings again by
 * position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Politics;
using QuaveLor.Utilities;
using Random = UnityEngine.Random;

namespace QuaveLor.Citizens
{
    /// <summary>
    /// Die Einwohner der Stadt: jeder Bürger mit Namen, Haushalt, Wohnung, Arbeit und Schule.
    /// Fertige Wohnhäuser füllen sich (so viele, wie das Haus beim Fertigstellen als Bewohner
    /// trägt), Bürger altern und wechseln die Lebensphase, suchen Arbeit und Schulplätze, leben
    /// ihren Tag und sagen einmal am Tag, wie zufrieden sie sind und was sie am meisten stört.
    /// Lebenslauf, Karriere, Gesundheit und Wohnungsmarkt erledigen die Systeme daneben.
    /// </summary>
    public class CitizenSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points here; the static
        /// GroupsOf reads it to look up household members.
        /// </summary>
        public static CitizenSystem Instance { get; private set; }

        /// <summary>
        /// Looked up once in Start; each of these may be null, and every use is guarded, with a
        /// fixed fallback where a value is needed.
        /// </summary>
        private GameClock clock;
        private CityEconomy economy;
        private UtilityNetwork utilities;
        private Traffic.TrafficSystem traffic;

        /// <summary>
        /// The flat roster that statistics, scheduling and the daily passes iterate; Capture walks
        /// households instead, so each citizen must also sit in exactly one household list.
        /// </summary>
        private readonly List<Citizen> all = new List<Citizen>();
        /// <summary>
        /// Each inner list is one household, and the same list object is the value in
        /// householdById, so adding a member through one is seen by the other; Detach drops an
        /// emptied list from both.
        /// </summary>
        private readonly List<List<Citizen>> households = new List<List<Citizen>>();
        /// <summary>
        /// RemoveCitizen uses the result of removing from this map to ignore a citizen that is
        /// already gone, so removing twice has no effect.
        /// </summary>
        private readonly Dictionary<int, Citizen> byId = new Dictionary<int, Citizen>();
        private readonly Dictionary<int, List<Citizen>> householdById = new Dictionary<int, List<Citizen>>();
        /// <summary>
        /// Restore raises both counters past the highest id it loads, so citizens and households
        /// created afterwards never reuse an id from the save.
        /// </summary>
        private int nextId = 1;          // 0 heißt bei PartnerId: kein Partner
        private int nextHousehold = 1;

        // Gebäude der Stadt, neu sortiert, sobald CityStats eine Änderung meldet
        private List<PlacedBuilding> homes = new List<PlacedBuilding>();
        /// <summary>
        /// Replaced with a new list by SortPlaces, like homes, so a list a caller got from JobSites
        /// or Homes is not changed by a later sort.
        /// </summary>
        private List<PlacedBuilding> jobSites = new List<PlacedBuilding>();
        /// <summary>
        /// These lists are cleared and refilled in place by SortPlaces, unlike homes and jobSites.
        /// </summary>
        private readonly List<PlacedBuilding> schools = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> parks = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> shops = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> leisure = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> nightlife = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> churches = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> culture = new List<PlacedBuilding>();
        /// <summary>
        /// Homes present at the last RememberHomes; a finished home missing from this set counts as
        /// new in Sync and gets filled with households.
        /// </summary>
        private readonly HashSet<PlacedBuilding> knownHomes = new HashSet<PlacedBuilding>();
        /// <summary>
        /// Last known position of each home, so a household whose home has left the home list can
        /// still look for a new one near where it lived.
        /// </summary>
        private readonly Dictionary<PlacedBuilding, Vector3> homePos = new Dictionary<PlacedBuilding, Vector3>();
        /// <summary>
        /// Rebuilt every day by UpdateNeeds for the homes in the list; until then, or for a home
        /// added since, InfoOf returns null and home-based issues are skipped.
        /// </summary>
        private readonly Dictionary<PlacedBuilding, HomeInfo> homeInfo = new Dictionary<PlacedBuilding, HomeInfo>();
        // Car trips of this hour that wait for room on the road, and the homes whose residents
        // last found no parking space on coming home by car
        private readonly List<(Citizen who, PlacedBuilding from, PlacedBuilding to)> carTrips
            = new List<(Citizen, PlacedBuilding, PlacedBuilding)>();
        /// <summary>
        /// Filled and emptied only by Drive, for trips that end at the driver's own home.
        /// </summary>
        private readonly HashSet<PlacedBuilding> noParking = new HashSet<PlacedBuilding>();
        /// <summary>
        /// Starts true so the first Update sorts the buildings; set again by every
        /// CityStats.Changed.
        /// </summary>
        private bool placesDirty = true;

        // Wer wo wohnt, arbeitet und lernt; neu gezählt nach jeder Änderung
        private readonly Dictionary<PlacedBuilding, List<Citizen>> residents = new Dictionary<PlacedBuilding, List<Citizen>>();
        /// <summary>
        /// Per-building counts, rebuilt together with residents by Index; FindJob and AssignSchools
        /// compare them with jobs and studentCapacity.
        /// </summary>
        private readonly Dictionary<PlacedBuilding, int> workers = new Dictionary<PlacedBuilding, int>();
        private readonly Dictionary<PlacedBuilding, int> students = new Dictionary<PlacedBuilding, int>();
        /// <summary>
        /// Set by every change to who lives, works or learns where; the next Index or any query
        /// that calls it recounts.
        /// </summary>
        private bool indexDirty = true;
        /// <summary>
        /// Stays at 60 while the city has no citizens.
        /// </summary>
        private float averageHappiness = 60f;

        /// <summary>
        /// Number of citizens per spoken complaint key, rebuilt from scratch by Reevaluate and by
        /// Restore.
        /// </summary>
        private readonly Dictionary<string, int> complaintCounts = new Dictionary<string, int>();
        /// <summary>
        /// Scratch list reused by Issues for one citizen at a time; its contents are only valid
        /// until the next call.
        /// </summary>
        private readonly List<(string key, float weight)> issues = new List<(string, float)>();

        /// <summary>Was eine Wohnung in ihrer Umgebung hat (einmal am Tag ermittelt).</summary>
        private class HomeInfo
        {
            /// <summary>
            /// Road stays 1 for a home without a road segment, which clears the 0.5 threshold, so
            /// no road penalty or road issue applies.
            /// </summary>
            public bool Served = true, Powered = true, Internet = true;
            public bool Park, Shop, Police, Hospital, Doctor, Culture, Noise, NoParking;
            public float Pollution, Crime = 1f, Road = 1f, Mood;
            public PlacedBuilding Leisure, Night, Church;
        }

        /// <summary>
        /// Both hand out the live lists, not copies.
        /// </summary>
        public List<Citizen> All => all;
        public List<List<Citizen>> Households => households;

        /// <summary>Fertige Wohnhäuser.</summary>
        public List<PlacedBuilding> Homes { get { if (placesDirty) Sync(); return homes; } }

        /// <summary>Fertige Gebäude mit Arbeitsplätzen.</summary>
        public List<PlacedBuilding> JobSites { get { if (placesDirty) Sync(); return jobSites; } }

        /// <summary>
        /// Runs Index first so the mean includes the latest happiness values.
        /// </summary>
        public float AverageHappiness { get { Index(); return averageHappiness; } }
        public IReadOnlyDictionary<string, int> ComplaintCounts => complaintCounts;

        /// <summary>Wege, die die Bürger seit Mitternacht zurückgelegt haben.</summary>
        public int TripsToday { get; private set; }

        /// <summary>Erwerbsfähige: Erwachsene zwischen Ausbildung und Rente.</summary>
        public int Adults { get { int n = 0; foreach (var c in all) if (c.WantsJob) n++; return n; } }
        /// <summary>
        /// These counters scan the whole roster on every read.
        /// </summary>
        public int Employed { get { int n = 0; foreach (var c in all) if (c.WantsJob && c.Employed) n++; return n; } }
        public int Retired { get { int n = 0; foreach (var c in all) if (c.Stage == LifeStage.Rentner) n++; return n; } }
        public int Pupils { get { int n = 0; foreach (var c in all) if (c.NeedsSchool) n++; return n; } }
        public int PupilsWithoutSeat { get { int n = 0; foreach (var c in all) if (c.NeedsSchool && c.School == null) n++; return n; } }

        /// <summary>
        /// Share of job seekers without work; for example 10 seekers with 8 employed give 0.2, and
        /// a city without seekers gives 0.
        /// </summary>
        public float UnemploymentRate
        {
            get
            {
                int adults = 0, employed = 0;
                foreach (var c in all)
                {
                    if (!c.WantsJob) continue;
                    adults++;
                    if (c.Employed) employed++;
                }
                return adults > 0 ? (adults - employed) / (float)adults : 0f;
            }
        }

        /// <summary>
        /// Whole days since the clock started, truncated; 0 without a clock.
        /// </summary>
        private int Today => clock != null ? (int)clock.ElapsedDays : 0;
        private string Date => clock != null ? clock.DateText : "";

        private void Awake() => Instance = this;

        /// <summary>
        /// Only flags the place lists as stale; the sort itself waits for the next Update, OnDay or
        /// Homes/JobSites read, so a burst of changes costs one Sync.
        /// </summary>
        private void OnEnable() => CityStats.Changed += MarkPlacesDirty;
        private void OnDisable() => CityStats.Changed -= MarkPlacesDirty;

        /// <summary>
        /// Without a clock neither the daily nor the hourly handler is attached, so citizens then
        /// never age, look for work or move about.
        /// </summary>
        private void Start()
        {
            clock = GameClock.Instance;
            economy = FindAnyObjectByType<CityEconomy>();
            utilities = FindAnyObjectByType<UtilityNetwork>();
            traffic = FindAnyObjectByType<Traffic.TrafficSystem>();
            if (clock != null)
            {
                clock.DayPassed += OnDay;
                clock.HourPassed += OnHour;
            }
        }

        /// <summary>
        /// Unsubscribes from the same clock instance it subscribed to in Start.
        /// </summary>
        private void OnDestroy()
        {
            if (clock != null) { clock.DayPassed -= OnDay; clock.HourPassed -= OnHour; }
            if (Instance == this) Instance = null;
        }

        private void MarkPlacesDirty() => placesDirty = true;

        /// <summary>
        /// Order matters: Sync first so the place lists and homes are current, then Index so
        /// occupant counts match, then Drive spawns queued car trips as far as traffic allows.
        /// </summary>
        private void Update()
        {
            if (placesDirty) Sync();
            // Keeps the occupant count on the buildings current, which the utility network,
            // telecom and the save read.
            Index();
            // Called every frame, so trips queued on the hour are spread over several frames
            // whenever the car limit is reached.
            Drive();
        }

        // ---------------------------------------------------------------- Abfragen

        public Citizen ById(int id) => byId.TryGetValue(id, out var c) ? c : null;

        /// <summary>
        /// Returns the live household list, or a new empty list for null or an unknown household,
        /// so adding to the empty result changes nothing.
        /// </summary>
        public List<Citizen> HouseholdOf(Citizen c)
            => c != null && householdById.TryGetValue(c.HouseholdId, out var list) ? list : new List<Citizen>();

        /// <summary>
        /// Returns the list built by the last Index; Index clears the map and builds new lists, so
        /// a held result is not updated later.
        /// </summary>
        public List<Citizen> ResidentsOf(PlacedBuilding b)
        {
            Index();
            return b != null && residents.TryGetValue(b, out var list) ? list : new List<Citizen>();
        }

        /// <summary>
        /// Zero for null or a building nobody lives in.
        /// </summary>
        public int Occupants(PlacedBuilding b)
        {
            Index();
            return b != null && residents.TryGetValue(b, out var list) ? list.Count : 0;
        }

        /// <summary>
        /// Runs Index first, so jobs taken since the last count are included.
        /// </summary>
        public int WorkersAt(PlacedBuilding b)
        {
            Index();
            return b != null && workers.TryGetValue(b, out int n) ? n : 0;
        }

        /// <summary>
        /// Runs Index first, so seats assigned since the last count are included.
        /// </summary>
        public int StudentsAt(PlacedBuilding b)
        {
            Index();
            return b != null && students.TryGetValue(b, out int n) ? n : 0;
        }

        /// <summary>
        /// Anspruch eines Arbeitsplatzes: 1 einfache Tätigkeit, 2 Fachkraft, 3 Studium
        /// (Büros, Kliniken, Schulen, Forschung).
        /// </summary>
        public static int JobTier(BuildingDefinition def)
        {
            // A specific role decides first; otherwise the category and size do. For example a
            // Gewerbe building of density Stark is tier 3, Mittel tier 2, and an Industrie
            // building at level 3 tier 2.
            if (def == null) return 1;
            switch (def.Role)
            {
                case BuildingRole.Krankenhaus:
                case BuildingRole.Arztpraxis:
                case BuildingRole.Gymnasium:
                case BuildingRole.Universitaet:
                case BuildingRole.Forschungsinstitut:
                case BuildingRole.Rechenzentrum:
                case BuildingRole.Bankenturm:
                case BuildingRole.Rathaus:
                    return 3;
                case BuildingRole.Kita:
                case BuildingRole.Hebammenhaus:
                case BuildingRole.Polizeiwache:
                case BuildingRole.Feuerwache:
                case BuildingRole.Finanzamt:
                case BuildingRole.Bauamt:
                case BuildingRole.Bankfiliale:
                case BuildingRole.Theater:
                case BuildingRole.Museum:
                case BuildingRole.Bibliothek:
                    return 2;
            }
            switch (def.category)
            {
                case BuildCategory.Bildung: return 3;
                case BuildCategory.Dienste: return 2;
                case BuildCategory.Gewerbe: return def.density == Density.Stark ? 3 : def.density == Density.Mittel ? 2 : 1;
                case BuildCategory.Industrie: return def.density == Density.Stark || def.level >= 3 ? 2 : 1;
                case BuildCategory.Versorgung: return 2;
                default: return 1;
            }
        }

        /// <summary>Die Wählergruppen (PolicyCatalog.GroupNames), zu denen ein Bürger gehört.</summary>
        public static CitizenGroup GroupsOf(Citizen c)
        {
            // The groups are flags, so one citizen can belong to several at once.
            var g = CitizenGroup.None;
            if (c == null) return g;
            // Counts as a senior either by stage or by age 65 and over.
            if (c.Stage == LifeStage.Rentner || c.Age >= 65) g |= CitizenGroup.Senioren;
            if (c.Age >= 18 && c.Age < 30) g |= CitizenGroup.Junge;
            if (c.Work != null && !c.SelfEmployed) g |= CitizenGroup.Arbeitnehmer;
            if (c.WantsJob && !c.Employed) g |= CitizenGroup.Arbeitslose;
            if (c.HasCar) g |= CitizenGroup.Autofahrer;
            if (c.Green) g |= CitizenGroup.Umwelt;
            if (c.SelfEmployed) g |= CitizenGroup.Gewerbe;
            // Familien: everyone in a household with a child under 18, the children included.
            if (Instance != null)
                foreach (var m in Instance.HouseholdOf(c))
                    if (m.Age < 18) { g |= CitizenGroup.Familien; break; }
            return g;
        }

        /// <summary>Ein Bürger, der gerade draußen unterwegs ist (Freizeit, Ausgehen, Kirche), sonst irgendeiner
        /// auf dem Weg (DialogueSystem hat für jede Tätigkeit eine Antwort); null nur in einer leeren Stadt.</summary>
        public Citizen PickOutdoor()
        {
            if (all.Count == 0) return null;
            // A few random draws instead of a full scan keep this cheap for every spawned walker.
            for (int i = 0; i < 12; i++)
            {
                // Draws with replacement, so the same citizen can come up more than once; after 12
                // misses anyone is returned, whatever they are doing.
                var c = all[Random.Range(0, all.Count)];
                if (c.Activity == Activity.Freizeit || c.Activity == Activity.Nachtleben || c.Activity == Activity.Gottesdienst)
                    return c;
            }
            return all[Random.Range(0, all.Count)];
        }

        // ---------------------------------------------------------------- Wohnen

        /// <summary>Nächstes fertiges Wohnhaus mit Platz für <paramref name="size"/> Personen, außer <paramref name="exclude"/>.</summary>
        public PlacedBuilding FindFreeHome(Vector3 near, int size, PlacedBuilding exclude)
        {
            // Free room is capacity minus current occupants minus people already moving in through
            // the housing market; for example 8 places, 5 occupants and 2 incoming leave 1, so a
            // household of 2 skips this home.
            var market = HousingMarket.Instance;
            PlacedBuilding best = null;
            float bestD = float.MaxValue;
            foreach (var b in Homes)
            {
                if (b == null || b == exclude || b.Definition == null) continue;
                // People already on their way in keep their places.
                int free = b.Definition.residents - Occupants(b) - (market != null ? market.IncomingTo(b) : 0);
                if (free < size) continue;
                // Full 3D squared distance; the nearest home with enough room wins, and null means
                // none has room.
                float d = (b.transform.position - near).sqrMagnitude;
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        /// <summary>
        /// Der Haushalt, der mit diesem Startwert einziehen würde, ohne ihn anzulegen (für die
        /// Bewerbung beim Vermieter). AddHousehold mit demselben Startwert legt genau ihn an.
        /// </summary>
        public List<Citizen> PreviewHousehold(PlacedBuilding home, int size, int seed)
        {
            // Every random choice comes from this seeded generator in a fixed order, which is what
            // lets AddHousehold reproduce the preview; adding, removing or reordering a draw
            // changes who a given seed produces.
            var rng = new System.Random(seed);
            string last = CitizenNames.Last[rng.Next(CitizenNames.Last.Length)];
            var members = new List<Citizen>();
            // Sizes of zero or less are treated as a single person.
            size = Mathf.Max(1, size);
            if (size == 1)
            {
                // A single person is 19 to 88; the product of two draws makes younger ages more
                // likely.
                members.Add(NewPerson(rng, rng.NextDouble() < 0.5, last, 19 + (int)(rng.NextDouble() * rng.NextDouble() * 70), home));
                return members;
            }
            // Families with children need parents old enough for them.
            int headAge = size >= 3 ? 26 + rng.Next(0, 22) : 20 + rng.Next(0, 60);
            bool female = rng.NextDouble() < 0.5;
            // A partner joins in 80 % of two-person and 85 % of larger households.
            bool couple = rng.NextDouble() < (size == 2 ? 0.8 : 0.85);
            members.Add(NewPerson(rng, female, last, headAge, home));
            if (couple)
            {
                // Partner is within five years of the head, kept between 19 and 95.
                int partnerAge = Mathf.Clamp(headAge + rng.Next(-5, 6), 19, 95);
                // In 92 % of couples the partner has the other gender.
                bool partnerFemale = rng.NextDouble() < 0.92 ? !female : female;
                // 30 % of partners keep a different last name, drawn again from the list.
                string partnerLast = rng.NextDouble() < 0.7 ? last : CitizenNames.Last[rng.Next(CitizenNames.Last.Length)];
                members.Add(NewPerson(rng, partnerFemale, partnerLast, partnerAge, home));
            }
            // Every remaining place is a child, so a two-person household without a couple becomes
            // a parent and one child.
            while (members.Count < size)
            {
                // Children are at least 19 years younger than the head; grown-up ones still live at home.
                int childAge = rng.Next(0, Mathf.Max(1, Mathf.Min(26, headAge - 18)));
                members.Add(NewPerson(rng, rng.NextDouble() < 0.5, last, childAge, home));
            }
            return members;
        }

        /// <summary>
        /// The object initialiser evaluates its draws top to bottom, and this order is part of what
        /// a seed reproduces in PreviewHousehold.
        /// </summary>
        private static Citizen NewPerson(System.Random rng, bool female, string last, int age, PlacedBuilding home)
        {
            var c = new Citizen
            {
                FirstName = female ? CitizenNames.Female[rng.Next(CitizenNames.Female.Length)] : CitizenNames.Male[rng.Next(CitizenNames.Male.Length)],
                LastName = last,
                Age = age,
                Female = female,
                Home = home,
                Location = home,
                Personality = (Personality)rng.Next(0, 4),
                Religious = rng.NextDouble() < 0.3,
                Green = rng.NextDouble() < 0.25,
                // Two draws give a bell-shaped talent around 0.5.
                Talent = Mathf.Clamp01(0.5f + (float)(rng.NextDouble() + rng.NextDouble() - 1.0) * 0.45f),
                WorkStart = 6 + rng.Next(0, 4),
                Happiness = 55f + rng.Next(0, 11),
            };
            // Only adults get a vehicle: 55 % a car, 8 % a motorcycle, the rest none.
            if (age >= 18)
            {
                // The vehicle draw is skipped for minors, so their later draws shift accordingly.
                double v = rng.NextDouble();
                if (v < 0.55) c.Vehicle = Vehicle.Auto;
                else if (v < 0.63) c.Vehicle = Vehicle.Motorrad;
            }
            // Education score is a draw times 0.6 plus talent times 0.6, between 0 and 1.2; for
            // example talent 0.5 and a draw of 0.5 give exactly 0.6, which is Ausbildung, not
            // Abitur.
            if (age >= 19)
            {
                float e = (float)rng.NextDouble() * 0.6f + c.Talent * 0.6f;
                if (e > 0.85f) c.Education = Education.Studium;
                else if (e > 0.6f) c.Education = Education.Abitur;
                else if (e > 0.25f) c.Education = Education.Ausbildung;
            }
            // Stage by age: under 3, under 6, under 19; a citizen under 24 with at least Abitur
            // studies with a 50 % chance, otherwise adult until 67.
            if (age < 3) c.Stage = LifeStage.Kleinkind;
            else if (age < 6) c.Stage = LifeStage.Kitakind;
            else if (age < 19) c.Stage = LifeStage.Schulkind;
            else if (age < 24 && c.Education >= Education.Abitur && rng.NextDouble() < 0.5)
            {
                // A student's education is set back to Abitur; Age raises it to Studium only on a
                // successful finish at 24.
                c.Stage = LifeStage.Student;
                c.Education = Education.Abitur;
            }
            else if (age < 67) c.Stage = LifeStage.Erwachsener;
            else c.Stage = LifeStage.Rentner;
            // Only pupils and students carry a grade; others keep 0.
            if (c.Stage == LifeStage.Schulkind || c.Stage == LifeStage.Student)
                c.Grade = GradeFor(c.Talent, (float)rng.NextDouble());
            return c;
        }

        /// <summary>Zeugnisschnitt 1–5 aus Begabung und etwas Glück.</summary>
        private static float GradeFor(float talent, float luck)
            => Mathf.Round(Mathf.Clamp(1f + (1f - talent) * 3.5f + (luck - 0.5f) * 1.2f, 1f, 5f) * 10f) / 10f;

        /// <summary>Ein neuer Haushalt zieht in die Stadt.</summary>
        public void AddHousehold(PlacedBuilding home, int size, int seed)
        {
            // A null home creates nothing.
            if (home == null) return;
            var members = PreviewHousehold(home, size, seed);
            // The household id is taken here, not in the preview, so previewing never uses up ids.
            int id = nextHousehold++;
            foreach (var c in members)
            {
                // Ids are given out after the preview is built, in member order.
                c.Id = nextId++;
                c.HouseholdId = id;
                all.Add(c);
                byId[c.Id] = c;
            }
            householdById[id] = members;
            households.Add(members);
            indexDirty = true;
        }

        /// <summary>Ein Kind kommt im Haushalt zur Welt; es steht danach als letztes Mitglied im Haushalt.</summary>
        public void AddBaby(int householdId)
        {
            // Does nothing for an unknown or empty household.
            if (!householdById.TryGetValue(householdId, out var members) || members.Count == 0) return;
            // The baby takes the last name of the first adult member, or of the first member if
            // there is no adult.
            string last = members[0].LastName;
            foreach (var m in members) if (m.Age >= 18) { last = m.LastName; break; }
            // Seeded from Unity's random state, so a birth cannot be reproduced from a seed the
            // way a household can.
            var rng = new System.Random(Random.Range(1, int.MaxValue));
            // The baby lives where the first member lives.
            var baby = NewPerson(rng, rng.NextDouble() < 0.5, last, 0, members[0].Home);
            baby.Id = nextId++;
            baby.HouseholdId = householdId;
            members.Add(baby);
            all.Add(baby);
            byId[baby.Id] = baby;
            indexDirty = true;
        }

        /// <summary>Die Bürger ziehen zu einem bestehenden Haushalt (in dessen Wohnung).</summary>
        public void JoinHousehold(List<Citizen> members, int householdId)
        {
            // Needs a non-empty target household, since its first member supplies the home.
            if (members == null || !householdById.TryGetValue(householdId, out var target) || target.Count == 0) return;
            var home = target[0].Home;
            // Iterates a copy, because Detach may remove citizens from the very list passed in
            // when it is a household list.
            foreach (var c in new List<Citizen>(members))
            {
                // Members already in the target household are skipped, so they are not added
                // twice.
                if (c.HouseholdId == householdId) continue;
                Detach(c);
                c.HouseholdId = householdId;
                c.Home = home;
                target.Add(c);
            }
            indexDirty = true;
        }

        /// <summary>
        /// Die Bürger gründen gemeinsam einen neuen Haushalt in <paramref name="home"/>; ohne Wohnung
        /// (null) verlassen sie die Stadt.
        /// </summary>
        public void MoveOut(List<Citizen> members, PlacedBuilding home)
        {
            // Empty or null input does nothing.
            if (members == null || members.Count == 0) return;
            // Copied for the same reason as in JoinHousehold: Detach can change the list passed
            // in.
            var movers = new List<Citizen>(members);
            if (home == null)
            {
                // Leaving the city removes each mover completely.
                foreach (var c in movers) RemoveCitizen(c);
                return;
            }
            // The movers get a fresh household id and a new list, registered in both household
            // maps.
            int id = nextHousehold++;
            var list = new List<Citizen>();
            foreach (var c in movers)
            {
                Detach(c);
                c.HouseholdId = id;
                c.Home = home;
                list.Add(c);
            }
            householdById[id] = list;
            households.Add(list);
            indexDirty = true;
        }

        /// <summary>Der ganze Haushalt zieht in ein anderes Haus.</summary>
        public void MoveHousehold(int householdId, PlacedBuilding to)
        {
            // Only the Home link changes; the household id and its list stay the same.
            if (to == null || !householdById.TryGetValue(householdId, out var members)) return;
            foreach (var c in members) c.Home = to;
            indexDirty = true;
        }

        /// <summary>Der Haushalt verlässt die Stadt.</summary>
        public void RemoveHousehold(int householdId)
        {
            // Iterates a copy because RemoveCitizen detaches each citizen from this same list, and
            // the list is dropped once empty.
            if (!householdById.TryGetValue(householdId, out var members)) return;
            foreach (var c in new List<Citizen>(members)) RemoveCitizen(c);
        }

        /// <summary>Ein Bürger verschwindet aus der Stadt (Tod oder Wegzug).</summary>
        public void RemoveCitizen(Citizen c)
        {
            // A citizen not in byId, including one already removed, is ignored.
            if (c == null || !byId.Remove(c.Id)) return;
            Detach(c);
            all.Remove(c);
            // Clears all building links, so any system still holding the citizen sees no home,
            // work or school.
            c.Home = null;
            c.Work = null;
            c.School = null;
            c.Location = null;
            indexDirty = true;
        }

        /// <summary>
        /// Leaves HouseholdId on the citizen unchanged; callers set the new id afterwards.
        /// </summary>
        private void Detach(Citizen c)
        {
            if (!householdById.TryGetValue(c.HouseholdId, out var list)) return;
            list.Remove(c);
            // An emptied household is removed from both the map and the list.
            if (list.Count > 0) return;
            householdById.Remove(c.HouseholdId);
            households.Remove(list);
        }

        // ---------------------------------------------------------------- Arbeit

        /// <summary>
        /// Freie Stelle im Umkreis von <paramref name="radius"/> um die Wohnung, mindestens in der
        /// Stufe <paramref name="tier"/> und nicht über der Ausbildung; höhere Stufe zuerst, dann die nähere.
        /// </summary>
        public PlacedBuilding FindJob(Citizen c, int tier, float radius)
        {
            // Without a home there is no point to measure distance from, so no job is found.
            if (c == null || c.Home == null) return null;
            Vector3 from = c.Home.transform.position;
            // The ceiling is the citizen's qualification but never below the requested tier; tier
            // 1 with MaxJobTier 2 accepts tiers 1 and 2, tier 3 with MaxJobTier 1 accepts only
            // tier 3.
            int maxTier = Mathf.Max(tier, c.MaxJobTier);
            PlacedBuilding best = null;
            int bestTier = 0;
            float bestD = radius * radius;
            foreach (var b in JobSites)
            {
                // The current workplace is skipped, so a search from someone already working
                // always looks elsewhere.
                if (b == null || b == c.Work || b.Definition == null) continue;
                // A site is full once its counted workers reach its jobs.
                if (WorkersAt(b) >= b.Definition.jobs) continue;
                int t = JobTier(b.Definition);
                if (t < tier || t > maxTier) continue;
                float d = (b.transform.position - from).sqrMagnitude;
                if (d > radius * radius) continue;
                // A higher tier always wins; within the same tier the nearer site wins; the first
                // candidate found always replaces the starting tier 0.
                if (t > bestTier || (t == bestTier && d < bestD)) { best = b; bestTier = t; bestD = d; }
            }
            return best;
        }

        /// <summary>Der Bürger tritt die Stelle an; <paramref name="quiet"/>: der Aufrufer schreibt den Lebenslauf selbst.</summary>
        public void TakeJob(Citizen c, PlacedBuilding job, bool quiet)
        {
            // Nothing happens for a null citizen, a null building or one without a definition.
            if (c == null || job == null || job.Definition == null) return;
            c.Work = job;
            c.WorkName = job.Definition.displayName;
            c.JobSince = Today;
            c.UnemployedSince = -1;
            // The career level is capped at what the new workplace allows.
            c.JobLevel = Mathf.Min(c.JobLevel, CareerSystem.MaxLevel(c, job));
            // Hospitals, emergency services and industry run around the clock.
            var role = job.Definition.Role;
            bool roundTheClock = role == BuildingRole.Krankenhaus || role == BuildingRole.Polizeiwache
                                 || role == BuildingRole.Feuerwache || job.Definition.category == BuildCategory.Industrie;
            // Only round-the-clock workplaces give night shifts, to 20 % of new staff.
            c.NightShift = roundTheClock && Random.value < 0.2f;
            if (!quiet) c.Remember(Date, "Neue Stelle: " + job.Definition.displayName);
            indexDirty = true;
        }

        /// <summary>Der Bürger verliert oder kündigt die Stelle und sucht frühestens nach <paramref name="wait"/> Tagen neu.</summary>
        public void LeaveJob(Citizen c, int wait)
        {
            // A null citizen is ignored.
            if (c == null) return;
            int today = Today;
            c.Work = null;
            // WorkName is cleared too, so the career system does not read this as a lost workplace.
            c.WorkName = null;
            c.NightShift = false;
            // For example leaving on day 100 with wait 5 gives 105; SearchJobs skips the citizen
            // while this is later than today, so searching resumes on day 105; negative waits
            // count as 0.
            c.JobSearchUntil = today + Mathf.Max(0, wait);
            // Only job seekers get an unemployment start date.
            if (c.WantsJob) c.UnemployedSince = today;
            indexDirty = true;
        }

        // ---------------------------------------------------------------- Tageslauf

        private void OnDay()
        {
            // Order matters: places are synced first, ageing may change stages that AssignSchools
            // then serves the same day, job search follows, and needs are updated before
            // Reevaluate turns them into happiness.
            if (placesDirty) Sync();
            int today = Today;
            foreach (var c in new List<Citizen>(all)) Age(c, today);
            AssignSchools();
            SearchJobs(today);
            UpdateNeeds(today);
            Reevaluate();
        }

        /// <summary>Jeder Bürger hat seinen Geburtstag an einem eigenen Tag des Jahres.</summary>
        private void Age(Citizen c, int today)
        {
            // Birthday falls on days where today plus 97 times the id is a multiple of the year
            // length; the second modulo keeps the result non-negative even if the sum is negative.
            if (((today + c.Id * 97) % LifeCycleSystem.DaysPerYear + LifeCycleSystem.DaysPerYear) % LifeCycleSystem.DaysPerYear != 0) return;
            c.Age++;
            // Stage before ageing; only a stage change triggers the school check and reindexing
            // below.
            var before = c.Stage;
            switch (c.Stage)
            {
                case LifeStage.Kleinkind:
                    if (c.Age >= 3) c.Stage = LifeStage.Kitakind;
                    break;
                case LifeStage.Kitakind:
                    if (c.Age >= 6) c.Stage = LifeStage.Schulkind;
                    break;
                case LifeStage.Schulkind:
                    // Each birthday brings a new grade; without a school place it is 0.8 worse,
                    // capped at 5.
                    c.Grade = Mathf.Min(5f, GradeFor(c.Talent, Random.value) + (c.School == null ? 0.8f : 0f));
                    if (c.Age >= 19) Graduate(c);
                    break;
                case LifeStage.Student:
                    // Studies end at 24; until then the grade is redrawn each year with a 1.0
                    // penalty when there is no university place.
                    if (c.Age >= 24)
                    {
                        // Without a place at a university, or with poor marks, the degree fails.
                        if (c.School != null && c.Grade <= 3.6f) c.Education = Education.Studium;
                        c.Stage = LifeStage.Erwachsener;
                    }
                    else c.Grade = Mathf.Min(5f, GradeFor(c.Talent, Random.value) + (c.School == null ? 1f : 0f));
                    break;
                case LifeStage.Erwachsener:
                    // Retirement at 67 ends any job with no waiting time.
                    if (c.Age >= 67)
                    {
                        c.Stage = LifeStage.Rentner;
                        if (c.Work != null) LeaveJob(c, 0);
                        // Cleared after LeaveJob so no unemployment start date stays on the
                        // pensioner.
                        c.UnemployedSince = -1;
                    }
                    break;
            }
            if (c.Stage == before) return;
            // Kita, school and university are different places; the next one is found by AssignSchools.
            if (!SchoolFits(c.Stage, c.School)) c.School = null;
            // Adults carry no grade.
            if (c.Stage == LifeStage.Erwachsener) c.Grade = 0f;
            indexDirty = true;
        }

        /// <summary>Schulabschluss mit 19: Abitur, Berufsausbildung oder ohne Abschluss; gute Abiturienten studieren.</summary>
        private static void Graduate(Citizen c)
        {
            // For example 2.3 gives Abitur and a 60 % chance to study, 3.5 gives Ausbildung, and
            // above 4.2 the education stays as it was.
            float grade = c.Grade;
            if (grade <= 2.8f) c.Education = Education.Abitur;
            else if (grade <= 4.2f) c.Education = Education.Ausbildung;
            if (c.Education == Education.Abitur && grade <= 2.5f && Random.value < 0.6f)
            {
                c.Stage = LifeStage.Student;
                // A new student gets a fresh grade for the university years.
                c.Grade = GradeFor(c.Talent, Random.value);
            }
            else c.Stage = LifeStage.Erwachsener;
        }

        /// <summary>
        /// A pupil fits any school building that is neither Kita nor university; every other stage
        /// fits no school, which is how adulthood loses its school place.
        /// </summary>
        private static bool SchoolFits(LifeStage stage, PlacedBuilding b)
        {
            if (b == null || b.Definition == null) return false;
            var role = b.Definition.Role;
            switch (stage)
            {
                case LifeStage.Kitakind: return role == BuildingRole.Kita;
                case LifeStage.Student: return role == BuildingRole.Universitaet;
                case LifeStage.Schulkind: return role != BuildingRole.Kita && role != BuildingRole.Universitaet;
                default: return false;
            }
        }

        /// <summary>Kinder, Schüler und Studierende ohne Platz bekommen den nächsten freien.</summary>
        private void AssignSchools()
        {
            // Citizens without a home are skipped, since the search is measured from the home.
            foreach (var c in all)
            {
                if (!c.NeedsSchool || c.Home == null) continue;
                // A fitting place is kept; one that no longer fits is dropped and replaced in the
                // same pass.
                if (c.School != null && SchoolFits(c.Stage, c.School)) continue;
                if (c.School != null) { c.School = null; indexDirty = true; }
                // Kita and school are looked for near home; a university anywhere in town.
                float bestD = c.Stage == LifeStage.Kitakind ? 1500f * 1500f : c.Stage == LifeStage.Schulkind ? 3000f * 3000f : float.MaxValue;
                PlacedBuilding best = null;
                Vector3 p = c.Home.transform.position;
                foreach (var s in schools)
                {
                    // StudentsAt recounts when indexDirty is set, and each assignment below sets
                    // it, so seats taken earlier in this loop already count against capacity.
                    if (s == null || !SchoolFits(c.Stage, s) || StudentsAt(s) >= s.Definition.studentCapacity) continue;
                    float d = (s.transform.position - p).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = s; }
                }
                // Without a free fitting place the citizen stays without school until a later
                // pass.
                if (best == null) continue;
                c.School = best;
                indexDirty = true;
            }
        }

        /// <summary>Arbeitssuchende ohne Wartezeit bewerben sich bei der besten erreichbaren Stelle.</summary>
        private void SearchJobs(int today)
        {
            // Skipped: non-seekers, the employed, the homeless, those still waiting out
            // JobSearchUntil and those away that day.
            foreach (var c in all)
            {
                if (!c.WantsJob || c.Employed || c.Home == null || c.JobSearchUntil > today || c.IsAway(today)) continue;
                // The first search without work records the start of unemployment.
                if (c.UnemployedSince < 0) c.UnemployedSince = today;
                // Accepts any job from tier 1 up to the citizen's ceiling within 3000 m of home.
                var job = FindJob(c, 1, 3000f);
                if (job != null) TakeJob(c, job, false);
            }
        }

        // ---------------------------------------------------------------- Bedürfnisse und Zufriedenheit

        private void UpdateNeeds(int today)
        {
            // Built only for the homes in the current list; citizens whose home is not there keep
            // their needs unchanged today.
            homeInfo.Clear();
            // Without a telecom system or with no nodes, every home counts as connected, so a city
            // without a network is not penalised.
            var telecom = TelecomSystem.Instance;
            var graph = Roads.RoadGraph.Instance;
            foreach (var b in homes)
            {
                if (b == null) continue;
                Vector3 p = b.transform.position;
                var info = new HomeInfo
                {
                    Served = utilities == null || utilities.IsServed(b),
                    Powered = utilities == null || utilities.IsPowered(b),
                    Internet = telecom == null || telecom.Nodes == 0 || telecom.HasInternet(b),
                    Pollution = utilities != null ? Mathf.Clamp01(utilities.PollutionAt(p)) : 0f,
                    Park = Nearest(parks, p, 250f) != null,
                    Shop = Nearest(shops, p, 350f) != null,
                    Police = CityStats.Nearest(BuildingRole.Polizeiwache, p, 700f) != null,
                    Hospital = CityStats.Nearest(BuildingRole.Krankenhaus, p, 1500f) != null,
                    Doctor = CityStats.Nearest(BuildingRole.Arztpraxis, p, 900f) != null,
                    Culture = Nearest(culture, p, 1500f) != null,
                    Noise = Nearest(nightlife, p, 80f) != null,
                    Crime = World.NeighborhoodSystem.CrimeAt(p),
                    Mood = World.NeighborhoodSystem.MoodAt(p),
                    Leisure = Nearest(leisure, p, 800f) ?? Nearest(shops, p, 600f),
                    Night = Nearest(nightlife, p, 1500f),
                    Church = Nearest(churches, p, 2000f),
                    NoParking = noParking.Contains(b),
                };
                // The home's road condition only applies when it has a road segment and the road
                // graph knows it.
                var seg = graph != null && b.RoadSegmentId >= 0 ? graph.Segment(b.RoadSegmentId) : null;
                if (seg != null) info.Road = seg.condition;
                homeInfo[b] = info;
            }

            foreach (var c in all)
            {
                // Citizens without home information keep their current needs.
                if (c.Home == null || !homeInfo.TryGetValue(c.Home, out var h)) continue;
                // For example condition 0.8, water and power, and a rent burden of 0.3 give 100 ×
                // (0.36 + 0.2 + 0.2 + 0.15) = 91; the rent term falls to 0 at a burden of 0.7.
                float housing = 100f * (0.45f * c.Home.Condition + (h.Served ? 0.2f : 0f) + (h.Powered ? 0.2f : 0f)
                                        + 0.15f * (1f - Mathf.Clamp01((c.RentBurden - 0.3f) / 0.4f)));
                // Seekers: 85 employed, 65 if working below their tier, 15 without work; others 75
                // as pensioners, else 70.
                float work = c.WantsJob
                    ? (c.Employed ? (c.Work != null && c.MaxJobTier > JobTier(c.Work.Definition) ? 65f : 85f) : 15f)
                    : (c.Stage == LifeStage.Rentner ? 75f : 70f);
                // Those needing school get 85 with a place and 20 without; others get 55 plus 10
                // per education level, toddlers a flat 70.
                float education = c.NeedsSchool ? (c.School != null ? 85f : 20f)
                    : c.Stage == LifeStage.Kleinkind ? 70f : 55f + (int)c.Education * 10f;
                // For example age 65 near a hospital but no doctor with pollution 0.5 gives 90 −
                // 18 + 5 − 20 = 57; a hospital stay caps it at 30.
                float health = 90f - Mathf.Max(0, c.Age - 45) * 0.9f + (h.Hospital ? 5f : 0f) + (h.Doctor ? 5f : 0f) - h.Pollution * 40f;
                if (c.WaitingForDoctor) health -= 20f;
                if (c.HospitalDays > 0) health = Mathf.Min(health, 30f);
                // Crime divides the base; with police and crime 2 the target is 40, and crime
                // below 0.5 is treated as 0.5, so the raw value can exceed 100 before Approach
                // clamps it.
                float safety = (h.Police ? 80f : 60f) / Mathf.Max(0.5f, h.Crime);
                float free = (h.Park ? 70f : 50f) + (h.Leisure != null ? 10f : 0f) + (h.Culture ? 5f : 0f) - (h.Noise ? 10f : 0f);
                float supply = (h.Shop ? 80f : 50f) + (h.Internet ? 10f : -5f) - (h.Road < 0.5f ? 10f : 0f);
                // Each need only moves a quarter of the way towards its target per day.
                Approach(c, NeedKind.Wohnen, housing);
                Approach(c, NeedKind.Arbeit, work);
                Approach(c, NeedKind.Bildung, education);
                Approach(c, NeedKind.Gesundheit, health);
                Approach(c, NeedKind.Sicherheit, safety);
                Approach(c, NeedKind.Freizeit, free);
                Approach(c, NeedKind.Versorgung, supply);
            }
        }

        /// <summary>Bedürfnisse ändern sich nicht auf einen Schlag, sondern um ein Viertel am Tag.</summary>
        private static void Approach(Citizen c, NeedKind kind, float target)
        {
            // Needs without a slot in the citizen's array are ignored.
            int i = (int)kind;
            if (i >= c.Needs.Length) return;
            // For example a need of 40 with target 80 becomes 50.
            c.Needs[i] = Mathf.Clamp(Mathf.Lerp(c.Needs[i], target, 0.25f), 0f, 100f);
        }

        /// <summary>
        /// The radius is inclusive and ties go to the later building in the list, because the
        /// comparison uses less-or-equal.
        /// </summary>
        private static PlacedBuilding Nearest(List<PlacedBuilding> list, Vector3 p, float radius)
        {
            PlacedBuilding best = null;
            float bestD = radius * radius;
            foreach (var b in list)
            {
                if (b == null) continue;
                float d = (b.transform.position - p).sqrMagnitude;
                if (d <= bestD) { bestD = d; best = b; }
            }
            return best;
        }

        /// <summary>
        /// Rechnet Zufriedenheit und größte Sorge aller Bürger neu: Bedürfnisse, Karriere, Urlaub,
        /// Viertel, Gesetze, Steuern und Gemüt. Die Politik ruft das nach jeder Änderung auf.
        /// </summary>
        public void Reevaluate()
        {
            int today = Today;
            var politics = PoliticsSystem.Instance;
            // Without an economy the tax counts as 9, which makes the tax term of the mood zero.
            int tax = economy != null ? economy.ResidentialTax : 9;
            int population = all.Count;
            complaintCounts.Clear();
            foreach (var c in all)
            {
                var h = InfoOf(c);
                Issues(c, h, today, tax, population);
                string worst = null;
                float weight = 0f;
                // Only a strictly larger weight replaces the current worst, so ties keep the issue
                // added first, and no issues leave worst null.
                foreach (var (key, w) in issues)
                    if (w > weight) { weight = w; worst = key; }
                c.Wish = worst;
                // Wish always holds the heaviest issue; it is only spoken as a complaint from
                // weight 10 upwards.
                c.Complaint = weight >= 10f ? worst : null;
                if (c.Complaint != null)
                    complaintCounts[c.Complaint] = complaintCounts.TryGetValue(c.Complaint, out int n) ? n + 1 : 1;

                // For example needs averaging 70, a neighbourhood mood of 1, a policy effect of 2,
                // tax 11 and a worst weight of 30 give 70 + 1 + 2 − 2.4 − 9 = 61.6; the weight
                // penalty never exceeds 12.
                float mood = c.NeedAverage
                             + CareerSystem.MoodOf(c, today)
                             + VacationSystem.MoodOf(c, today)
                             + (h != null ? h.Mood : 0f)
                             + (politics != null ? politics.EffectFor(c, GroupsOf(c)) : 0f)
                             - (tax - 9) * 1.2f
                             - Mathf.Min(12f, weight * 0.3f);
                // Grief and joy apply until their end day, then stop by themselves.
                if (c.GriefUntil > today) mood -= 8f;
                if (c.JoyUntil > today) mood += 5f;
                c.Happiness = Mathf.Clamp(mood, 0f, 100f);
            }
            // Happiness changed, so the next Index recomputes the average.
            indexDirty = true;
        }

        /// <summary>
        /// Null when the citizen has no home or the home has no info from today's UpdateNeeds.
        /// </summary>
        private HomeInfo InfoOf(Citizen c) => c.Home != null && homeInfo.TryGetValue(c.Home, out var h) ? h : null;

        /// <summary>Die Sorgen eines Bürgers mit ihrem Gewicht (ab 10 spricht er sie aus).</summary>
        private void Issues(Citizen c, HomeInfo h, int today, int tax, int population)
        {
            // Issues are added in a fixed order, which decides ties in Reevaluate.
            issues.Clear();
            // Unemployment becomes an issue after more than 14 days without work.
            if (c.WantsJob && !c.Employed && c.UnemployedSince >= 0 && today - c.UnemployedSince > 14) issues.Add(("arbeit", 30f));
            if (c.Work != null && c.WantsJob && c.MaxJobTier > JobTier(c.Work.Definition)) issues.Add(("unterfordert", 12f));
            if (c.Work != null && c.Home != null)
            {
                float commute = Vector3.Distance(c.Home.transform.position, c.Work.transform.position);
                // For example a 2000 m commute weighs 10 + 5 = 15.
                if (commute > 1500f) issues.Add(("pendeln", 10f + (commute - 1500f) / 100f));
            }
            // For example a burden of 0.55 weighs 15.
            if (c.RentBurden > 0.4f) issues.Add(("miete", (c.RentBurden - 0.4f) * 100f));
            if (c.NeedsSchool && c.School == null) issues.Add(("schule", 25f));
            if (c.WaitingForDoctor) issues.Add(("arzt", 20f));
            if (c.BirthWithoutHelpUntil > today) issues.Add(("geburt", 18f));
            if (c.GriefUntil > today) issues.Add(("trauer", 20f));
            if (c.DebtUntil > today || CareerSystem.MoodOf(c, today) < -3f) issues.Add(("karriere", 15f));
            if (c.Age >= 18 && VacationSystem.MoodOf(c, today) < -2f) issues.Add(("urlaub", 8f));
            // Taxes only count above 11; a rate of 12 weighs 12.
            if (tax > 11) issues.Add(("steuern", (tax - 9) * 4f));
            if (utilities != null && utilities.UntreatedSewage > 0f) issues.Add(("abwasser", 10f));
            // Everything below needs the home's daily information.
            if (h == null) return;
            if (!h.Served) issues.Add(("wasser", 35f));
            if (!h.Powered) issues.Add(("strom", 35f));
            if (!h.Internet) issues.Add(("netz", 8f));
            // For example condition 0.3 weighs 12.
            if (c.Home.Condition < 0.5f) issues.Add(("zustand", (0.5f - c.Home.Condition) * 60f));
            if (h.Road < 0.5f) issues.Add(("strassen", 12f));
            if (h.NoParking && c.HasCar) issues.Add(("parken", 15f));
            if (h.Noise) issues.Add(("laerm", 15f));
            if (!h.Park) issues.Add(("park", 8f));
            if (!h.Shop) issues.Add(("laeden", 10f));
            // Weight grows with the safety shortfall; safety 35 weighs 15.
            if (c.Needs[(int)NeedKind.Sicherheit] < 50f) issues.Add(("kriminalitaet", 50f - c.Needs[(int)NeedKind.Sicherheit]));
            if (c.Age >= 60 && !h.Hospital) issues.Add(("krankenhaus", 15f));
            if (population > 1500 && !h.Culture) issues.Add(("kultur", 6f));
            if (h.Mood <= -2f) issues.Add(("viertel", 12f));
        }

        // ---------------------------------------------------------------- Tagesablauf

        private void OnHour()
        {
            // Without a clock no schedule runs.
            if (clock == null) return;
            int hour = Mathf.FloorToInt(clock.TimeOfDay);
            // Trips are counted per day, reset on the midnight hour.
            if (hour == 0) TripsToday = 0;
            // Car trips still waiting from the previous hour are dropped, so only this hour's
            // moves compete for road space.
            carTrips.Clear();
            int today = Today;
            // Weekday 0 to 6 from the day count; 5 and 6 allow nights out, 6 is the church day.
            int weekday = today % 7;
            foreach (var c in all) Schedule(c, hour, today, weekday);
        }

        /// <summary>Wo der Bürger zu dieser Stunde ist und was er tut; jeder Ortswechsel ist ein Weg.</summary>
        private void Schedule(Citizen c, int hour, int today, int weekday)
        {
            // Citizens away are on holiday and at no building.
            if (c.IsAway(today)) { c.Activity = Activity.Urlaub; c.Location = null; return; }
            var h = InfoOf(c);
            // Each citizen decides once a day whether to go out, the same way all day.
            float outingRoll = Mathf.Repeat((c.Id * 0.6180339f) + today * 0.3819661f, 1f);
            var act = Activity.Zuhause;
            PlacedBuilding at = c.Home;
            // Night-shift workers sleep from 7 to 15, everyone else from 23 to 6.
            bool asleep = c.NightShift ? hour >= 7 && hour < 15 : hour < 6 || hour >= 23;
            // Night shifts run from 22 to 6; day work runs eight hours from WorkStart, for example
            // 7 to 15 for WorkStart 7.
            bool working = c.Work != null && (c.NightShift ? hour >= 22 || hour < 6 : hour >= c.WorkStart && hour < c.WorkStart + 8f);
            // The chain sets priority: hospital, work, school, nightlife, sleep, church, leisure;
            // otherwise the citizen stays at home.
            if (c.HospitalDays > 0 && c.Hospital != null) { act = Activity.Krankenhaus; at = c.Hospital; }
            else if (working) { act = Activity.Arbeit; at = c.Work; }
            else if (c.School != null && hour >= 8 && hour < (c.Stage == LifeStage.Student ? 16 : 14)) { act = Activity.Schule; at = c.School; }
            else if (h != null && h.Night != null && c.Age >= 18 && c.Age < 35 && weekday >= 5 && (hour >= 22 || hour < 2) && outingRoll < 0.35f)
            { act = Activity.Nachtleben; at = h.Night; }
            else if (asleep) act = Activity.Schlafen;
            else if (h != null && h.Church != null && c.Religious && weekday == 6 && hour >= 10 && hour < 12)
            { act = Activity.Gottesdienst; at = h.Church; }
            else if (h != null && h.Leisure != null && c.Age >= 3 && hour >= 16 && hour < 21 && outingRoll < 0.4f)
            { act = Activity.Freizeit; at = h.Leisure; }
            // A move counts as a trip only when the place changes and the new place exists.
            if (at != c.Location && at != null)
            {
                TripsToday++;
                // A car trip starts at the last place or, without one, at home, and is queued only
                // when start and goal differ.
                if (c.HasCar && (c.Location ?? c.Home) != at) carTrips.Add((c, c.Location ?? c.Home, at));
            }
            c.Activity = act;
            c.Location = at;
        }

        /// <summary>
        /// Die Autofahrten der Stunde, in zufälliger Reihenfolge, solange der Verkehr noch Autos
        /// zulässt; am Ziel wird geparkt. So nehmen echte Fahrten den Platz vor dem Zufallsverkehr.
        /// </summary>
        private void Drive()
        {
            // Runs each frame; what does not fit under the car limit waits for a later frame
            // within the hour.
            var parking = Traffic.ParkingSystem.Instance;
            while (traffic != null && carTrips.Count > 0 && traffic.CarCount < traffic.CarLimit)
            {
                // A random trip is taken and replaced by the last one, so removal is cheap and the
                // order of the rest changes.
                int i = Random.Range(0, carTrips.Count);
                var (c, from, to) = carTrips[i];
                carTrips[i] = carTrips[carTrips.Count - 1];
                carTrips.RemoveAt(carTrips.Count - 1);
                // Trips whose start or goal building has gone are dropped.
                if (from == null || to == null) continue;
                // Parked count before spawning, so a rise afterwards shows that the trip reserved
                // a space.
                int parked = parking != null ? parking.ParkedNow : 0;
                // Only a spawned trip that ends at the driver's home updates the parking flag, and
                // only when a parking system exists.
                if (!traffic.SpawnTrip(from.transform.position, from.RoadSegmentId, to.transform.position,
                        to.RoadSegmentId, c.Vehicle == Vehicle.Motorrad, c.Id, null, park: true)
                    || to != c.Home || parking == null) continue;
                // A car on its way has reserved its space; without one the search near home failed.
                if (parking.ParkedNow > parked) noParking.Remove(to);
                else noParking.Add(to);
            }
        }

        // ---------------------------------------------------------------- Gebäude der Stadt

        /// <summary>
        /// Gleicht die Bürger mit den Gebäuden ab: verschwundene Arbeits-, Schul- und Wohnorte,
        /// Haushalte ohne Wohnung ziehen um (oder weg), neu fertige Wohnhäuser füllen sich.
        /// </summary>
        private void Sync()
        {
            // Sorting first gives the set of existing buildings that the checks below compare
            // against.
            var alive = SortPlaces();
            // Only finished homes in the new list count as valid homes.
            var homeSet = new HashSet<PlacedBuilding>(homes);

            // Places that are gone: the career system notices a lost job by Work == null.
            foreach (var c in all)
            {
                // A lost job only clears Work, leaving WorkName, which the career system reads as
                // a lost workplace.
                if (c.Work != null && !alive.Contains(c.Work)) { c.Work = null; indexDirty = true; }
                if (c.School != null && !alive.Contains(c.School)) { c.School = null; indexDirty = true; }
                if (c.Hospital != null && !alive.Contains(c.Hospital)) c.Hospital = null;
                if (c.Location != null && !alive.Contains(c.Location)) c.Location = null;
            }

            // Homes finished since the last look; they fill up to what they carry (-1 = full).
            var fresh = new List<(PlacedBuilding home, int target)>();
            // The fill target is the home's stored occupant count capped at its capacity, or full
            // capacity when the count is negative; for example 4 stored in a home for 6 gives 4.
            foreach (var b in homes)
                if (!knownHomes.Contains(b))
                    fresh.Add((b, b.Occupants < 0 ? b.Definition.residents : Mathf.Min(b.Occupants, b.Definition.residents)));

            // Households whose home was demolished, replaced or is no longer finished move to the
            // nearest free home, or leave the city.
            foreach (var hh in new List<List<Citizen>>(households))
            {
                // Households are checked by their first member's home; those still in a valid home
                // stay put.
                if (hh.Count == 0) continue;
                var home = hh[0].Home;
                if (home != null && homeSet.Contains(home)) continue;
                // Searches near the home's last known position, or the origin if none was
                // recorded.
                Vector3 near = home != null && homePos.TryGetValue(home, out var p) ? p : Vector3.zero;
                int id = hh[0].HouseholdId;
                indexDirty = true;
                // Homes is current here, since SortPlaces cleared placesDirty, so the property
                // does not sort again.
                var target = FindFreeHome(near, hh.Count, null);
                if (target != null) MoveHousehold(id, target);
                else RemoveHousehold(id);
            }

            foreach (var (home, target) in fresh)
            {
                // Occupants recounts after each AddHousehold, so households moved in above already
                // reduce what is missing.
                int missing = target - Occupants(home);
                while (missing > 0)
                {
                    // One to four people per household, smaller ones more often.
                    int size = Mathf.Min(missing, 1 + Mathf.Min(3, (int)(Random.value * Random.value * 5f)));
                    // A fresh random seed per household; the same seed in PreviewHousehold would
                    // give the same people.
                    AddHousehold(home, size, Random.Range(1, int.MaxValue));
                    missing -= size;
                }
            }
            // The new residents look for school places and jobs as they move in, not only at midnight.
            if (fresh.Count > 0) { AssignSchools(); SearchJobs(Today); }

            // Recorded after filling, so the next Sync treats these homes as known and does not
            // fill them again.
            RememberHomes();
            indexDirty = true;
            // Indexes right away so the homes carry their new occupant counts.
            Index();
        }

        private void RememberHomes()
        {
            knownHomes.Clear();
            homePos.Clear();
            foreach (var b in homes)
            {
                knownHomes.Add(b);
                homePos[b] = b.transform.position;
            }
        }

        /// <summary>Sortiert die fertigen Gebäude nach dem, was die Bürger dort finden; gibt alle vorhandenen zurück.</summary>
        private HashSet<PlacedBuilding> SortPlaces()
        {
            // Cleared first, so reading Homes or JobSites during the rest of Sync does not start
            // another sort.
            placesDirty = false;
            var alive = new HashSet<PlacedBuilding>();
            // Alive includes every active registered building with a definition, construction
            // sites too; only finished ones enter the lists below.
            foreach (var b in CityStats.Buildings)
                if (b != null && b.gameObject.activeInHierarchy && b.Definition != null) alive.Add(b);

            var newHomes = new List<PlacedBuilding>();
            var newJobs = new List<PlacedBuilding>();
            schools.Clear(); parks.Clear(); shops.Clear(); leisure.Clear(); nightlife.Clear(); churches.Clear(); culture.Clear();
            // Complete refreshes CityStats if needed, so it reflects the same changes that marked
            // the places dirty.
            foreach (var b in CityStats.Complete)
            {
                if (b == null || !alive.Contains(b)) continue;
                var d = b.Definition;
                if (d.residents > 0) newHomes.Add(b);
                if (d.jobs > 0) newJobs.Add(b);
                if (d.studentCapacity > 0) schools.Add(b);
                // The lists can overlap; a park is both a park and a leisure place.
                if (d.category == BuildCategory.Parks || d.kind == BuildingKind.Park || d.kind == BuildingKind.Plaza) parks.Add(b);
                if (d.category == BuildCategory.Gewerbe && d.jobs > 0) shops.Add(b);
                if (d.category == BuildCategory.Freizeit || d.category == BuildCategory.Parks) leisure.Add(b);
                if ((d.tags & (BuildingTag.Nachtleben | BuildingTag.Rotlicht)) != 0 || d.Role == BuildingRole.Kneipe) nightlife.Add(b);
                if (d.category == BuildCategory.Religion) churches.Add(b);
                if (d.Role == BuildingRole.Theater || d.Role == BuildingRole.Museum || d.Role == BuildingRole.Bibliothek) culture.Add(b);
            }
            // New list objects replace the old ones, leaving lists held by callers unchanged.
            homes = newHomes;
            jobSites = newJobs;
            return alive;
        }

        /// <summary>Zählt neu, wer wo wohnt, arbeitet und lernt, und trägt die Bewohner in die Häuser ein.</summary>
        private void Index()
        {
            // Does nothing until something marks the index dirty.
            if (!indexDirty) return;
            indexDirty = false;
            residents.Clear();
            workers.Clear();
            students.Clear();
            float sum = 0f;
            foreach (var c in all)
            {
                sum += c.Happiness;
                if (c.Home != null)
                {
                    if (!residents.TryGetValue(c.Home, out var list)) residents[c.Home] = list = new List<Citizen>();
                    list.Add(c);
                }
                if (c.Work != null) workers[c.Work] = workers.TryGetValue(c.Work, out int w) ? w + 1 : 1;
                if (c.School != null) students[c.School] = students.TryGetValue(c.School, out int s) ? s + 1 : 1;
            }
            // Without citizens the average falls back to 60.
            averageHappiness = all.Count > 0 ? sum / all.Count : 60f;
            // Only homes in the current list get their count written; a home left off the list
            // keeps its last value.
            foreach (var b in homes)
                if (b != null) b.Occupants = residents.TryGetValue(b, out var list) ? list.Count : 0;
        }

        // ---------------------------------------------------------------- Speichern

        /// <summary>Spielstand der Bürger: Gebäude werden über ihre Position wiedergefunden.</summary>
        [Serializable]
        public class State
        {
            /// <summary>
            /// Buildings are not referenced directly but by index into places, whose positions
            /// Restore matches to buildings again.
            /// </summary>
            public int nextId, nextHousehold, tripsToday;
            public List<Vector3> places = new List<Vector3>();
            public List<Person> people = new List<Person>();

            [Serializable]
            public class Person
            {
                public int id, household;
                /// <summary>
                /// -1 means no building.
                /// </summary>
                public int home = -1, work = -1, school = -1, hospital = -1, location = -1;
                public string firstName, lastName;
                public int age;
                public bool female;
                public LifeStage stage, loggedStage;
                public Personality personality;
                public Vehicle vehicle;
                public bool religious, green, nightShift;
                public Activity activity;
                public float rentBurden;
                public int hospitalDays;
                public bool waitingForDoctor;
                public int noBedUntil, birthWithoutHelpUntil;
                public float grade;
                public Education education;
                public int partnerId;
                public Relationship relation;
                public bool familyKnown;
                public int griefUntil, joyUntil;
                public List<LifeEvent> log;
                public int jobLevel;
                public float experience;
                public int jobSince, jobSearchUntil;
                public bool selfEmployed;
                public int debtUntil;
                public string workName, trip;
                public int lastTripDay;
                public string complaint, wish;
                public float workStart, happiness, talent, performance;
                public float[] needs;
                public int unemployedSince, awayUntil;
            }
        }

        /// <summary>
        /// Writes household by household, so only citizens inside a household list are saved.
        /// </summary>
        public State Capture()
        {
            var s = new State { nextId = nextId, nextHousehold = nextHousehold, tripsToday = TripsToday };
            var index = new Dictionary<PlacedBuilding, int>();
            // Each building is stored once; later references reuse its index.
            int Place(PlacedBuilding b)
            {
                if (b == null) return -1;
                if (!index.TryGetValue(b, out int i))
                {
                    i = s.places.Count;
                    s.places.Add(b.transform.position);
                    index[b] = i;
                }
                return i;
            }
            // Saved household by household, so members keep their order (the baby stays last).
            foreach (var hh in households)
                foreach (var c in hh)
                    s.people.Add(new State.Person
                    {
                        id = c.Id, household = c.HouseholdId,
                        home = Place(c.Home), work = Place(c.Work), school = Place(c.School),
                        hospital = Place(c.Hospital), location = Place(c.Location),
                        firstName = c.FirstName, lastName = c.LastName, age = c.Age, female = c.Female,
                        stage = c.Stage, loggedStage = c.LoggedStage, personality = c.Personality, vehicle = c.Vehicle,
                        religious = c.Religious, green = c.Green, nightShift = c.NightShift, activity = c.Activity,
                        rentBurden = c.RentBurden, hospitalDays = c.HospitalDays, waitingForDoctor = c.WaitingForDoctor,
                        noBedUntil = c.NoBedUntil, birthWithoutHelpUntil = c.BirthWithoutHelpUntil, grade = c.Grade,
                        education = c.Education, partnerId = c.PartnerId, relation = c.Relation, familyKnown = c.FamilyKnown,
                        griefUntil = c.GriefUntil, joyUntil = c.JoyUntil,
                        log = c.Log != null ? new List<LifeEvent>(c.Log) : null,
                        jobLevel = c.JobLevel, experience = c.Experience, jobSince = c.JobSince, jobSearchUntil = c.JobSearchUntil,
                        selfEmployed = c.SelfEmployed, debtUntil = c.DebtUntil, workName = c.WorkName, trip = c.Trip,
                        lastTripDay = c.LastTripDay, complaint = c.Complaint, wish = c.Wish,
                        workStart = c.WorkStart, happiness = c.Happiness, talent = c.Talent, performance = c.Performance,
                        needs = (float[])c.Needs.Clone(), unemployedSince = c.UnemployedSince, awayUntil = c.AwayUntil,
                    });
            return s;
        }

        public void Restore(State s)
        {
            // Everything is reset before loading, including the known homes, so RememberHomes
            // below decides which homes count as filled.
            all.Clear();
            households.Clear();
            byId.Clear();
            householdById.Clear();
            complaintCounts.Clear();
            knownHomes.Clear();
            homePos.Clear();
            nextId = nextHousehold = 1;
            TripsToday = 0;
            // Rebuilds the place lists from the current buildings before citizens are linked to
            // them.
            SortPlaces();
            indexDirty = true;
            // Saves without people: the homes fill again from their stored occupant counts, so
            // those counts must not be overwritten before the next Sync reads them.
            if (s == null) { homes = new List<PlacedBuilding>(); placesDirty = true; return; }

            // Counters below 1 are raised to 1, and loading raises them further past every id
            // read.
            nextId = Mathf.Max(1, s.nextId);
            nextHousehold = Mathf.Max(1, s.nextHousehold);
            TripsToday = s.tripsToday;
            // A position with no building nearby resolves to null, so that link is simply empty.
            var found = new PlacedBuilding[s.places != null ? s.places.Count : 0];
            for (int i = 0; i < found.Length; i++) found[i] = BuildingAt(s.places[i]);
            // Out-of-range indices, including -1, also give null.
            PlacedBuilding At(int i) => i >= 0 && i < found.Length ? found[i] : null;

            if (s.people != null)
                foreach (var p in s.people)
                {
                    var c = new Citizen
                    {
                        Id = p.id, HouseholdId = p.household,
                        Home = At(p.home), Work = At(p.work), School = At(p.school), Hospital = At(p.hospital), Location = At(p.location),
                        FirstName = p.firstName, LastName = p.lastName, Age = p.age, Female = p.female,
                        Stage = p.stage, LoggedStage = p.loggedStage, Personality = p.personality, Vehicle = p.vehicle,
                        Religious = p.religious, Green = p.green, NightShift = p.nightShift, Activity = p.activity,
                        RentBurden = p.rentBurden, HospitalDays = p.hospitalDays, WaitingForDoctor = p.waitingForDoctor,
                        NoBedUntil = p.noBedUntil, BirthWithoutHelpUntil = p.birthWithoutHelpUntil, Grade = p.grade,
                        Education = p.education, PartnerId = p.partnerId, Relation = p.relation, FamilyKnown = p.familyKnown,
                        GriefUntil = p.griefUntil, JoyUntil = p.joyUntil, Log = p.log,
                        JobLevel = p.jobLevel, Experience = p.experience, JobSince = p.jobSince, JobSearchUntil = p.jobSearchUntil,
                        SelfEmployed = p.selfEmployed, DebtUntil = p.debtUntil, WorkName = p.workName, Trip = p.trip,
                        LastTripDay = p.lastTripDay, Complaint = p.complaint, Wish = p.wish,
                        WorkStart = p.workStart, Happiness = p.happiness, Talent = p.talent, Performance = p.performance,
                        UnemployedSince = p.unemployedSince, AwayUntil = p.awayUntil,
                    };
                    // Copies only as many needs as both arrays hold, so a save with more or fewer
                    // entries still loads.
                    if (p.needs != null)
                        for (int i = 0; i < c.Needs.Length && i < p.needs.Length; i++) c.Needs[i] = p.needs[i];
                    // When an id repeats, the first citizen with it is kept and later ones are
                    // skipped.
                    if (byId.ContainsKey(c.Id)) continue;
                    byId[c.Id] = c;
                    all.Add(c);
                    nextId = Mathf.Max(nextId, c.Id + 1);
                    nextHousehold = Mathf.Max(nextHousehold, c.HouseholdId + 1);
                    // Household lists are rebuilt in save order, so members keep the order Capture
                    // wrote them in.
                    if (!householdById.TryGetValue(c.HouseholdId, out var hh))
                    {
                        householdById[c.HouseholdId] = hh = new List<Citizen>();
                        households.Add(hh);
                    }
                    hh.Add(c);
                    if (c.Complaint != null)
                        complaintCounts[c.Complaint] = complaintCounts.TryGetValue(c.Complaint, out int n) ? n + 1 : 1;
                }

            // The loaded homes count as known, so they are not filled a second time.
            RememberHomes();
            // Recounts occupants from the loaded citizens and writes them to the homes.
            Index();
        }

        /// <summary>
        /// Nearest active registered building within 2 m in the ground plane, or null; height is
        /// ignored.
        /// </summary>
        private PlacedBuilding BuildingAt(Vector3 p)
        {
            PlacedBuilding best = null;
            float bestD = 2f * 2f;
            foreach (var b in CityStats.Buildings)
            {
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                Vector3 q = b.transform.position;
                float dx = q.x - p.x, dz = q.z - p.z;
                float d = dx * dx + dz * dz;
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }
    }
}
