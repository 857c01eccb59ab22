/*
 * Each game hour, OnHour rebuilds lists of police and nightlife buildings and rolls one random
 * incident chance per completed building with positive demand. The chance is a product of base
 * rate, demand, hour band, police cover, nearby nightlife, red-light tag, political and law
 * factors, neighbourhood and PrisonFactor. Report turns a hit into an Incident: it prepends the
 * incident to recent, records its day, spawns a marker that Update pulses and removes after
 * markerHours, and raises IncidentOccurred. Afterwards OnHour prunes history and recomputes
 * CrimeIndex.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Politics;
using UnityEngine;

namespace QuaveLor.World
{
    /// <summary>
    /// Stündliche Kriminalität je Gebäude. Polizeiwachen, Gesetze und Nachbarschaft
    /// dämpfen sie, Nachtleben und Rotlicht verstärken sie.
    /// </summary>
    public class CrimeSystem : MonoBehaviour
    {
        /// <summary>
        /// Copied into the static PoliceRadius in Awake and OnValidate, so other code can read it
        /// without an instance.
        /// </summary>
        [SerializeField] float policeRadius = 160f;
        [SerializeField] GameClock clock;
        [SerializeField] float baseRate = 0.0004f; // Vorfallwahrscheinlichkeit pro Stunde je Einheit Nachfrage
        [SerializeField] Material markerMaterial;
        /// <summary>
        /// Converted to days when stored, since marker expiry is compared against ElapsedDays.
        /// </summary>
        [SerializeField] float markerHours = 8f;

        public struct Incident
        {
            public string Title, Place, Time;
            public Vector3 Position;
            public double Day;
        }

        public IReadOnlyList<Incident> Recent => recent;
        public float CrimeIndex { get; private set; } // Vorfälle je 1000 Einwohner (letzte 30 Tage)
        /// <summary>
        /// Multiplies every building's hourly rate; other code sets it.
        /// </summary>
        public float PrisonFactor { get; set; } = 1f;   // 1 = ungestört
        /// Polizeiradius aus der Einstellung dieses Systems.
        public static float PoliceRadius { get; private set; } = 160f;

        readonly List<Incident> recent = new List<Incident>();
        readonly List<double> incidentDays = new List<double>(); // Tage aller Vorfälle für den Index
        /// <summary>
        /// Each marker is paired with the elapsed day after which Update destroys it.
        /// </summary>
        readonly List<(GameObject go, double until)> markers = new List<(GameObject, double)>();
        /// <summary>
        /// Both lists are rebuilt at the start of each OnHour.
        /// </summary>
        readonly List<PlacedBuilding> police = new List<PlacedBuilding>();
        readonly List<PlacedBuilding> nightlife = new List<PlacedBuilding>();
        public event Action<Incident> IncidentOccurred;
        void OnValidate() { PoliceRadius = policeRadius; }
        void Awake() { PoliceRadius = policeRadius; }

        void OnEnable() { if (clock != null) clock.HourPassed += OnHour; }
        void OnDisable() { if (clock != null) clock.HourPassed -= OnHour; }

        /// <summary>
        /// Walks backward so RemoveAt does not skip entries. The pulse swings between 0.75 and
        /// 1.25, giving a width of 1.65 to 2.75. Without a clock, markers only go away if destroyed
        /// elsewhere.
        /// </summary>
        void Update()
        {
            float pulse = 1f + 0.25f * Mathf.Sin(Time.time * 6f);
            for (int i = markers.Count - 1; i >= 0; i--)
            {
                GameObject go = markers[i].go;
                if (go == null || (clock != null && clock.ElapsedDays > markers[i].until))
                {
                    if (go != null) Destroy(go);
                    markers.RemoveAt(i);
                    continue;
                }
                go.transform.localScale = new Vector3(2.2f * pulse, 0.4f, 2.2f * pulse);
                go.transform.Rotate(0f, 90f * Time.deltaTime, 0f);
            }
        }

        /// <summary>
        /// Check order matters: the night test catches hours below 4 before the hour &lt; 7 test.
        /// This gives 2.8 for 23–4, 1.6 for 20–23, 1.2 for 4–7 and 0.6 for 7–20.
        /// </summary>
        static float HourFactor(float hour)
        {
            if (hour >= 23f || hour < 4f) return 2.8f;   // Nacht: höchste Kriminalität
            if (hour >= 20f) return 1.6f;                // Abend
            if (hour < 7f) return 1.2f;
            return 0.6f;                                 // Tag
        }

        void OnHour()
        {
            // Fractional time of day, so the law windows compare against non-whole hours.
            float hour = clock.TimeOfDay;
            police.Clear();
            nightlife.Clear();
            foreach (PlacedBuilding b in CityStats.Buildings)
            {
                if (b == null || !b.IsComplete || b.Definition == null) continue;
                if (b.Definition.Role == BuildingRole.Polizeiwache) police.Add(b);
                if ((b.Definition.tags & (BuildingTag.Nachtleben | BuildingTag.Rotlicht)) != 0)
                    nightlife.Add(b);
            }

            foreach (PlacedBuilding b in CityStats.Buildings)
            {
                if (b == null || !b.IsComplete || b.Demand <= 0f) continue;
                Vector3 pos = b.transform.position;

                float security = 1f; // Wache in der Nähe dämpft
                foreach (PlacedBuilding p in police)
                    if (Vector3.Distance(p.transform.position, pos) < policeRadius) { security = 0.25f; break; }

                int nearBars = 0;
                // Counts every nightlife building within 80, including the building itself if it
                // carries either tag.
                foreach (PlacedBuilding n in nightlife)
                    if (Vector3.Distance(n.transform.position, pos) < 80f) nearBars++;

                bool rotlicht = (b.Definition.tags & BuildingTag.Rotlicht) != 0;
                // Verbote/Gebote der Koalition: Sperrstunde, Videoüberwachung und
                // Gesetze dämpfen die Kriminalität.
                float lawFactor = 1f;
                PoliticsSystem pol = PoliticsSystem.Instance;
                if (pol != null)
                {
                    if (pol.IsActive("videoueberwachung")) lawFactor *= 0.75f;
                    if (pol.IsActive("sperrstunde") && hour >= 1f && hour < 6f) lawFactor *= 0.6f;
                    lawFactor *= LawSystem.Factor("kriminalitaet");
                    // Bodenrichtwert: Brennpunkte und Wohlstandsinseln
                    lawFactor *= NeighborhoodSystem.CrimeAt(pos);
                }
                // Example: demand 100, night (2.8), no police, one bar nearby (1.6), all other
                // factors 1, gives 0.0004 × 100 × 2.8 × 1.6 = 0.179, about an 18 % chance this
                // hour. A rate of 1 or more always hits.
                float rate = baseRate * b.Demand * HourFactor(hour) * security
                             * (1f + 0.6f * nearBars) * (rotlicht ? 3f : 1f) * lawFactor * PrisonFactor;

                if (UnityEngine.Random.value < rate) Report(b, hour, nearBars > 0);
            }

            // Kriminalitätsindex: letzte 30 Tage je 1000 Einwohner
            double cutoff = clock.ElapsedDays - 30;
            recent.RemoveAll(i => i.Day < cutoff && recent.Count > 20); // Liste nie unendlich wachsen lassen
            int count = 0;
            // Counts before pruning, and incidentDays then keeps only the last 30 days.
            foreach (double t in incidentDays) if (t >= cutoff) count++;
            incidentDays.RemoveAll(t => t < cutoff);
            // Example: 12 incidents and 4000 residents give 3.0; with no residents the index is 0.
            CrimeIndex = CityStats.Population > 0 ? count * 1000f / CityStats.Population : 0f;
        }

        /// <summary>
        /// Uses its own night window of 21–5 to choose the wording. Titles are checked in order:
        /// nightlife first, then residential at night, then commercial, then generic.
        /// </summary>
        void Report(PlacedBuilding b, float hour, bool nearNightlife)
        {
            bool night = hour >= 21f || hour < 5f;
            BuildingDefinition d = b.Definition;
            string title;
            if (night && nearNightlife) title = Pick("Schlägerei", "Ruhestörung", "Körperverletzung", "Drogenhandel");
            else if (night && d.category == BuildCategory.Wohnen) title = Pick("Einbruch", "Autodiebstahl", "Vandalismus");
            else if (d.category == BuildCategory.Gewerbe) title = night ? Pick("Einbruch", "Vandalismus") : Pick("Ladendiebstahl", "Taschendiebstahl", "Betrug");
            else title = Pick("Diebstahl", "Sachbeschädigung", "Graffiti");

            Incident inc = new Incident
            {
                Title = title, Place = d.displayName, Time = clock.TimeText,
                Position = b.transform.position, Day = clock.ElapsedDays
            };
            recent.Insert(0, inc);
            incidentDays.Add(inc.Day);
            // Caps the feed at the 60 newest incidents.
            if (recent.Count > 60) recent.RemoveAt(recent.Count - 1);

            // sichtbare Markierung am Tatort
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = "Vorfall: " + title;
            // Removes the collider so the marker takes no part in physics or raycasts.
            Destroy(go.GetComponent<Collider>());
            // Floats above the roof, using the definition's height plus 6.
            go.transform.position = b.transform.position + Vector3.up * (d.height + 6f);
            if (markerMaterial != null) go.GetComponent<Renderer>().sharedMaterial = markerMaterial;
            markers.Add((go, clock.ElapsedDays + markerHours / 24.0));

            // Raised last, so listeners see the incident already in Recent.
            IncidentOccurred?.Invoke(inc);
        }

        static string Pick(params string[] options)
        {
            // The int overload excludes the upper bound, so every option has the same chance.
            return options[UnityEngine.Random.Range(0, options.Length)];
        }
    }
}
