/*
 * Gives each building that has residents a landlord, created on first request, and routes rent,
 * renovations and tenant choice through that landlord, with separate rules when the mayor is the
 * owner. OwnerOf is the entry point for every other method: the first time a building is asked
 * about, it builds an owner from a random generator seeded by the building's position. Each new
 * month, detected from the clock's DayPassed event, rent goes into a private landlord's Funds or
 * is summed and paid to MayorLife. A mayor's renovation runs through ApproveUpgrade, then
 * ApproveRenovation, then ConsumeApproval. Tenants for mayor houses become scored applications, or
 * are picked directly when a broker is switched on.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Player;
using UnityEngine;

namespace QuaveLor.Citizens
{
    /// <summary>
    /// Hausbesitz der Bürger (Bewohner sind Mieter). Besitzt der Bürgermeister das Haus, landet die Miete auf
    /// dem eigenen Konto und der Bewohner wünscht sich eine Verbesserung erst nach Freigabe. Mit Makler
    /// geht die Mieterauswahl (und eine Provision) an die Maklerbude.
    /// </summary>
    public class LandlordSystem : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it stays null until this component has woken.
        /// </summary>
        public static LandlordSystem Instance { get; private set; }

        /// <summary>
        /// Mutable owner record kept in the owners dictionary; callers of OwnerOf change the stored
        /// record itself, so edits such as TransferToMayor persist.
        /// </summary>
        public class Landlord
        {
            public string Name;
            /// <summary>
            /// A private landlord pays upgrades from this and receives monthly rent into it; mayor
            /// income bypasses it and goes to MayorLife, which is why TransferToMayor zeroes it.
            /// </summary>
            public int Funds;
            public bool IsMayor;
            /// <summary>
            /// Settable only for mayor-owned houses through SetBroker; when true, RequestMoveIn
            /// selects or rejects tenants itself instead of queueing an application.
            /// </summary>
            public bool UseBroker;
            /// <summary>0: nichts offen, größer 0: Kosten einer gewünschten Sanierung, -1: freigegeben und
            /// bezahlt.</summary>
            public int PendingRenovation;
        }

        /// <summary>
        /// Tenant request for a mayor-owned house, held in the applications list until Decide
        /// removes it.
        /// </summary>
        public class Application
        {
            public PlacedBuilding Building;
            public List<Citizen> Members;
            /// <summary>
            /// Passed to PreviewHousehold when the applicants are not an existing household.
            /// </summary>
            public int Seed;
            /// <summary>
            /// Income is summed over all members by RequestMoveIn; Rent is the building's rent at
            /// the time of the request.
            /// </summary>
            public int Income;
            public int Rent;
            /// <summary>
            /// CreditScore result, 0 to 100.
            /// </summary>
            public int Score;
            public string Grade
            {
                get
                {
                    // Thresholds run from the top down, so for example a score of 66 fails the
                    // first test and yields B.
                    if (Score >= 80) return "A (sehr gut)";
                    if (Score >= 65) return "B (gut)";
                    if (Score >= 50) return "C (befriedigend)";
                    if (Score >= 35) return "D (riskant)";
                    return "E (schlecht)";
                }
            }
            /// <summary>
            /// Supplied by the caller of RequestMoveIn; only Decide with accept set invokes it.
            /// </summary>
            public Action Accept;
            /// <summary>
            /// -1 marks a previewed household that does not exist yet; RequestMoveIn only checks
            /// for duplicate applications when this is 0 or more.
            /// </summary>
            public int Household = -1;
        }

        /// <summary>
        /// Keyed by building instance, so a replacement building keeps its owner only through
        /// CarryOver.
        /// </summary>
        private readonly Dictionary<PlacedBuilding, Landlord> owners = new();
        /// <summary>
        /// RequestMoveIn caps this list at 12 and drops the oldest entry first.
        /// </summary>
        private readonly List<Application> applications = new();
        [SerializeField] private GameClock clock;

        /// <summary>
        /// Suffixes appended to a surname when OwnerOf creates a company landlord.
        /// </summary>
        private static readonly string[] Companies =
        {
            " Immobilien", " Wohnbau GmbH", " Hausverwaltung", " Grundbesitz KG", " Wohnen AG"
        };

        public event Action Changed;
        public event Action<string> Message;
        public IReadOnlyList<Application> Applications => applications;

        private void Awake() => Instance = this;

        private void OnEnable()
        {
            // Subscribes only when a clock is assigned in the inspector; OnDisable removes the
            // same handler.
            if (clock != null) clock.DayPassed += OnDay;
        }

        private void OnDisable()
        {
            if (clock != null) clock.DayPassed -= OnDay;
        }

        public Landlord OwnerOf(PlacedBuilding b)
        {
            // Null means no landlord: missing building or definition, or a definition without
            // residents.
            if (b == null || b.Definition == null || b.Definition.residents <= 0) return null;
            if (owners.TryGetValue(b, out var o)) return o;

            var pos = b.transform.position;
            // Scales each coordinate by 13, rounds it, and weights x by 7919, so a building at the
            // same rounded position gets the same generated name and funds each time an owner is
            // created for it.
            var rng = new System.Random(Mathf.RoundToInt(pos.x * 13) * 7919 + Mathf.RoundToInt(pos.z * 13));
            string surname = CitizenNames.Last[rng.Next(CitizenNames.Last.Length)];
            // Buildings with more than 12 residents are always companies; smaller ones become
            // companies on a 30 % roll.
            bool company = b.Definition.residents > 12 || rng.NextDouble() < 0.3;
            o = new Landlord
            {
                Name = company ? surname + Companies[rng.Next(Companies.Length)] : "Familie " + surname,
                Funds = rng.Next(4, 30) * 1000 * Mathf.Max(1, b.Definition.residents / 8)
            };
            owners[b] = o;
            return o;
        }

        public bool IsMayorOwned(PlacedBuilding b)
        {
            // Goes through OwnerOf, so this query also creates an owner record for a building not
            // seen before.
            var o = OwnerOf(b);
            return o != null && o.IsMayor;
        }

        /// <summary>
        /// Only buildings already in owners can appear; keys that now compare as null are skipped.
        /// </summary>
        public IEnumerable<PlacedBuilding> MayorProperties()
        {
            foreach (var kv in owners)
                if (kv.Key != null && kv.Value.IsMayor) yield return kv.Key;
        }

        public void TransferToMayor(PlacedBuilding b)
        {
            // Reuses the record from OwnerOf and overwrites it, so an owner generated just now is
            // replaced at once.
            var o = OwnerOf(b);
            if (o == null) return;
            o.Name = "Sie (Bürgermeister)";
            o.IsMayor = true;
            o.Funds = 0;
            Changed?.Invoke();
        }

        /// <summary>Wird ein Haus ersetzt (Upgrade/Renovierung), wandern Besitzer und Bewerbungen mit.</summary>
        public void CarryOver(PlacedBuilding from, PlacedBuilding to)
        {
            if (from == null || to == null) return;
            // Without a recorded owner nothing is moved, including the applications.
            if (!owners.TryGetValue(from, out var o)) return;
            owners.Remove(from);
            owners[to] = o;
            // Retargets pending applications so later duplicate checks compare against the new
            // building.
            foreach (var app in applications)
                if (app.Building == from) app.Building = to;
        }

        public void SetBroker(PlacedBuilding b, bool on)
        {
            var o = OwnerOf(b);
            // Ignored unless the mayor owns the house.
            if (o == null || !o.IsMayor) return;
            o.UseBroker = on;
            Changed?.Invoke();
        }

        /// <summary>Renovierungskosten einer Verbesserung - zugleich der Wert, den die Bewohner andeuten.</summary>
        public static int RenovationCost(BuildingDefinition next) =>
            next == null ? 0 : Mathf.Max(1, next.lotSize) * Mathf.Max(1, next.lotSize) * next.level * 6000;

        /// <summary>Die Bewohner wünschen eine Verbesserung, wenn das Haus ihre Bedürfnisse nur noch mäßig
        /// deckt (Schnitt unter 80/100).</summary>
        public static bool ResidentsWish(PlacedBuilding b)
        {
            // Without a CitizenSystem the wish is assumed to be there; a house with no residents
            // never wishes.
            var sys = CitizenSystem.Instance;
            if (sys == null) return true;
            var res = sys.ResidentsOf(b);
            if (res.Count == 0) return false;
            float sum = 0f;
            // Averages Needs[0] over the residents; values of 70 and 85 average 77.5, which is
            // below 80, so the residents wish.
            foreach (var c in res) sum += c.Needs[0];
            return sum / res.Count < 80f;
        }

        /// <summary>Upgrade an einem Haus: ein fremder Besitzer zahlt selbst, der Bürgermeister bekommt
        /// stattdessen einen Sanierungswunsch zur Freigabe.</summary>
        public bool ApproveUpgrade(PlacedBuilding b, BuildingDefinition next)
        {
            // True lets the upgrade go ahead; a building without a landlord is not gated.
            var o = OwnerOf(b);
            if (o == null) return true;
            if (!ResidentsWish(b)) return false;
            int cost = RenovationCost(next);
            // For a mayor-owned house this method returns false whatever PendingRenovation holds;
            // a paid approval is cleared only by ConsumeApproval.
            if (o.IsMayor)
            {
                // Eine offene oder bereits erteilte Freigabe bleibt stehen.
                if (o.PendingRenovation == 0)
                {
                    // Stores the cost; for example lotSize 2 and level 3 give 2 × 2 × 3 × 6000 =
                    // 72,000.
                    o.PendingRenovation = cost;
                    Message?.Invoke("Die Bewohner im " + b.Definition.displayName + " wünschen sich eine Sanierung (" + GameSettings.Money(cost, false) + "). Freigeben im Info-Fenster oder Handy → Immobilien.");
                    Changed?.Invoke();
                }
                return false;
            }
            // A private owner with too little money refuses and keeps its Funds.
            if (o.Funds < cost) return false;
            o.Funds -= cost;
            return true;
        }

        /// <summary>Freigabe bezahlen - die Renovierung wird wirklich ausgeführt.</summary>
        public bool ApproveRenovation(PlacedBuilding b)
        {
            var o = OwnerOf(b);
            var mayor = MayorLife.Instance;
            // Requires a positive pending cost, so an approval already paid (-1) cannot be paid a
            // second time.
            if (o == null || !o.IsMayor || o.PendingRenovation <= 0 || mayor == null) return false;
            // If payment fails, the renovation stays pending at its cost.
            if (!mayor.Pay(o.PendingRenovation, "die Sanierung")) return false;
            // -1 marks paid; ConsumeApproval turns it back to 0.
            o.PendingRenovation = -1;
            Changed?.Invoke();
            return true;
        }

        /// <summary>Verbraucht eine erteilte Freigabe (-1) und setzt den Stand auf 0 zurück.</summary>
        public bool ConsumeApproval(PlacedBuilding b)
        {
            var o = OwnerOf(b);
            // Succeeds only from -1, so each paid approval can be consumed once.
            if (o == null || !o.IsMayor || o.PendingRenovation != -1) return false;
            o.PendingRenovation = 0;
            return true;
        }

        /// <summary>Makler: Bonität 0–100 anhand Miete im Verhältnis zum Einkommen, Arbeitslosigkeit
        /// und Talent.</summary>
        public static int CreditScore(List<Citizen> members, int rent)
        {
            // Example: one employed adult with talent 0.5 and income 2000, rent 800: rate 0.4,
            // penalty (0.4 − 0.2) / 0.35 × 60 ≈ 34.3, talent term 0, score ≈ 65.7, rounded to 66,
            // grade B.
            int income = 0;
            int employed = 0;
            int adults = 0;
            float talent = 0f;
            foreach (var m in members)
            {
                income += HousingMarket.IncomeOf(m);
                // Children add their income but do not count as adults for employment or talent.
                if (m.Age < 18) continue;
                adults++;
                talent += m.Talent;
                // Retirees count as employed.
                if (m.Work != null || m.Stage == LifeStage.Rentner) employed++;
            }
            // The income floor of 300 avoids dividing by zero; a household with no income and rent
            // 600 gets rate 2, and the rent term then costs the full 60 points.
            float rate = rent / Mathf.Max(300f, income);
            // The rent penalty starts above a rate of 0.2 and reaches its maximum of 60 at 0.55;
            // 25 more points are lost when adults exist but none works.
            float score = 100f - Mathf.Clamp01((rate - 0.2f) / 0.35f) * 60f
                          - (adults > 0 && employed == 0 ? 25f : 0f)
                          + (adults > 0 ? (talent / adults - 0.5f) * 20f : 0f);
            return Mathf.Clamp(Mathf.RoundToInt(score), 0, 100);
        }

        /// <summary>Eine Wohnung des Bürgermeisters wird vergeben: ohne Makler bewerben, mit Makler prüfen lassen.</summary>
        public bool RequestMoveIn(PlacedBuilding b, int size, int household, int seed, Action accept)
        {
            // True means move in at once; houses not owned by the mayor, or missing systems, do
            // not gate the move.
            var o = OwnerOf(b);
            if (o == null || !o.IsMayor) return true;
            var citizens = CitizenSystem.Instance;
            var housing = HousingMarket.Instance;
            if (citizens == null || housing == null) return true;

            List<Citizen> members = null;
            // Looks for an existing household by the HouseholdId of its first member and falls
            // back to a preview built from size and seed.
            if (household >= 0)
                foreach (var h in citizens.Households)
                    if (h.Count > 0 && h[0].HouseholdId == household) { members = h; break; }
            if (members == null) members = citizens.PreviewHousehold(b, size, seed);
            int rent = housing.RentOf(b);
            int income = 0;
            foreach (var m in members) income += HousingMarket.IncomeOf(m);
            var app = new Application { Building = b, Members = members, Household = household, Seed = seed, Income = income, Rent = rent,
                                        Score = CreditScore(members, rent), Accept = accept };
            // The broker rejects scores below 50 and charges the mayor a commission equal to the
            // rent; if MayorLife is absent, the tenant is taken without any payment.
            if (o.UseBroker)
            {
                if (app.Score < 50) return false;
                var mayor = MayorLife.Instance;
                if (mayor != null && !mayor.Pay(rent, "die Maklerprovision")) return false;
                Message?.Invoke("Ihr Makler hat Familie " + members[0].LastName + " als Mieter für das " + b.Definition.displayName + " ausgewählt (Provision " + GameSettings.Money(rent, false) + ").");
                return true;
            }
            // Duplicate applications are rejected only for real households.
            if (household >= 0)
                foreach (var a in applications)
                    if (a.Building == b && a.Household == household) return false;
            if (applications.Count >= 12) applications.RemoveAt(0);
            applications.Add(app);
            Message?.Invoke($"Neue Bewerbung für Ihr {b.Definition.displayName}: Familie {members[0].LastName}, {members.Count} Personen, Bonität {app.Grade}.");
            Changed?.Invoke();
            // False holds the move until Decide accepts the application.
            return false;
        }

        public void Decide(Application app, bool accept)
        {
            // Applications already decided, or dropped by the cap of 12, are not in the list;
            // nothing happens and Accept is not invoked.
            if (!applications.Remove(app)) return;
            if (accept) app.Accept?.Invoke();
            Changed?.Invoke();
        }

        /// <summary>
        /// -1 until the first day event has been seen.
        /// </summary>
        private int lastMonth = -1;

        private void OnDay()
        {
            // Runs every day but pays rent only when the month changes; the first call only
            // records the month, so no rent is paid for the month in which tracking starts.
            if (clock == null || clock.Month == lastMonth) return;
            bool first = lastMonth < 0;
            lastMonth = clock.Month;
            if (first) return;
            var citizens = CitizenSystem.Instance;
            var housing = HousingMarket.Instance;
            if (citizens == null || housing == null) return;

            int income = 0;
            foreach (var h in new List<PlacedBuilding>(citizens.Homes))
            {
                var o = OwnerOf(h);
                if (o == null) continue;
                // Rent is charged per household: distinct HouseholdIds among the residents are
                // counted.
                int hh = 0;
                var seen = new HashSet<int>();
                foreach (var c in citizens.ResidentsOf(h))
                    if (seen.Add(c.HouseholdId)) hh++;
                // Example: RentOf 1000 with two households gives 2000 × 0.78 = 1560.
                int rent = Mathf.RoundToInt(housing.RentOf(h) * hh * 0.78f);
                // The mayor's share is summed and paid once, followed by a single message.
                if (o.IsMayor) income += rent;
                else o.Funds += rent;
            }
            if (income > 0)
            {
                MayorLife.Instance?.Earn(income);
                Message?.Invoke("Mieteinnahmen aus Ihren Häusern: +" + GameSettings.Money(income, false) + ".");
            }
            // Changed fires every new month, even when there is no mayor income.
            Changed?.Invoke();
        }

        /// <summary>Spielstand: die Häuser des Bürgermeisters werden beim Laden über ihre Position
        /// wiedergefunden.</summary>
        [Serializable]
        public class OwnedState
        {
            /// <summary>
            /// Restore uses this to find the building again on load.
            /// </summary>
            public Vector3 position;
            public bool broker;
        }

        /// <summary>
        /// Saves only the mayor's houses; other owners are generated again by OwnerOf.
        /// </summary>
        public List<OwnedState> Capture()
        {
            var list = new List<OwnedState>();
            // The owners lookup cannot miss here, because MayorProperties iterates that same
            // dictionary.
            foreach (var b in MayorProperties())
                list.Add(new OwnedState { position = b.transform.position, broker = owners[b].UseBroker });
            return list;
        }

        public void Restore(List<OwnedState> list)
        {
            if (list == null) return;
            // Each saved entry claims the first building with residents within 4 units of the
            // saved position; TransferToMayor raises Changed once for each house restored.
            foreach (var s in list)
                foreach (var b in CityStats.Buildings)
                    if (b != null && Vector3.Distance(b.transform.position, s.position) < 4f && OwnerOf(b) != null)
                    {
                        TransferToMayor(b);
                        owners[b].UseBroker = s.broker;
                        break;
                    }
        }
    }
}
