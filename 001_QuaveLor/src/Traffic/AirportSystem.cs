/*
 * Keeps one record for each building with the airport role. Sync runs at start and on every
 * CityStats.Changed event: it starts a Run coroutine for each new building, and for any building
 * that has gone it stops that coroutine and destroys its aircraft. Run repeats flights while its
 * building exists. Each Flight builds a plane, flies it in with Fly and taxis it to a stand with
 * Taxi, then books passengers, tourists and income into the month counters before taxiing out and
 * flying away. ResetMonth clears those counters, and AddResidentTravelers adds resident flyers to
 * them.
 */
using System.Collections;
using System.Collections.Generic;
using QuaveLor.Building;
using UnityEngine;

namespace QuaveLor.Traffic
{
    /// Flughafen: je Flughafen-Gebäude landet regelmäßig eine Maschine, rollt zum
    /// Stand, bringt Passagiere und Touristen (Monatseinnahmen) und startet wieder.
    public class AirportSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last instance to wake overwrites it.
        /// </summary>
        public static AirportSystem Instance { get; private set; }
        public const string AirportName = "Flughafen";

        public int MonthPassengers { get; private set; }
        public int MonthTourists { get; private set; }
        public int MonthIncome { get; private set; }
        public int MonthFlights { get; private set; }
        public int Count => airports.Count;

        /// <summary>
        /// One entry per airport building; Sync keeps it free of duplicates and of destroyed
        /// buildings.
        /// </summary>
        readonly List<Airport> airports = new List<Airport>();
        Material body;

        void Awake()
        {
            Instance = this;
            // Fuselage, wing and tail material, also used for metal and glass parts when no
            // TransitSystem instance exists.
            body = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Flugzeug" };
            body.SetFloat("_Smoothness", 0.7f);
        }

        /// <summary>
        /// Subscribing in OnEnable and unsubscribing in OnDisable keeps a disabled component from
        /// reacting to city changes.
        /// </summary>
        void OnEnable() { QuaveLor.Building.CityStats.Changed += Sync; }
        void OnDisable() { QuaveLor.Building.CityStats.Changed -= Sync; }
        void Start() { Sync(); }

        void Sync()
        {
            foreach (var b in CityStats.WithRole(QuaveLor.Building.BuildingRole.Flughafen))
            {
                // Unity's overloaded == makes destroyed buildings compare equal to null, so they
                // are skipped here and pruned in the loop below.
                if (b == null || airports.Exists(a => a.Building == b)) continue;
                var airport = new Airport { Building = b };
                airports.Add(airport);
                airport.Runner = StartCoroutine(Run(airport));
            }
            // Iterating backwards keeps RemoveAt from shifting entries that have not been visited
            // yet.
            for (int i = airports.Count - 1; i >= 0; i--)
                if (airports[i].Building == null)
                {
                    // Stopping the coroutine before destroying the plane keeps a running Flight
                    // from continuing with a dead object.
                    if (airports[i].Runner != null) StopCoroutine(airports[i].Runner);
                    if (airports[i].Aircraft != null) Destroy(airports[i].Aircraft);
                    airports.RemoveAt(i);
                }
        }

        /// Reisende Einwohner, die über den eigenen Flughafen fliegen; sie zählen
        /// auch als Passagiere.
        public int MonthResidentFlyers { get; private set; }

        public void ResetMonth()
        {
            MonthPassengers = MonthTourists = MonthIncome = 0;
            MonthFlights = 0;
            MonthResidentFlyers = 0;
        }

        public void AddResidentTravelers(int passengers)
        {
            MonthResidentFlyers += passengers;
            MonthPassengers += passengers;
            // Residents pay the same 9 per passenger as the base fare in Flight, with no tourist
            // share.
            MonthIncome += passengers * 9;
        }

        static float Attractiveness()
        {
            int leisure = 0;
            foreach (var b in CityStats.Buildings)
                if (b != null && b.IsComplete && b.Definition != null &&
                    (b.Definition.category == BuildCategory.Freizeit ||
                     b.Definition.category == BuildCategory.Parks ||
                     b.Definition.kind == BuildingKind.Zoo)) leisure++;
            // Each leisure, park or zoo building adds 0.06 and every 20000 inhabitants add 1,
            // before the culture and law bonuses; e.g. 10 such buildings and 10000 inhabitants
            // give 1 + 0.6 + 0.5 = 2.1 plus bonuses. The sum is clamped to 1..4.5 and only then
            // scaled by the weather factor.
            return Mathf.Clamp(1f + leisure * 0.06f + CityStats.Population / 20000f
                + World.CultureSystem.TourismBonus + Politics.LawSystem.Modifier("tourismus") * 3f, 1f, 4.5f) * World.WeatherEffects.TourismFactor;
        }

        IEnumerator Run(Airport airport)
        {
            // Seeding from the building position gives each airport its own but repeatable
            // sequence of liveries, gaps and passenger shares.
            var rng = new System.Random(Mathf.RoundToInt(airport.Building.transform.position.x * 31f + airport.Building.transform.position.z));
            // The first landing comes 8 seconds after the airport is picked up.
            yield return new WaitForSeconds(8f);
            while (airport.Building != null)
            {
                yield return Flight(airport, rng);
                // The gap shrinks from 90 s at zero population to 35 s at 20000 and above, plus up
                // to 20 s of randomness; at 10000 inhabitants it is 62.5 s plus that jitter.
                float gap = Mathf.Lerp(90f, 35f, Mathf.InverseLerp(0f, 20000f, CityStats.Population));
                yield return new WaitForSeconds(gap + (float)rng.NextDouble() * 20f);
            }
        }

        static readonly Color[] Liveries = new Color[] {
            new Color(0.80f, 0.10f, 0.10f), new Color(0.10f, 0.30f, 0.70f),
            new Color(0.95f, 0.60f, 0.10f), new Color(0.15f, 0.55f, 0.30f),
            new Color(0.35f, 0.20f, 0.60f) };

        IEnumerator Flight(Airport airport, System.Random rng)
        {
            var tr = airport.Building.transform;
            Vector2 fp = airport.Building.Definition.FootprintMeters;
            Vector3 axis = tr.right;
            // The runway lies along the building's right axis, shifted forward by 22 % of the
            // footprint depth.
            float runwayZ = fp.y * 0.22f;
            float half = fp.x * 0.46f;                 // Landebahn entlang der Breitseite
            float level = tr.position.y + 0.25f;
            Vector3 center = tr.position + tr.forward * runwayZ;
            center.y = level;
            Vector3 thresholdA = center - axis * half, thresholdB = center + axis * half;
            // The stand sits 12 % of the depth behind the building centre and 10 % of the width
            // along the runway axis.
            Vector3 stand = tr.position - tr.forward * (fp.y * 0.12f) + axis * (fp.x * 0.1f);
            stand.y = level;
            var plane = Plane(Liveries[rng.Next(Liveries.Length)], rng);
            // Stored so that Sync can destroy the plane if the building vanishes mid-flight.
            airport.Aircraft = plane;
            // Landeanflug: hoch und lange hinten, dann flach auf die Piste
            Vector3 approach = thresholdA - axis * 2200f + Vector3.up * 120f;
            Vector3 touchdown = thresholdA + axis * 40f;
            yield return Fly(plane, approach, touchdown, 72f, 62f, false);
            Vector3 rollEnd = center + axis * half * 0.35f;
            yield return Taxi(plane, touchdown, rollEnd, 62f, 12f);
            Vector3 exit = rollEnd - tr.forward * (runwayZ * 0.5f);
            yield return Taxi(plane, rollEnd, exit, 10f, 8f);
            yield return Taxi(plane, exit, stand, 8f, 2f);
            // Passengers scale from 40 to 180 as population rises to 30000, times a random
            // 0.7..1.0; at 15000 inhabitants and a factor of 0.85 that is 110 × 0.85, about 94.
            int passengers = Mathf.RoundToInt(Mathf.Lerp(40f, 180f, Mathf.InverseLerp(0f, 30000f, CityStats.Population)) * (0.7f + 0.3f * (float)rng.NextDouble()));
            // Tourists make up 55 % of passengers once attractiveness reaches 2, proportionally
            // less below that; 94 passengers at attractiveness 1 give round(94 × 0.55 × 0.5) = 26.
            int tourists = Mathf.RoundToInt(passengers * 0.55f * Mathf.Min(1f, Attractiveness() / 2f));
            // The fare is 9 per passenger, and each tourist adds 70 times attractiveness; 94
            // passengers and 26 tourists at attractiveness 1 give 846 + 1820 = 2666.
            int income = passengers * 9 + Mathf.RoundToInt(tourists * 70f * Attractiveness());
            MonthPassengers += passengers;
            MonthTourists += tourists;
            MonthIncome += income;
            MonthFlights++;
            // The plane stays at the stand for 30 seconds.
            yield return new WaitForSeconds(30f);
            // Abflug: zur Startposition am Bahnanfang wenden, Startlauf, Steigflug ins Weite
            Vector3 lineup = thresholdA + axis * 20f;
            yield return Taxi(plane, stand, exit, 2f, 8f);
            yield return Taxi(plane, exit, lineup - tr.forward * 0f, 8f, 4f);
            // Since thresholdA is half a length before the centre, liftoff lands 0.2 half-lengths
            // past the runway centre, short of thresholdB.
            Vector3 liftoff = thresholdA + axis * (half * 1.2f);
            yield return Taxi(plane, lineup, liftoff, 4f, 75f);
            Vector3 departure = thresholdB + axis * 2500f + Vector3.up * 400f;
            yield return Fly(plane, liftoff, departure, 75f, 110f, true);
            // If the building disappears mid-flight, Run's coroutine is stopped and Sync destroys
            // this plane instead.
            Destroy(plane);
        }

        /// <summary>
        /// Moves the plane in a straight line, with speed interpolated from v0 to v1 by the share
        /// of distance already covered. The final position is clamped to the end point. The nose
        /// points along the horizontal direction with a fixed pitch rather than the real slope. The
        /// loop ends early if the plane is destroyed.
        /// </summary>
        static IEnumerator Fly(GameObject plane, Vector3 from, Vector3 to, float v0, float v1, bool climb)
        {
            float length = Vector3.Distance(from, to), d = 0;
            Vector3 dir = (to - from).normalized;
            while (d < length && plane != null)
            {
                float v = Mathf.Lerp(v0, v1, d / length);
                d += v * Time.deltaTime;
                plane.transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(d / length));
                Vector3 flat = new Vector3(dir.x, 0f, dir.z).normalized;
                // A negative x rotation raises the nose for the climb; a small positive one lowers
                // it on approach.
                float pitch = climb ? -10f : 3f;
                plane.transform.rotation = Quaternion.LookRotation(flat) * Quaternion.Euler(pitch, 0f, 0f);
                yield return null;
            }
        }

        /// <summary>
        /// Works like Fly but stays on the ground. Speed never drops below 1.5, so segments that
        /// end at 2 still finish. The heading turns toward the segment direction by at most 60
        /// degrees per second instead of snapping.
        /// </summary>
        static IEnumerator Taxi(GameObject plane, Vector3 from, Vector3 to, float v0, float v1)
        {
            float length = Vector3.Distance(from, to), d = 0;
            Vector3 direction = to - from;
            direction.y = 0f;
            // Segments shorter than 0.1 m are skipped, because LookRotation needs a non-zero
            // direction.
            if (direction.sqrMagnitude < 0.01f) yield break;
            Quaternion targetRotation = Quaternion.LookRotation(direction.normalized);
            while (d < length && plane != null)
            {
                float v = Mathf.Max(1.5f, Mathf.Lerp(v0, v1, d / length));
                d += v * Time.deltaTime;
                plane.transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(d / length));
                plane.transform.rotation = Quaternion.RotateTowards(plane.transform.rotation, targetRotation, 60f * Time.deltaTime);
                yield return null;
            }
        }

        /// Einfaches Passagierflugzeug: Rumpf, farbiges Seitenruder, Schwingen.
        GameObject Plane(Color livery, System.Random rng)
        {
            var root = new GameObject("Flugzeug");
            // Reuses TransitSystem's shared metal and glass materials when that system exists,
            // otherwise falls back to body.
            var metal = TransitSystem.Instance != null ? TransitSystem.Instance.Metal : body;
            var glass = TransitSystem.Instance != null ? TransitSystem.Instance.Glass : body;
            var fuselage = TransitSystem.Part(root.transform, PrimitiveType.Capsule, new Vector3(0, 2.6f, 0), new Vector3(3.8f, 16f, 3.8f), body);
            // The capsule is laid along local z so the model faces the direction that LookRotation
            // uses.
            fuselage.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            // The livery stripe and the tail fin get the per-flight colour through Tint.
            TransitSystem.Tint(TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0, 2.4f, 0), new Vector3(3.86f, 0.5f, 26f), body), livery);
            TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0, 3.1f, 0), new Vector3(3.84f, 0.35f, 24f), glass);
            TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0, 2.0f, 1f), new Vector3(30f, 0.4f, 5f), body);
            TransitSystem.Tint(TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0, 6.2f, -13f), new Vector3(0.4f, 6f, 4.5f), body), livery);
            TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0, 3.4f, -13.5f), new Vector3(10f, 0.3f, 3f), body);
            foreach (float x in new[] { -6f, 6f })
            {
                var engine = TransitSystem.Part(root.transform, PrimitiveType.Cylinder, new Vector3(x, 1.1f, 2.6f), new Vector3(1.7f, 2f, 1.7f), metal);
                engine.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            }
            // The landing gear is a narrow nose strut at z 10 and a wider main gear at z 0.
            foreach (float z in new[] { 10f, 0f })
                TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0, 0.45f, z), new Vector3(z == 0 ? 5f : 0.4f, 0.9f, 0.6f), metal);
            return root;
        }

        /// <summary>
        /// Per-building state: Runner lets Sync stop the flight loop, and Aircraft lets it remove a
        /// plane in flight.
        /// </summary>
        class Airport
        {
            public PlacedBuilding Building;
            public Coroutine Runner;
            public GameObject Aircraft;
        }
    }
}
