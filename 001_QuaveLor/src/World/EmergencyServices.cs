/*
 * Turns traffic incidents into emergency jobs and runs each job until its incident is cleared.
 * OnIncident decides which units a job needs and dispatches all of them except the tow truck at
 * once. Dispatch spawns each vehicle through the traffic system; its arrival callback feeds
 * Arrived, and FinishLater later marks the unit done. Update polls the jobs each frame. Once the
 * scene units are done it sends a tow truck or pushes the wreck aside, and then clears the
 * incident. Towed wrecks are counted per yard in incoming, stored and parked, and ReleaseCars
 * empties the yards day by day. A hit on the mayor is handled separately with knockback, hospital
 * or on-site treatment, and a fee.
 */
using System.Collections;
using System.Collections.Generic;
using AdvancedPeopleSystem;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Player;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using UnityEngine;

namespace QuaveLor.World
{
    /// <summary>
    /// Notrufzentrale: Unfälle, Pannen und Anfahrunfälle mit dem Bürgermeister erzeugen Einsätze.
    /// Polizei, Rettung und Feuerwehr rücken von der nächsten Wache aus. Ein Abschleppdienst bringt die
    /// Wracks auf seinen Hof und gibt sie nach einigen Tagen wieder frei (Gebäuderolle „Abschleppdienst“).
    /// Unfälle, Pannen, Verletzte und die mittlere Anfahrtszeit werden gezählt.
    /// </summary>
    public class EmergencyServices : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so it refers to the most recently awakened instance.
        /// </summary>
        public static EmergencyServices Instance { get; private set; }

        [SerializeField] QuaveLor.Traffic.TrafficSystem traffic;
        [SerializeField] RoadGraph graph;
        [SerializeField] GameObject policeModel;
        [SerializeField] GameObject ambulanceModel;
        [SerializeField] GameObject fireModel;
        [SerializeField] GameObject towModel;
        [Tooltip("Advanced People Pack: Einsatzkräfte in Uniform")]
        [SerializeField] CharacterLibrary library;
        [Header("Zeit vor Ort (Sekunden)")]
        [SerializeField] float policeTime = 30f, ambulanceTime = 22f, fireTime = 40f, towTime = 18f;

        /// <summary>
        /// Each job tracks these four service kinds in its Needed, Sent and Done sets.
        /// </summary>
        enum Unit { Polizei, Rettung, Feuerwehr, Abschlepp }
        /// <summary>
        /// Needed is filled once in OnIncident. Sent marks dispatched units; the tow entry is
        /// removed again while wrecks remain. Done marks units that finished or could not be
        /// spawned. The job ends when every needed non-tow unit is done and the tow is either not
        /// needed or done.
        /// </summary>
        class Job
        {
            public TrafficIncident Incident;
            public readonly HashSet<Unit> Needed = new HashSet<Unit>();
            public readonly HashSet<Unit> Sent = new HashSet<Unit>();
            public readonly HashSet<Unit> Done = new HashSet<Unit>();
            public float Created;
            public Transform TowVehicle;
            /// <summary>
            /// A value of -1 means the wreck has not been pushed aside yet. Otherwise it holds the
            /// Time.time of the push, which starts the 240-second wait in Update.
            /// </summary>
            public float PushedAside = -1f;
        }
        readonly List<Job> jobs = new List<Job>();
        GameClock clockRef;

        // Abgeschleppte Wracks: je Abschlepphof eine Zahl gelagerter Autos; jedes bleibt einige Tage auf dem
        // Hof und wird dann wieder freigegeben. Die Anzeige am Abschlepp-Gebäude zeigt sie.
        readonly Dictionary<PlacedBuilding, int> stored = new Dictionary<PlacedBuilding, int>();
        /// <summary>
        /// Tow runs still on their way to a yard. FreeDepot counts them with stored cars against
        /// capacity, so a yard is not overbooked. Example: with capacity 3, 2 stored and 1
        /// incoming, the yard is skipped.
        /// </summary>
        readonly Dictionary<PlacedBuilding, int> incoming = new Dictionary<PlacedBuilding, int>();
        /// <summary>
        /// One entry per stored car, holding the days it has left on the yard.
        /// </summary>
        readonly List<(PlacedBuilding depot, int gone)> parked = new List<(PlacedBuilding, int)>();

        /// <summary>Anzahl gezählter Unfälle und Pannen (pro Monat zurückgesetzt).</summary>
        public int AccidentsThisMonth { get; private set; }
        public int BreakdownsThisMonth { get; private set; }
        public int InjuredThisMonth { get; private set; }
        /// <summary>
        /// This is a running mean over all arrivals ever, because the monthly reset in Update
        /// leaves it and responses untouched.
        /// </summary>
        public float AverageResponse { get; private set; }
        /// <summary>
        /// month starts at -1, so the first Update always resets the monthly counters.
        /// </summary>
        int responses, month = -1;
        public int ActiveIncidents => jobs.Count;
        public event System.Action<string> Message;

        void Awake() => Instance = this;

        void Start()
        {
            clockRef = GameClock.Instance;
            // The subscription happens only if a clock exists at Start; otherwise ReleaseCars
            // never runs.
            if (clockRef != null) clockRef.DayPassed += ReleaseCars;
        }
        void OnDestroy()
        {
            if (clockRef != null) clockRef.DayPassed -= ReleaseCars;
        }

        /// <summary>Jeden Tag einmal: Lagerzeiten der Wracks herunterzählen; abgelaufene verlassen den Hof.</summary>
        void ReleaseCars()
        {
            // Iterates backwards so that RemoveAt does not shift entries that are still unvisited.
            // A car entered with 3 days goes 3→2→1 and leaves the yard on the third call.
            for (int i = parked.Count - 1; i >= 0; i--)
            {
                var entry = parked[i];
                if (entry.gone > 1) { parked[i] = (entry.depot, entry.gone - 1); continue; }
                // If the depot has been destroyed, the entry is just dropped. Max keeps the stored
                // count from going below zero.
                if (entry.depot != null && stored.TryGetValue(entry.depot, out int n))
                    stored[entry.depot] = Mathf.Max(0, n - 1);
                parked.RemoveAt(i);
            }
        }

        /// <summary>
        /// Returns 0 when the building is null or has no entry.
        /// </summary>
        static int Count(Dictionary<PlacedBuilding, int> map, PlacedBuilding b) =>
            b != null && map.TryGetValue(b, out int n) ? n : 0;

        /// <summary>Der nächste Abschlepphof mit freiem Hofplatz (Gebäuderolle Abschleppdienst).</summary>
        PlacedBuilding FreeDepot(Vector3 near)
        {
            PlacedBuilding best = null; float bestD = float.MaxValue;
            foreach (var b in CityStats.WithRole(BuildingRole.Abschleppdienst))
            {
                if (b == null) continue;
                // Capacity is raised to at least 1. Cars still in transit count as occupied space.
                int cap = Mathf.Max(1, b.Definition.capacity), total = Count(stored, b) + Count(incoming, b);
                if (total >= cap) continue;
                // The comparison uses straight-line squared distance, not road distance.
                float d = (b.transform.position - near).sqrMagnitude;
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        /// <summary>
        /// This only checks that a tow building exists, not whether it has room. So when every yard
        /// is full, Update waits instead of pushing the wreck aside.
        /// </summary>
        bool HasTowService() => CityStats.First(BuildingRole.Abschleppdienst) != null;

        /// <summary>Status-Text am Abschlepp-Gebäude: Auslastung des Hofs.</summary>
        public string CapacityText(PlacedBuilding b, out float fill)
        {
            // fill covers stored cars only, not incoming ones. Example: 2 stored with capacity 4
            // gives 0.5. Any building that is not a tow yard returns null.
            fill = 0f;
            if (b == null || b.Definition == null || b.Definition.Role != BuildingRole.Abschleppdienst) return null;
            int cap = Mathf.Max(1, b.Definition.capacity);
            fill = (float)Count(stored, b) / cap;
            string e = $"Abgeschleppte Autos auf dem Hof: {Count(stored, b)} von {cap}";
            return e + (Count(incoming, b) > 0 ? $" ({Count(incoming, b)} unterwegs)" : "");
        }

        /// <summary>
        /// Without an assigned traffic system, no incidents or mayor hits are received.
        /// </summary>
        void OnEnable()
        {
            if (traffic == null) return;
            traffic.IncidentOccurred += OnIncident;
            traffic.MayorHit += OnMayorHit;
        }

        void OnDisable()
        {
            if (traffic == null) return;
            traffic.IncidentOccurred -= OnIncident;
            traffic.MayorHit -= OnMayorHit;
        }

        static readonly Color Blue = new Color(0.1f, 0.35f, 1f);
        static readonly Color Amber = new Color(1f, 0.6f, 0.05f);

        void Update()
        {
            // Monatszähler zurücksetzen, wenn ein neuer Monat beginnt.
            GameClock gc = GameClock.Instance;
            // Any change of month resets the counters, not only a step forward.
            if (gc != null && gc.Month != month)
            {
                month = gc.Month;
                AccidentsThisMonth = BreakdownsThisMonth = InjuredThisMonth = 0;
            }

            // Iterates backwards because finished jobs are removed inside the loop.
            for (int i = jobs.Count - 1; i >= 0; i--)
            {
                var job = jobs[i];
                // Geräumter oder zu alter Einsatz wird beendet (sonst hängt er ewig).
                if (job.Incident.Cleared || Time.time - job.Created > 600f)
                {
                    // Both exit paths clear the incident in the traffic system before dropping the
                    // job.
                    traffic.ClearIncident(job.Incident);
                    jobs.RemoveAt(i);
                    continue;
                }
                // A breakdown job needs only the tow truck, so scenesDone is true for it
                // immediately.
                bool scenesDone = true;
                foreach (var u in job.Needed)
                    if (u != Unit.Abschlepp && !job.Done.Contains(u)) scenesDone = false;

                // Ohne Abschleppdienst vom Platz schieben, sonst bei freiem Hofplatz abschleppen.
                if (scenesDone && job.Needed.Contains(Unit.Abschlepp) && !job.Sent.Contains(Unit.Abschlepp))
                {
                    // Without any tow building, the wreck is pushed aside once and the tow counts
                    // as done 240 s later. If tow buildings exist but none has free space, nothing
                    // happens here, and the job waits until a yard frees up or the 600 s timeout
                    // is reached.
                    if (!HasTowService())
                    {
                        if (job.PushedAside < 0f) { traffic.PushAside(job.Incident); job.PushedAside = Time.time; }
                        if (Time.time - job.PushedAside > 240f) job.Done.Add(Unit.Abschlepp);
                    }
                    else if (FreeDepot(job.Incident.Position) != null)
                        Dispatch(job, Unit.Abschlepp);
                }

                // Finishes the job once the scenes are done and the tow is either not needed or
                // done.
                if (scenesDone && (!job.Needed.Contains(Unit.Abschlepp) || job.Done.Contains(Unit.Abschlepp)))
                {
                    traffic.ClearIncident(job.Incident);
                    jobs.RemoveAt(i);
                }
            }
        }

        void OnIncident(TrafficIncident inc)
        {
            var job = new Job { Incident = inc, Created = Time.time };
            switch (inc.Kind)
            {
                case IncidentKind.Unfall:
                    AccidentsThisMonth++;
                    job.Needed.Add(Unit.Polizei);
                    // Example: an accident with 2 injured and no fire needs police, ambulance and
                    // fire brigade. With 1 injured, the fire brigade comes only if something is
                    // burning.
                    if (inc.Injured > 0) job.Needed.Add(Unit.Rettung);
                    if (inc.Fire || inc.Injured >= 2) job.Needed.Add(Unit.Feuerwehr);
                    job.Needed.Add(Unit.Abschlepp);
                    break;
                case IncidentKind.Panne:
                    BreakdownsThisMonth++;
                    job.Needed.Add(Unit.Abschlepp);
                    break;
                case IncidentKind.Personenschaden:
                    // Personenschaden: Polizei, Rettung und Abschleppdienst.
                    AccidentsThisMonth++;
                    job.Needed.Add(Unit.Polizei);
                    job.Needed.Add(Unit.Rettung);
                    job.Needed.Add(Unit.Abschlepp);
                    break;
            }
            // Injured people are added for every incident kind, including breakdowns.
            InjuredThisMonth += inc.Injured;
            jobs.Add(job);
            // The tow truck is held back here; Update sends it only after the scene units are
            // done. Dispatch may already mark a unit done at this point if no vehicle can be
            // spawned.
            foreach (var u in job.Needed)
                if (u != Unit.Abschlepp) Dispatch(job, u);

            // Builds a phrase with its preposition, so it fits directly into the message text.
            string road = RoadName(inc.Segment);
            string text = inc.Kind == IncidentKind.Panne
                ? $"Panne {road} ({inc.Cause}) – Abschleppwagen kommt"
                : inc.MayorInvolved
                    ? $"Sie wurden {road} angefahren ({inc.Cause})! Rettungswagen und Polizei sind unterwegs."
                    : $"Unfall {road} ({inc.Cause})" + (inc.Injured > 0 ? $", {inc.Injured} Verletzte" : ", nur Blechschaden") + (inc.Fire ? ", Fahrzeug brennt" : "");
            Message?.Invoke(text);
        }

        /// <summary>Der Bürgermeister wurde von einem Auto angefahren: Rückstoß über den MayorController,
        /// sofern er nicht unverwundbar eingestellt ist.</summary>
        void OnMayorHit(Vector3 direction, float speed)
        {
            // No job is created here. The mayor is found by a scene search on every hit, and
            // nothing happens when invulnerability is set.
            var mayor = FindAnyObjectByType<MayorController>();
            if (mayor == null || GameSettings.Data.mayorInvulnerable) return;
            mayor.KnockBack(direction, speed);
            Message?.Invoke(GameSettings.T("Sie wurden angefahren und sind verletzt. Der Rettungsdienst ist unterwegs …"));
        }

        string RoadName(int segment)
        {
            RoadSegment seg = graph != null ? graph.Segment(segment) : null;
            if (seg == null || seg.type == null) return "auf der Straße";
            if (!seg.type.isHighway) return "auf der " + seg.type.displayName;
            // A one-way highway segment is reported as a ramp.
            return seg.type.oneWay ? "an der Autobahnauffahrt" : "auf der Autobahn";
        }

        void Dispatch(Job job, Unit unit)
        {
            // Sent is set before spawning, so Update never re-sends this unit. A failed spawn
            // below marks it done instead.
            job.Sent.Add(unit);
            TrafficIncident inc = job.Incident;
            var station = NearestStation(unit, inc.Position);
            Vector3 from; int fromSeg;
            // The start point is the nearest matching station. Without one, the unit starts from
            // the outside highway entry; if that is missing too, the unit counts as done and the
            // job goes on without it.
            if (station != null) { from = station.transform.position; fromSeg = SegmentFor(station); }
            else if (!OutsideEntry(out from, out fromSeg))   // ohne Wache: von der äußersten Autobahnauffahrt
            {
                job.Done.Add(unit);                         // keine Dienststelle erreichbar – nicht erscheinen
                return;
            }

            GameObject model = unit == Unit.Polizei ? policeModel : unit == Unit.Rettung ? ambulanceModel : unit == Unit.Feuerwehr ? fireModel : towModel;
            float time = unit == Unit.Polizei ? policeTime : unit == Unit.Rettung ? ambulanceTime : unit == Unit.Feuerwehr ? fireTime : towTime;
            // The tow truck is tinted amber and all other units, including the ambulance, blue.
            Color tint = unit == Unit.Abschlepp ? Amber : Blue;
            // Sondersignal: Feuerwehr rotes, Polizei blau-weißes Licht, sonst keins.
            Color? siren = unit == Unit.Feuerwehr ? new Color(1f, 0.25f, 0.2f)
                         : unit == Unit.Polizei   ? new Color(0.75f, 0.85f, 1f)
                         : (Color?)null;
            // The dispatch time is captured for the arrival callback, so the response time can be
            // measured.
            float sent = Time.time;

            // A false return marks the unit done. The arrival callback goes to Arrived. The spawn
            // callback stores the tow vehicle for FinishLater and places the crew.
            if (!traffic.SpawnService(from, fromSeg, inc.Position, inc.Segment, model, tint, time,
                () => Arrived(job, unit, sent, time), siren,
                (vehicle) =>
                {
                    if (unit == Unit.Abschlepp) job.TowVehicle = vehicle;
                    SpawnCrew(unit, vehicle, inc.Position, time);
                }))
            { job.Done.Add(unit); return; }
        }

        void Arrived(Job job, Unit unit, float sent, float time)
        {
            float response = Time.time - sent;
            responses++;
            // Incremental mean: avg += (x − avg) / n. Example: a mean of 20 after one arrival and
            // a new time of 30 give 20 + 10/2 = 25.
            AverageResponse += (response - AverageResponse) / responses;
            if (unit == Unit.Rettung)
            {
                var health = HealthSystem.Instance;
                // The mayor is transported even when no HealthSystem exists.
                if (job.Incident.MayorInvolved) TakeMayorToHospital(job.Incident);
                // If no bed is free, the message is posted but the job continues unchanged.
                if (health != null && job.Incident.Injured > 0
                         && !health.AdmitInjured(job.Incident.Injured, job.Incident.Owners))
                    Message?.Invoke("Kein freies Krankenhausbett – Verletzte müssen in die Nachbarstadt gebracht werden.");
            }
            // The unit stays on scene for 85% of its time before it counts as done.
            StartCoroutine(FinishLater(job, unit, time));
        }

        /// <summary>Transport des Bürgermeisters ins nächste Krankenhaus mit freiem Bett. Gibt es keins
        /// oder kommt kein Krankenwagen zustande, versorgt ihn der Notarzt vor Ort.</summary>
        void TakeMayorToHospital(TrafficIncident inc)
        {
            var mayor = FindAnyObjectByType<MayorController>();
            if (mayor == null) return;
            var hospital = CityStats.Nearest(BuildingRole.Krankenhaus, inc.Position, float.MaxValue);
            var health = HealthSystem.Instance;
            // AdmitInjured(1, null) books a bed for the mayor. If there is no hospital or no free
            // bed, the emergency doctor treats him on site after 6 s.
            if (hospital == null || (health != null && !health.AdmitInjured(1, null)))
            { StartCoroutine(TreatOnSite(mayor)); return; }
            // Ziel ist die Straßenfront des Krankenhauses (die Mitte liegt im Hof/Gelände).
            Vector3 entrance = hospital.transform.position - hospital.transform.forward * (hospital.Definition.FootprintMeters.y * 0.5f + 3f);
            entrance.y = QuaveLor.Roads.RoadCurve.Ground(entrance) + 0.2f;
            // Short stay of 4 s. The spawned vehicle takes the mayor aboard, and arrival
            // discharges him at the entrance. If spawning fails, he is treated on site.
            if (!traffic.SpawnService(inc.Position, inc.Segment, hospital.transform.position, SegmentFor(hospital),
                ambulanceModel, Blue, 4f, () => Discharge(mayor, entrance, true), null, null,
                (vehicle) => mayor.LoadIntoAmbulance(vehicle)))
                StartCoroutine(TreatOnSite(mayor));
        }

        System.Collections.IEnumerator TreatOnSite(MayorController mayor)
        {
            yield return new WaitForSeconds(6f);
            Discharge(mayor, null, false);
        }

        /// <summary>Abrechnung der Behandlung; im Krankenhaus vergehen einige Stunden. Der Bürgermeister steht
        /// an der angegebenen Stelle auf, ohne Position (Behandlung vor Ort) dort, wo er liegt.</summary>
        void Discharge(MayorController mayor, Vector3? at, bool hospital)
        {
            // The integer Random.Range excludes its upper bound, so the hospital fee is 280–649
            // and on-site care costs 120.
            int fee = hospital ? Random.Range(280, 650) : 120;
            // Hours are converted to a fraction of a day: 12 hours advance the clock by 0.5.
            if (hospital) GameClock.Instance?.Advance(Random.Range(6f, 20f) / 24f);
            mayor.StandUp(at);
            var life = MayorLife.Instance;
            // Earn with a negative amount charges the fee to the mayor.
            if (life != null) life.Earn(-fee);
            if (life != null) life.Activity = hospital ? "Aus dem Krankenhaus entlassen" : "Vom Notarzt versorgt";
            Message?.Invoke(string.Format(GameSettings.T(hospital
                ? "Im Krankenhaus behandelt – Behandlungskosten {0}." : "Vom Notarzt vor Ort versorgt – Behandlungskosten {0}."), GameSettings.Money(fee)));
        }

        IEnumerator FinishLater(Job job, Unit unit, float time)
        {
            // Example: a towTime of 18 s gives a wait of 15.3 s.
            yield return new WaitForSeconds(time * 0.85f);
            // Towing happens only if the spawn callback registered a vehicle; otherwise the unit
            // is simply marked done.
            if (unit == Unit.Abschlepp && job.TowVehicle != null)
            {
                // The yard is chosen again now and may differ from the one Update found. If none
                // is free, the wreck is not towed in this run.
                var depot = FreeDepot(job.Incident.Position);
                if (depot != null)
                {
                    // The incoming count is raised before TowAway. It is lowered again either on a
                    // failed start or on arrival, when the car moves into stored.
                    incoming[depot] = Count(incoming, depot) + 1;
                    if (!traffic.TowAway(job.Incident, job.TowVehicle, towModel, depot.transform.position, SegmentFor(depot),
                        () =>
                        {
                            incoming[depot] = Mathf.Max(0, Count(incoming, depot) - 1);
                            stored[depot] = Count(stored, depot) + 1;
                            // Lagerdauer in Tagen; ReleaseCars zählt sie täglich herunter.
                            parked.Add((depot, Random.Range(2, 6)));
                        }))
                        incoming[depot] = Mathf.Max(0, Count(incoming, depot) - 1);
                }
                // Liegen noch Wracks, wird erneut ein Abschleppwagen geschickt.
                job.TowVehicle = null;
                // Removing Sent lets Update dispatch another tow truck. Leaving early keeps the
                // tow unit from being marked done.
                if (traffic.WreckCount(job.Incident) > 0) { job.Sent.Remove(Unit.Abschlepp); yield break; }
            }
            job.Done.Add(unit);
        }

        /// <summary>Einsatzbesatzung in Uniform am Einsatzfahrzeug: beim Abschleppdienst eine Kraft, sonst zwei;
        /// sie steigen aus und gehen zur Einsatzstelle.</summary>
        void SpawnCrew(Unit unit, Transform vehicle, Vector3 scene, float time)
        {
            if (library == null || library.customizablePrefab == null || vehicle == null) return;
            // Outfit and hat are element indices into the character library; the ambulance crew
            // gets hat index -1.
            int outfit = unit == Unit.Polizei ? 10 : unit == Unit.Rettung ? 12 : unit == Unit.Feuerwehr ? 11 : 13;
            int hat = unit == Unit.Abschlepp ? 5 : unit == Unit.Feuerwehr ? 4 : unit == Unit.Polizei ? 3 : -1;
            int crew = unit == Unit.Abschlepp ? 1 : 2;
            for (int i = 0; i < crew; i++)
            {
                // The first crew member steps out 1.4 m to the left and the second 1.4 m to the
                // right, both 0.5 m forward. The single tow crew member uses the left side.
                Vector3 door = vehicle.position + vehicle.right * (i == 0 ? -1.4f : 1.4f) + vehicle.forward * 0.5f;
                var go = Object.Instantiate(library.customizablePrefab, door, vehicle.rotation);
                go.name = unit + "-Einsatzkraft";
                // Every collider in the figure's hierarchy is removed, so the crew has no physical
                // contact.
                foreach (var c in go.GetComponentsInChildren<Collider>()) Object.Destroy(c);
                var c2 = go.GetComponent<CharacterCustomization>();
                if (c2 != null)
                {
                    c2.SwitchCharacterSettings("Male");
                    c2.SetElementByIndex(CharacterElementType.Shirt, outfit);
                    c2.SetElementByIndex(CharacterElementType.Pants, outfit);
                    c2.SetElementByIndex(CharacterElementType.Shoes, outfit);
                    c2.SetElementByIndex(CharacterElementType.Hat, hat);
                    c2.SetElementByIndex(CharacterElementType.Hair, Random.Range(0, 8));
                }
                Vector2 off = Random.insideUnitCircle * 2.5f;
                // The work point lies within 2.5 m of the scene, shifted 2 m back towards the
                // vehicle.
                Vector3 work = scene + new Vector3(off.x, 0f, off.y) - (scene - vehicle.position).normalized * 2f;
                go.AddComponent<Responder>().Init(door, work, time, library.speedParameter);
            }
        }

        PlacedBuilding NearestStation(Unit unit, Vector3 p)
        {
            PlacedBuilding best = null; float bestD = float.MaxValue;
            foreach (var b in CityStats.Buildings)
            {
                // Only finished buildings count as stations. FreeDepot does not check completion.
                if (b == null || !b.IsComplete || b.Definition == null) continue;
                BuildingRole r = b.Definition.Role;
                // An ambulance may also start from a fire station.
                bool match = unit == Unit.Polizei ? r == BuildingRole.Polizeiwache
                    : unit == Unit.Rettung ? (r == BuildingRole.Krankenhaus || r == BuildingRole.Feuerwache)
                    : unit == Unit.Feuerwehr ? r == BuildingRole.Feuerwache
                    : r == BuildingRole.Abschleppdienst;
                if (!match) continue;
                float d = (b.transform.position - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = b; }
            }
            return best;
        }

        int SegmentFor(PlacedBuilding b)
        {
            // A building's stored segment is used if it still exists in the graph. Otherwise the
            // code searches for a segment within 80 m.
            if (b.RoadSegmentId >= 0 && graph.Segment(b.RoadSegmentId) != null) return b.RoadSegmentId;
            return graph.FindSegment(b.transform.position, 80f, out _, out _);
        }

        /// <summary>Die am weitesten außen liegende Autobahn-Einfahrt (Knoten mit nur einem Autobahnsegment) –
        /// Ausgangspunkt für Einsätze, wenn keine eigene Wache erreichbar ist.</summary>
        bool OutsideEntry(out Vector3 position, out int segment)
        {
            // Dead-end nodes whose single segment is a two-way highway are taken as map-edge
            // entries. The one farthest from the world origin wins, and the method returns false
            // if there is none.
            position = default; segment = -1;
            float best = -1f;
            foreach (var node in graph.Nodes)
            {
                if (node.segments.Count != 1) continue;
                var seg = graph.Segment(node.segments[0]);
                if (seg == null || seg.type == null || !seg.type.isHighway || seg.type.oneWay) continue;
                float d = node.position.magnitude;
                if (d > best) { best = d; position = node.position; segment = seg.id; }
            }
            return segment >= 0;
        }
    }
}
