/*
 * Tracks how full the city's hospitals, doctor practices, midwife houses and prisons are, and
 * applies that to citizens once per game day. Each DayPassed event runs OnDay, which rebuilds the
 * building lists and capacity totals, counts down hospital stays, rolls illness for each citizen
 * and sends the sick to a bed or a practice, rolls births for each household, and then runs the
 * prison step. Per-building occupancy lives in four dictionaries. Bed and cell counts carry over
 * between days, practice visits reset daily, and births reset when the month changes. AdmitInjured
 * shares the bed map with OnDay, and CapacityText reads all four maps for display.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Politics;
using QuaveLor.World;
using Random = UnityEngine.Random;

namespace QuaveLor.Citizens
{
    /// <summary>
    /// Kapazitäten & Krankheit. Hospital beds heal; practices turn visits;
    /// midwives handle births (else independent ones carry consequences);
    /// prisons hold offenders (else most offenders walk right away).
    /// </summary>
    public class HealthSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the instance that woke most recently is the one returned.
        /// </summary>
        public static HealthSystem Instance { get; private set; }

        void Awake() => Instance = this;

        public event Action<string> Message;

        [SerializeField] GameClock clock;
        [SerializeField] CitizenSystem citizens;
        [SerializeField] CrimeSystem crime;

        readonly List<PlacedBuilding> hospitals = new List<PlacedBuilding>();
        readonly List<PlacedBuilding> practices = new List<PlacedBuilding>();
        readonly List<PlacedBuilding> midwives = new List<PlacedBuilding>();
        readonly List<PlacedBuilding> prisons = new List<PlacedBuilding>();
        /// <summary>
        /// Occupied beds per hospital. Refresh never clears it, so a hospital that drops out of the
        /// list keeps its count until its patients are released.
        /// </summary>
        readonly Dictionary<PlacedBuilding, int> beds = new Dictionary<PlacedBuilding, int>();
        readonly Dictionary<PlacedBuilding, int> visits = new Dictionary<PlacedBuilding, int>();
        readonly Dictionary<PlacedBuilding, int> births = new Dictionary<PlacedBuilding, int>();
        readonly Dictionary<PlacedBuilding, int> cells = new Dictionary<PlacedBuilding, int>();
        /// <summary>
        /// Each entry holds the days left and the building holding that person. anonymousBeds holds
        /// injured people with no matching citizen, so their stay counts down here instead of on a
        /// Citizen.
        /// </summary>
        readonly List<(int days, PlacedBuilding at)> prisoners = new List<(int days, PlacedBuilding at)>();
        readonly List<(int days, PlacedBuilding at)> anonymousBeds = new List<(int days, PlacedBuilding at)>();
        /// <summary>
        /// Starting at -1 means the first OnDay always clears the monthly birth counts.
        /// </summary>
        int lastMonth = -1;

        public int Beds { get; private set; }
        public int BedsUsed { get; private set; }
        public int PracticeCapacity { get; private set; }
        public int VisitsToday { get; private set; }
        public int TurnedAwayToday { get; private set; }
        public int BirthsThisMonth { get; private set; }
        public int BirthCapacity { get; private set; }
        public int Cells { get; private set; }
        public int Prisoners => prisoners.Count;
        public bool PrisonFull { get; private set; }

        void OnEnable() { if (clock != null) clock.DayPassed += OnDay; }
        void OnDisable() { if (clock != null) clock.DayPassed -= OnDay; }

        /// <summary>
        /// Resets the four totals and refills the lists from completed buildings with positive
        /// capacity. Beds and Cells are capacities, not free slots, and the occupancy maps are left
        /// untouched.
        /// </summary>
        void Refresh()
        {
            hospitals.Clear(); practices.Clear(); midwives.Clear(); prisons.Clear();
            Beds = PracticeCapacity = BirthCapacity = Cells = 0;
            foreach (var b in CityStats.Buildings)
            {
                if (b == null || !b.IsComplete || b.Definition == null) continue;
                if (b.Definition.capacity <= 0) continue;
                switch (b.Definition.Role)
                {
                    case BuildingRole.Krankenhaus:
                        hospitals.Add(b); Beds += b.Definition.capacity; break;
                    case BuildingRole.Arztpraxis:
                        practices.Add(b); PracticeCapacity += b.Definition.capacity; break;
                    case BuildingRole.Hebammenhaus:
                        midwives.Add(b); BirthCapacity += b.Definition.capacity; break;
                    case BuildingRole.Gefaengnis:
                        prisons.Add(b); Cells += b.Definition.capacity; break;
                }
            }
        }

        /// <summary>
        /// A null building or one with no entry reads as zero occupancy.
        /// </summary>
        static int Get(Dictionary<PlacedBuilding, int> map, PlacedBuilding b)
            => b != null && map.TryGetValue(b, out var v) ? v : 0;

        /// <summary>
        /// Returns the nearest hospital that is not full, comparing squared distances. It returns
        /// null when every hospital is full or none exist.
        /// </summary>
        PlacedBuilding FreeBed(Vector3 near)
        {
            PlacedBuilding best = null; float bd = float.MaxValue;
            foreach (var h in hospitals)
            {
                if (Get(beds, h) >= h.Definition.capacity) continue;
                float d = (h.transform.position - near).sqrMagnitude;
                if (d < bd) { bd = d; best = h; }
            }
            return best;
        }

        /// <summary>
        /// Adds a missing entry and clamps at zero, so releasing from 0 stays 0 instead of going to
        /// -1.
        /// </summary>
        void Occupy(Dictionary<PlacedBuilding, int> map, PlacedBuilding b, int delta)
            => map[b] = Mathf.Max(0, Get(map, b) + delta);

        void OnDay()
        {
            if (citizens == null || clock == null) return;
            Refresh();
            visits.Clear();
            VisitsToday = TurnedAwayToday = 0;
            // When the month changes, the birth counts per midwife house start over.
            if (clock.Month != lastMonth)
            {
                lastMonth = clock.Month;
                births.Clear();
                BirthsThisMonth = 0;
            }
            // People already in hospital heal a little each day.
            foreach (var c in citizens.All)
                if (c.HospitalDays > 0 && --c.HospitalDays == 0)
                {
                    // The bed is freed on the day the stay reaches zero.
                    if (c.Hospital != null) Occupy(beds, c.Hospital, -1);
                    c.Hospital = null;
                }

            // The loop runs backwards so that RemoveAt does not skip the next entry. An entry with
            // 1 day left is released today.
            for (int i = anonymousBeds.Count - 1; i >= 0; i--)
            {
                var (d, at) = anonymousBeds[i];
                if (d <= 1) { if (at != null) Occupy(beds, at, -1); anonymousBeds.RemoveAt(i); }
                else anonymousBeds[i] = (d - 1, at);
            }

            int day = (int)clock.ElapsedDays;
            foreach (var c in citizens.All)
            {
                // Citizens already in hospital or without a home are never rolled for illness.
                if (c.HospitalDays > 0 || c.Home == null) continue;
                // For example, age 70 with Needs[3] at 100 gives 0.006 × 0.7 = 0.0042, and with
                // Needs[3] at 0 it gives 0.0084, before the research, law and weather factors.
                // Lerp clamps its t, so values outside 0–100 act like the nearest end.
                float chance = (c.Age >= 67 ? 0.006f : c.Age < 6 ? 0.004f : 0.0018f)
                             * Mathf.Lerp(1.4f, 0.7f, c.Needs[3] / 100f)
                             * ResearchSystem.Factor("medizin")
                             * LawSystem.Factor("gesundheit")
                             * WeatherEffects.HealthFactor(c.Age);
                // A citizen already waiting for a doctor skips the roll and tries for a practice
                // again every day.
                if (!c.WaitingForDoctor && Random.value >= chance) continue;

                // About 12% of new cases need a hospital. Waiting citizens never take this branch.
                if (!c.WaitingForDoctor && Random.value < 0.12f)
                {
                    var bed = FreeBed(c.Home.transform.position);
                    if (bed != null)
                    {
                        c.Hospital = bed;
                        // The integer Random.Range excludes its upper bound, so stays last 3 to 10
                        // days.
                        c.HospitalDays = Random.Range(3, 11);
                        Occupy(beds, bed, 1);
                        c.WaitingForDoctor = false;
                    }
                    else { c.NoBedUntil = day + 20; TurnedAwayToday++; }
                    // A case turned away from the hospital gets no practice visit and is not
                    // marked as waiting.
                    continue;
                }

                // The 9e6 start acts as a cutoff: a practice 3000 units or more from home is never
                // picked.
                PlacedBuilding pick = null; float best = 9e6f;
                foreach (var p in practices)
                {
                    if (Get(visits, p) >= p.Definition.capacity) continue;
                    float d = (p.transform.position - c.Home.transform.position).sqrMagnitude;
                    if (d < best) { best = d; pick = p; }
                }
                // With no practice free, the waiting flag carries the citizen into the next day's
                // queue.
                if (pick != null) { Occupy(visits, pick, 1); VisitsToday++; c.WaitingForDoctor = false; }
                else { c.WaitingForDoctor = true; TurnedAwayToday++; }
            }

            // Births: adult women step in the motherhood; midwives attend.
            foreach (var h in new List<List<Citizen>>(citizens.Households))
            {
                // Households with fewer than two members, or whose first member has no home, are
                // skipped.
                if (h.Count < 2 || h[0].Home == null) continue;
                // If several women qualify, the last one in member order becomes the mother.
                Citizen mother = null; int adults = 0;
                foreach (var m in h)
                {
                    if (m.Age >= 18) adults++;
                    if (m.Female && m.Age >= 22 && m.Age <= 42) mother = m;
                }
                // Needs a mother, at least two adults, and a daily roll of about 0.11%.
                if (mother == null || adults < 2 || Random.value > 0.0011f) continue;
                if (!LifeCycleSystem.CanHaveChild(mother, h)) continue;
                var home = h[0].Home;
                // A home already at its resident limit blocks the birth.
                if (citizens.Occupants(home) >= home.Definition.residents) continue;

                // Takes the first midwife house with room, not the nearest one.
                PlacedBuilding mid = null;
                foreach (var m in midwives)
                    if (Get(births, m) < m.Definition.capacity) { mid = m; break; }
                // With no midwife free and no free hospital bed either, every household member is
                // marked for 60 days. A free bed is only checked here, never taken.
                if (mid != null)
                    Occupy(births, mid, 1);
                else if (FreeBed(home.transform.position) == null)
                    foreach (var m in h) m.BirthWithoutHelpUntil = day + 60;

                citizens.AddBaby(mother.HouseholdId);
                BirthsThisMonth++;

                // Tell the family story - visible as a memory and a mood.
                var baby = h[h.Count - 1];
                // The memory date is empty when no clock instance exists.
                string when = GameClock.Instance != null ? GameClock.Instance.DateText : "";
                baby.FamilyKnown = true;
                baby.Remember(when, "Geboren");
                foreach (var m in h)
                    if (m.Age >= 18 && m != baby && (m == mother || m.Id == mother.PartnerId))
                    {
                        // Only adults who are the mother or her partner get this memory and 120
                        // days of joy.
                        m.Remember(when, "Bekommt ein Kind: " + baby.FirstName);
                        m.JoyUntil = day + 120;
                    }
            }

            // BedsUsed is summed only over the current hospital list.
            UpdatePrison();
            BedsUsed = 0;
            foreach (var h in hospitals) BedsUsed += Get(beds, h);
        }

        void UpdatePrison()
        {
            // Stays count down, and entries whose prison no longer exists are dropped without
            // holding a cell.
            for (int i = prisoners.Count - 1; i >= 0; i--)
            {
                var (d, at) = prisoners[i];
                if (d <= 1 || at == null) { if (at != null) Occupy(cells, at, -1); prisoners.RemoveAt(i); }
                else prisoners[i] = (d - 1, at);
            }

            // Crimes `happen`; prison decides if they stay locked.
            int policeStations = CityStats.WithRole(BuildingRole.Polizeiwache).Count;
            float index = crime != null ? crime.CrimeIndex : 0f;
            // Arrests need at least one police station. For example, a crime index of 12.5 with
            // one station gives 0.5 + Random.value, so the result floors to 0 or 1.
            int arrests = policeStations == 0 ? 0 : Mathf.FloorToInt(index * 0.04f * policeStations + Random.value);
            bool full = false;
            for (int i = 0; i < arrests; i++)
            {
                PlacedBuilding at = null;
                // Prisoners go to the first prison with a free cell.
                foreach (var p in prisons)
                    if (Get(cells, p) < p.Definition.capacity) { at = p; break; }
                // Once no cell is free, the remaining arrests are dropped and the city counts as
                // full.
                if (at == null) { full = true; break; }
                Occupy(cells, at, 1);
                prisoners.Add((Random.Range(20, 240), at));
            }
            // The message is only sent when the state changes to full, not on every full day.
            if (full && !PrisonFull)
                Message?.Invoke(prisons.Count == 0
                    ? "Kein Gefängnis: Festgenommene müssen wieder freigelassen werden."
                    : "Das Gefängnis ist voll – Täter kommen früher frei.");
            PrisonFull = full;
            // A full prison with police present raises the crime system's factor to 1.25.
            // Otherwise the factor is 1.
            if (crime != null) crime.PrisonFactor = full && policeStations > 0 ? 1.25f : 1f;
        }

        /// <summary>Called by the disaster system: needs beds; true if all fit.</summary>
        public bool AdmitInjured(int count, IReadOnlyList<int> owners)
        {
            // Refresh makes sure the hospital list is current before any beds are taken.
            Refresh();
            bool ok = true;
            for (int i = 0; i < count; i++)
            {
                // Near the world origin, so each injured person goes to the free hospital closest
                // to the origin.
                var bed = FreeBed(Vector3.zero);
                if (bed == null) { ok = false; break; }
                Occupy(beds, bed, 1);
                // Injured stays last 2 to 8 days.
                int days = Random.Range(2, 9);
                Citizen who = null;
                // Owners are matched to injured people by index, with a linear search through all
                // citizens.
                if (owners != null && i < owners.Count && citizens != null)
                    foreach (var c in citizens.All)
                        if (c.Id == owners[i]) { who = c; break; }
                // An injured person with no matching owner counts down in anonymousBeds instead.
                if (who != null) { who.Hospital = bed; who.HospitalDays = days; }
                else anonymousBeds.Add((days, bed));
            }
            BedsUsed = 0;
            foreach (var h in hospitals) BedsUsed += Get(beds, h);
            // Returns false if someone could not be placed. People admitted before that point keep
            // their beds.
            return ok;
        }

        /// <summary>
        /// Returns null for buildings with no positive capacity or any other role. For example, 3
        /// of 4 beds in use gives a fill of 0.75.
        /// </summary>
        public string CapacityText(PlacedBuilding b, out float fill)
        {
            fill = 0;
            if (b == null || b.Definition == null || b.Definition.capacity <= 0) return null;
            int cap = b.Definition.capacity;
            switch (b.Definition.Role)
            {
                case BuildingRole.Krankenhaus:
                    fill = (float)Get(beds, b) / cap;
                    return $"Betten: {Get(beds, b)} von {cap} belegt";
                case BuildingRole.Arztpraxis:
                    fill = (float)Get(visits, b) / cap;
                    return $"Patienten heute: {Get(visits, b)} von {cap} Terminen";
                case BuildingRole.Hebammenhaus:
                    fill = (float)Get(births, b) / cap;
                    return $"Geburten diesen Monat: {Get(births, b)} von {cap}";
                case BuildingRole.Gefaengnis:
                    fill = (float)Get(cells, b) / cap;
                    return $"Häftlinge: {Get(cells, b)} von {cap} Plätzen";
            }
            return null;
        }
    }
}
