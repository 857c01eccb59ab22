/*
 * Simulates household vacations on the game clock. Each day OnDay walks every household and skips
 * it if someone is away or in hospital, if it has no adults, or if its last trip was under 45 days
 * ago. Otherwise it rolls a chance set by income bracket, season and household type. Pick then
 * draws an affordable destination by weight, and StartTrip marks every member away, books the cost
 * and counts flyers. Monthly counters reset on MonthPassed, and MoodOf feeds trip effects into
 * citizen satisfaction.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Politics;
using QuaveLor.Traffic;

namespace QuaveLor.Citizens
{
    /// <summary>
    /// Wer verreist wohin.
    ///
    /// Haushalte verreisen als Ganzes: Je nach Jahreszeit, Schulferien, Einkommen und
    /// Kindern wählt eine Familie ein Reiseziel aus Data/Reiseziele und ist für die
    /// Dauer der Reise abwesend.
    ///
    /// Flugreisen laufen über den Flughafen der Stadt, sofern es einen gibt; sonst
    /// werden sie als Abflüge von anderswo gezählt.
    /// </summary>
    public class VacationSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so if several components exist the last one to wake wins.
        /// </summary>
        public static VacationSystem Instance { get; private set; }

        public int AwayNow { get; private set; }
        public int TripsThisMonth { get; private set; }
        public int SpentThisMonth { get; private set; }
        public int FlyersThisMonth { get; private set; }
        public int FlyersElsewhereThisMonth { get; private set; }
        public string TopDestination { get; private set; }

        /// <summary>
        /// Fraction of residents currently away, clamped to 0..1; for example 120 away out of 4000
        /// gives 0.03.
        /// </summary>
        public static float ShareAway => Instance != null && CityStats.Population > 0
            ? Mathf.Clamp01((float)Instance.AwayNow / CityStats.Population) : 0f;

        [Serializable] public class Destination
        {
            public string id, name, kind, transport;
            public int minDays, maxDays, costPerDay, minIncome;
            public float summer, winter, shoulder, family;    // Gewichtung nach Jahreszeit/Reiseart
        }
        [Serializable] class DestinationFile { public List<Destination> destinations; }
        public List<Destination> Destinations { get; private set; } = new List<Destination>();

        /// <summary>
        /// Trips per destination name in the current month, cleared in OnMonth and scanned to find
        /// TopDestination.
        /// </summary>
        private readonly Dictionary<string, int> destinationCounts = new Dictionary<string, int>();
        private GameClock clock;
        private CitizenSystem citizens;

        private void Awake() { Instance = this; Load(); }

        private void Start()
        {
            clock = GameClock.Instance;
            citizens = CitizenSystem.Instance;
            // Start depends on GameClock and CitizenSystem instances already existing; without a
            // clock here, no days are ever simulated.
            if (clock != null) { clock.DayPassed += OnDay; clock.MonthPassed += OnMonth; }
        }

        private void OnDestroy()
        {
            if (clock != null) { clock.DayPassed -= OnDay; clock.MonthPassed -= OnMonth; }
        }

        private void Load()
        {
            var ta = Resources.Load<TextAsset>("Data/Reiseziele");
            if (ta == null) { Debug.LogWarning("[QuaveLor] Data/Reiseziele.json fehlt – niemand verreist."); return; }
            // A null destinations field yields an empty list; on a parse exception Destinations
            // keeps its previous (initially empty) list, and OnDay then does nothing.
            try { Destinations = JsonUtility.FromJson<DestinationFile>(ta.text)?.destinations ?? new List<Destination>(); }
            catch (Exception e) { Debug.LogWarning("[QuaveLor] Reiseziele.json ist fehlerhaft: " + e.Message); }
        }

        private void OnMonth()
        {
            // AwayNow and TopDestination are not reset here; AwayNow is recomputed daily and
            // TopDestination is rebuilt on the next trip.
            TripsThisMonth = SpentThisMonth = FlyersThisMonth = FlyersElsewhereThisMonth = 0;
            destinationCounts.Clear();
        }

        // Schulferien: Sommer und Winter ohnehin, dazu die Zwei-Wochen-Blöcke zu
        // Ostern und im Herbst.
        public static bool SchoolHolidays(int month, int day)
            => month == 7 || month == 8 || (month == 4 && day <= 14) || (month == 10 && day <= 14)
            ||  month == 12 && day >= 20 || (month == 1 && day <= 5);

        /// <summary>
        /// June to August uses the summer weight, December to February the winter weight, and every
        /// other month the shoulder weight.
        /// </summary>
        private static float SeasonWeight(Destination d, int month)
            => (month >= 6 && month <= 8) ? d.summer : (month == 12 || month <= 2) ? d.winter : d.shoulder;

        // ---------------------------------------------------------------- Urlaub

        private void OnDay()
        {
            if (citizens == null || clock == null || Destinations.Count == 0) return;

            int today = (int)clock.ElapsedDays;
            bool holidays = SchoolHolidays(clock.Month, clock.Day);
            int away = 0;

            // Iterates over a copy of the household list.
            foreach (var hh in new List<List<Citizen>>(citizens.Households))
            {
                // Skipped households are not counted in AwayNow, even if members are travelling.
                if (hh.Count == 0 || hh[0].Home == null) continue;
                bool anyoneAway = false, children = false, elderOnly = true, anyoneInHospital = false;
                int adults = 0, income = 0, lastTrip = int.MinValue;

                foreach (var c in hh)
                {
                    // Range with integers excludes the upper bound, so the seeded gap is 30 to 329
                    // days.
                    if (c.LastTripDay == int.MinValue)
                        // Beim ersten Tag schon ein Urlaubsjahr hinter sich vorspielen,
                        // sonst fährt die ganze Stadt gleichzeitig.
                        c.LastTripDay = today - UnityEngine.Random.Range(30, 330);

                    if (c.IsAway(today)) { anyoneAway = true; away++; }
                    if (c.Stage == LifeStage.Kitakind || c.Stage == LifeStage.Schulkind) children = true;
                    // elderOnly stays true only if every adult is a Rentner; households with no
                    // adults never get past the check below.
                    if (c.Age >= 18) { adults++; if (c.Stage != LifeStage.Rentner) elderOnly = false; }
                    if (c.HospitalDays > 0) anyoneInHospital = true;
                    income += HousingMarket.IncomeOf(c);
                    lastTrip = Mathf.Max(lastTrip, c.LastTripDay);
                }

                // lastTrip is the latest member's LastTripDay, and StartTrip sets that to the
                // return day, so the 45-day gap counts from the return.
                if (anyoneAway || anyoneInHospital || adults == 0 || today - lastTrip < 45) continue;

                // Wer wenig hat, reist wenig.
                float wealth = income < 1500 ? 0.3f : income < 3000 ? 0.9f : income < 6000 ? 1.4f : 2.2f;
                float pull;
                if (children)        pull = holidays ? 5f : 0f;
                else if (elderOnly)  pull = (clock.Month == 5 || clock.Month == 6 || clock.Month == 9) ? 1.8f
                                          : holidays ? 0.5f : 1f;
                else                 pull = clock.Month >= 5 && clock.Month <= 9 ? 1.5f : 0.7f;

                if (today - lastTrip > 400) pull *= 1.5f;     // lange nicht verreist: Urlaub ist überfällig

                // pro Tag pro Haushalt. Eine Familie verreist zusammen.
                if (UnityEngine.Random.value > wealth * pull / 360f) continue;

                // Uses summed household income and member count for affordability.
                var target = Pick(income, hh.Count, children);
                if (target == null) continue;

                StartTrip(hh, target, today, ref away);
            }

            AwayNow = away;
        }

        private Destination Pick(int income, int size, bool kids)
        {
            float total = 0; var w = new float[Destinations.Count];
            for (int i = 0; i < Destinations.Count; i++)
            {
                var d = Destinations[i];
                // Estimated cost uses the average stay with integer division; for example 50 per
                // day, 3 people and 7..13 days gives 50*3*20/2 = 1500, allowed from an income of
                // about 1154.
                int cost = d.costPerDay * size * (d.minDays + d.maxDays) / 2;
                if (income < d.minIncome || cost > income * 1.3f) continue;
                w[i] = SeasonWeight(d, clock.Month) * (kids ? d.family : 1f);

                // Flights lose 20 percent of their weight when the fahrgeld law factor exceeds
                // 1.2.
                if (d.transport == "flug" && LawSystem.Factor("fahrgeld") > 1.2f) w[i] *= 0.8f;
                total += w[i];
            }
            if (total <= 0) return null;
            float pick = UnityEngine.Random.value * total;
            // Roulette selection over cumulative weights; the w[i] > 0 check stops a filtered-out
            // entry from being returned.
            for (int i = 0; i < w.Length; i++) { pick -= w[i]; if (pick <= 0 && w[i] > 0) return Destinations[i]; }
            return null;
        }

        private void StartTrip(List<Citizen> members, Destination d, int today, ref int away)
        {
            // maxDays + 1 because the integer Range excludes its upper bound.
            int days = UnityEngine.Random.Range(d.minDays, d.maxDays + 1);
            int cost = d.costPerDay * days * members.Count;
            string how = d.transport == "flug" ? "Flugzeug" : d.transport == "bahn" ? "Bahn" : "Auto";
            string when = clock.DateText;

            foreach (var c in members)
            {
                c.AwayUntil = today + days;
                // Setting LastTripDay to the return day makes MoodOf's post-trip bonus and the
                // 45-day cooldown start when the trip ends.
                c.LastTripDay = today + days;
                c.Trip = d.name;
                c.Activity = Activity.Urlaub;
                // Only members aged 16 or older get a memory of the trip.
                if (c.Age >= 16) c.Remember(when, $"Urlaub: {days} Tage {d.name} ({how})");
            }
            away += members.Count;
            TripsThisMonth++;
            SpentThisMonth += cost;
            destinationCounts[d.name] = destinationCounts.TryGetValue(d.name, out int n) ? n + 1 : 1;
            // Rescans all counts after each trip; on a tie, the entry reached first during
            // enumeration stays on top.
            TopDestination = null;
            int best = 0;
            foreach (var kv in destinationCounts) if (kv.Value > best) { best = kv.Value; TopDestination = kv.Key; }

            if (d.transport == "flug")
            {
                var airport = AirportSystem.Instance;
                if (airport != null && airport.Count > 0)
                {
                    // Hin- und Rückflug
                    airport.AddResidentTravelers(members.Count * 2);
                    // The airport receives two passengers per member, but this counter counts each
                    // person once.
                    FlyersThisMonth += members.Count;
                }
                else FlyersElsewhereThisMonth += members.Count;    // ohne Flughafen: die Bürger müssen woanders starten
            }
        }

        // ------------------------------------------------------------- Stimmung

        /// <summary>Stimmungswirkung eines Urlaubs (aus CitizenSystem.SatisfactionOf).</summary>
        public static float MoodOf(Citizen c, int today)
        {
            // Returns 3 while away, then a bonus fading linearly from 5 to 0 over 40 days (10 days
            // after return gives 3.75). Adults who have gone more than 540 days without a trip get
            // a penalty of -2, growing by 1 every 120 days and capped at -5; 660 days gives -3.
            if (Instance == null || c.LastTripDay == int.MinValue) return 0f;
            if (c.IsAway(today)) return 3f;
            int since = today - c.LastTripDay;
            if (since >= 0 && since < 40) return 5f * (1f - since / 40f);
            if (c.Age >= 18 && since > 540) return -Mathf.Min(5f, 2f + (since - 540) / 120f);
            return 0f;
        }

        public string Summary()
        {
            // The trip line only appears once a trip has happened this month, so a stale
            // TopDestination is never shown.
            var l = new List<string> { $"Gerade verreist: {AwayNow:N0} Einwohner" };
            if (TripsThisMonth > 0) l.Add($"Reisen diesen Monat: {TripsThisMonth:N0} · beliebtestes Ziel: {TopDestination}");
            if (FlyersElsewhereThisMonth > 0)
                l.Add($"{FlyersElsewhereThisMonth:N0} Bürger mussten zum Flughafen der Nachbarstadt");
            return string.Join("\n", l);
        }
    }
}
