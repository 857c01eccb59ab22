/*
 * Runs city traffic as a pool of vehicle records that drive along paths of road segments from the
 * road graph. Each frame Update tops up or trims random traffic and through traffic, sorts all
 * vehicles into per-lane and per-junction buckets, refreshes lamps, then advances every vehicle
 * with Step. Step chooses a desired speed from the speed limit, the vehicle ahead, stopped
 * vehicles, signals, roundabouts and the mayor, and moves the vehicle. At junctions it switches to
 * a curve between segments. Distracted drivers can cause crashes and breakdowns, which create
 * incidents. Those incidents stay until they are cleared, pushed aside or towed; through
 * ClearIncident or towing the vehicles despawn back to a pool or are destroyed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using QuaveLor.Core;
using QuaveLor.Roads;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuaveLor.Traffic
{
    /// <summary>Stadtverkehr: Fahrten zu Zielen und Zufallsverkehr, Abbiegen, Spurwechsel,
    /// Ampeln, Fahrerverhalten und Unfälle mit Folgen.</summary>
    public partial class TrafficSystem : MonoBehaviour
    {
        /// <summary>
        /// Only Fahrt counts as moving. Any other state makes Step hold Speed at zero, and
        /// BuildBuckets lists such cars in stoppedCars.
        /// </summary>
        public enum CarState { Fahrt, Panne, Unfall, Parkt }

        /// <summary>
        /// Snapshot of one moving vehicle near the listener, copied out by CollectSounds so callers
        /// never touch the private Car records.
        /// </summary>
        public struct VehicleSound
        {
            public Transform Transform;
            public float Speed;
            public float Waiting;
            public bool Truck;
            public bool Emergency;
        }

        /// <summary>
        /// Mutable per-vehicle record. Pooled cars and trucks are reused, so each spawn path must
        /// reset the fields it relies on; Despawn and InitDriver do part of that reset.
        /// </summary>
        class Car
        {
            public Transform Transform;
            /// <summary>
            /// Position in Path of the segment being driven. When a car enters a junction it
            /// already points at the segment after it.
            /// </summary>
            public int Index;
            /// <summary>
            /// Distance driven along the current segment, measured in the direction of travel.
            /// </summary>
            public float Distance;
            /// <summary>
            /// Current speed. MaxSpeed is recomputed each Step from the segment's limit, driver,
            /// vehicle type and weather.
            /// </summary>
            public float Speed;
            public float MaxSpeed;
            public bool InJunction;
            /// <summary>
            /// Progress through the junction curve, from 0 to 1. It grows by Speed * dt /
            /// JunctionLength.
            /// </summary>
            public float JunctionT;
            /// <summary>
            /// Length of the control polygon of the junction curve, used to turn speed into curve
            /// progress.
            /// </summary>
            public float JunctionLength;
            /// <summary>
            /// Start, control and end points of the quadratic curve that Place follows inside a
            /// junction.
            /// </summary>
            public Vector3 JFrom, JControl, JTo;
            public bool Truck;
            public bool Special;            // Einsatzfahrzeuge, Umleiter, Ortsfremde: kein Pool
            /// <summary>
            /// Set on through-traffic vehicles so Despawn and TowAway can decrement throughCount
            /// exactly once.
            /// </summary>
            public bool Through;
            public float Distracted;        // Restzeit Ablenkung
            public string DistractCause;
            /// <summary>
            /// Seconds a stopped car waits at a green light before moving off. InitDriver draws it
            /// between 0.4 and 1.4.
            /// </summary>
            public float Reaction;
            /// <summary>
            /// Time spent standing at a green light near the stop line. It resets whenever that
            /// condition ends.
            /// </summary>
            public float Waiting;
            public CarState State;
            /// <summary>
            /// Seconds spent in a non-driving state. It drives the parking linger timeout and the
            /// automatic clearing of incidents after 900.
            /// </summary>
            public float StateTime;
            /// <summary>
            /// How long the vehicle stays parked at its destination before it despawns. A value of
            /// 0 means it despawns on arrival unless it has a parking spot.
            /// </summary>
            public float Linger;
            public bool Transit;
            public bool Tram;               // Schiene: bleibt auf der Strassenmitte
            public bool Emergency;
            public TrafficIncident Incident;
            /// <summary>
            /// Invoked once with the vehicle's transform when it parks at its destination, then
            /// cleared.
            /// </summary>
            public Action<Transform> ArrivedVehicle;
            /// <summary>
            /// Arrival callback. Park invokes and clears it. For pooled cars Despawn invokes it
            /// only on a real arrival; for Special vehicles Despawn invokes it whenever they are
            /// removed.
            /// </summary>
            public Action Arrived;
            /// <summary>
            /// Reserved parking spot. While it is set, Despawn and TowAway release it and correct
            /// parkedAtSpot.
            /// </summary>
            public ParkingSystem.Spot Spot;
            public bool Inner;              // innere Spur (Fahrspurwechsel)
            public float LaneBlend;         // 0 = aussen ... 1 = innen
            /// <summary>
            /// Ordered (segment, direction) steps of the route. Filled by the graph pathfinder or
            /// assembled by SpawnTrip.
            /// </summary>
            public readonly List<(RoadSegment seg, bool forward)> Path = new List<(RoadSegment, bool)>();
            public bool Tintable = true;
            public string ModelName = "";
            /// <summary>
            /// Negative means drive to the segment's normal exit. Otherwise it is the stopping
            /// distance on the last path step.
            /// </summary>
            public float EndDistance = -1f;
            /// <summary>
            /// Length along the driving axis. It is used to turn centre distances into
            /// bumper-to-bumper gaps.
            /// </summary>
            public float Length = 4.5f;
            /// <summary>
            /// Multiplier applied to the speed limit only on two-way highways. InitDriver sets it
            /// from the model name.
            /// </summary>
            public float TypeFactor = 1f;
            public float Accel = 3.5f;
            public float Caution = 0.6f;
            public float Speeding = 1f;
            /// <summary>
            /// Owner id taken from the trip seed. When it is set, Stop records it in the incident's
            /// owner list.
            /// </summary>
            public int OwnerId = -1;
            /// <summary>
            /// Node being crossed and the segment the vehicle came from. Both are -1 outside a
            /// junction; they are used for yielding and collision checks.
            /// </summary>
            public int JunctionNode = -1, JunctionFrom = -1;
            /// <summary>
            /// Hazard, roof and fire lamps attached to the vehicle. UpdateBlinkers toggles them and
            /// Despawn destroys them.
            /// </summary>
            public readonly List<Renderer> Blinkers = new List<Renderer>();
        }
        [SerializeField] RoadGraph graph;
        [SerializeField] GameClock clock;

        /// <summary>Fahrer und Vorfälle.</summary>
        [Header("Fahrer und Vorfälle")]
        [Tooltip("Wahrscheinlichkeit je Sekunde, dass ein durchschnittlicher Fahrer kurz abgelenkt ist")]
        [SerializeField] float distractionRate = 0.004f;
        [Tooltip("Wahrscheinlichkeit je Sekunde für eine Panne")]
        [SerializeField] float breakdownRate = 0.00003f;
        /// <summary>
        /// Hard upper bound of CarLimit, whatever the population.
        /// </summary>
        [SerializeField] int maxCars = 140;
        /// <summary>
        /// Random-traffic cars per resident, before the time-of-day factor.
        /// </summary>
        [SerializeField] float carsPerResident = 0.12f;
        [Header("Durchgangsverkehr")]
        [Tooltip("Autos, die von Kartenrand zu Kartenrand über die Autobahn fahren")]
        [SerializeField] int throughTraffic = 14;
        [Tooltip("Aus, sobald das Bürgersystem echte Fahrten schickt")]
        [SerializeField] bool randomTraffic = true;
        [SerializeField, Range(0f, 0.5f)] float motorbikeShare = 0.10f;
        [SerializeField] Material paint, glass, tire, headlight, taillight, cargoBox;

        /// <summary>Fahrzeugmodelle (aus dem Vehicle Pack; leer = einfache Formen)</summary>
        [Header("Fahrzeugmodelle (aus dem Vehicle Pack; leer = einfache Formen)")]
        [SerializeField] GameObject[] carModels, truckModels, motorbikeModels;
        [Tooltip("Fahranimation je Motorradmodell (gleiche Reihenfolge): setzt den Fahrer in Sitzhaltung auf die Maschine")]
        [SerializeField] AnimationClip[] motorbikePoses;
        /// <summary>
        /// Countdown to the next through-traffic spawn attempt. It is re-armed with 1.5 to 4
        /// seconds after each attempt.
        /// </summary>
        float throughTimer;
        /// <summary>
        /// Through vehicles currently on the map, counted up in UpdateThroughTraffic and down when
        /// they despawn or are towed.
        /// </summary>
        int throughCount;

        /// <summary>
        /// All active vehicles in spawn order. Several callers rely on a successful spawn appending
        /// the new vehicle as the last element.
        /// </summary>
        readonly List<Car> cars = new List<Car>();
        /// <summary>
        /// Inactive pooled cars waiting for reuse. Special vehicles are destroyed instead of
        /// pooled.
        /// </summary>
        readonly Stack<Car> pool = new Stack<Car>();
        readonly Stack<Car> truckPool = new Stack<Car>();
        /// <summary>
        /// Active pooled trucks, so CarCount can exclude them.
        /// </summary>
        int truckCount;
        MaterialPropertyBlock block;
        Transform root;
        /// <summary>
        /// Cars currently parked at a reserved spot. It rises when a car parks at its spot and
        /// falls when that car despawns or is towed.
        /// </summary>
        int parkedAtSpot;
        Transform mayor;
        /// <summary>
        /// Makes the mayor lookup run only once, even if it found nothing.
        /// </summary>
        bool mayorSearched;
        /// <summary>
        /// Set as a side result of StoppedAhead: the nearest stopped vehicle it found. It must be
        /// read right after that call.
        /// </summary>
        Car stoppedBlocker;
        /// <summary>
        /// Game day before which no crash is allowed. TryCrash pushes it forward after every crash.
        /// </summary>
        double nextAccidentDay;
        static Material smokeMaterial;
        static Material headMat, tailMat, beamMat;
        /// <summary>
        /// Length of the most recently built model. Each spawn that builds a model reads it right
        /// after the Model call.
        /// </summary>
        float lastModelLength = 4.5f;
        /// <summary>
        /// Scratch list of spawn nodes, shared by TrySpawn and UpdateThroughTraffic.
        /// </summary>
        readonly List<RoadNode> candidates = new List<RoadNode>();
        readonly List<TrafficIncident> incidents = new List<TrafficIncident>();
        /// <summary>
        /// Next incident id. Ids start at 1 and only increase.
        /// </summary>
        int nextIncident = 1;
        /// <summary>
        /// Vehicles on segments, keyed by LaneKey. Rebuilt every frame by BuildBuckets.
        /// </summary>
        readonly Dictionary<int, List<Car>> laneBuckets = new Dictionary<int, List<Car>>();
        /// <summary>
        /// Vehicles inside junctions, keyed by node id. Rebuilt every frame by BuildBuckets.
        /// </summary>
        readonly Dictionary<int, List<Car>> junctionBuckets = new Dictionary<int, List<Car>>();
        /// <summary>
        /// Vehicles not in Fahrt this frame. StoppedAhead scans only these.
        /// </summary>
        readonly List<Car> stoppedCars = new List<Car>();
        /// <summary>
        /// Recycled bucket lists, so the per-frame rebuild does not allocate new lists.
        /// </summary>
        readonly Stack<List<Car>> bucketPool = new Stack<List<Car>>();
        /// <summary>
        /// Shared empty result for lookups that find no bucket. Callers must never add to it.
        /// </summary>
        static readonly List<Car> NoCars = new List<Car>();
        /// <summary>
        /// Random body colours for tintable primitive cars and primitive truck cabs.
        /// </summary>
        private static readonly Color[] Colors =
            { new Color(0.08f, 0.08f, 0.09f), new Color(0.85f, 0.86f, 0.88f), new Color(0.45f, 0.47f, 0.5f),
              new Color(0.55f, 0.05f, 0.06f), new Color(0.08f, 0.16f, 0.4f), new Color(0.6f, 0.62f, 0.64f),
              new Color(0.12f, 0.25f, 0.18f), new Color(0.9f, 0.9f, 0.85f), new Color(0.35f, 0.2f, 0.12f) };

        /// <summary>Fahrgeräusche der fahrenden Fahrzeuge in der Nähe eines Ohrs sammeln.</summary>
        public void CollectSounds(Vector3 ear, float radius, List<VehicleSound> into)
        {
            // Compares squared distances, so no square root is taken per vehicle.
            float r2 = radius * radius;
            foreach (Car c in cars)
            {
                if (c.Transform == null || !c.Transform.gameObject.activeSelf) continue;
                if (c.State != CarState.Fahrt) continue;
                // Only active, driving vehicles within the radius are reported. Stopped wrecks and
                // parked vehicles stay silent.
                if ((c.Transform.position - ear).sqrMagnitude > r2) continue;
                into.Add(new VehicleSound
                {
                    Transform = c.Transform, Speed = c.Speed, Waiting = c.Waiting,
                    Truck = c.Truck, Emergency = c.Emergency
                });
            }
        }

        /// <summary>Auto- und LKW-Positionen am Boden (0..1, 1 = Stockung).</summary>
        public void CollectCongestion(List<(Vector3 pos, float density)> into)
        {
            foreach (Car c in cars)
            {
                if (c.Transform == null || !c.Transform.gameObject.activeSelf) continue;
                // Skips cars whose MaxSpeed is below 0.5, which avoids dividing by zero. Freshly
                // spawned vehicles have MaxSpeed 0 until their first Step.
                if (c.State != CarState.Fahrt || c.MaxSpeed < 0.5f) continue;
                // Density is 1 - Speed / MaxSpeed, clamped to 0..1. At 7 of 14 it is 0.5; a
                // standing car gives 1.
                into.Add((c.Transform.position, Mathf.Clamp01(1f - c.Speed / c.MaxSpeed)));
            }
        }

        /// <summary>
        /// Pooled trucks and cars parked at a spot are excluded. Special vehicles such as services,
        /// transit and trips do count.
        /// </summary>
        public int CarCount => cars.Count - truckCount - parkedAtSpot;
        public int ParkedCount => parkedAtSpot;
        /// <summary>Autos, die zu dieser Stunde fahren sollen: nach Einwohnern und Tageszeit, höchstens maxCars.</summary>
        public int CarLimit => Mathf.Min(maxCars, Mathf.RoundToInt(QuaveLor.Building.CityStats.Population * carsPerResident
            * LaneMath.HourFactor(clock != null ? clock.TimeOfDay : 12f)) + 3);
        public int TruckCount => truckCount;
        public IReadOnlyList<TrafficIncident> Incidents => incidents;
        public event Action<TrafficIncident> IncidentOccurred;
        public event Action<Vector3, float> MayorHit;

        /// <summary>Fährt ein Auto von einem Knoten zum anderen. False bei ungültigem Weg.</summary>
        public bool SpawnCar(int fromNode, int toNode, Action arrived)
        {
            // A pooled car is reused when one exists. If the path cannot be found, it goes
            // straight back to the pool without being activated.
            if (graph == null) return false;
            Car car = pool.Count > 0 ? pool.Pop() : CreateCar();
            if (!graph.FindPath(fromNode, toNode, car.Path) || car.Path.Count == 0)
            {
                pool.Push(car);
                return false;
            }
            // Resets the route state left over from the pooled car's previous trip.
            car.Index = 0;
            car.InJunction = false;
            // The car starts at the lane's entry distance on the first segment, at standstill.
            car.Distance = LaneMath.EntryDistance(car.Path[0].seg, car.Path[0].forward);
            car.Speed = 0f;
            car.Arrived = arrived;
            car.EndDistance = -1f;
            car.Through = false;
            // InitDriver also resets state, incident, emergency flag, linger and owner from any
            // previous use.
            InitDriver(car, car.ModelName);
            car.Transform.gameObject.SetActive(true);
            block.SetColor("_BaseColor", Colors[UnityEngine.Random.Range(0, Colors.Length)]);
            // Only primitive-built cars are tinted. Their first child is the body part that takes
            // the colour.
            if (car.Tintable) car.Transform.GetChild(0).GetComponent<Renderer>().SetPropertyBlock(block);
            cars.Add(car);
            // Place sets the transform at once, so the car does not appear at its old position for
            // one frame.
            Place(car);
            return true;
        }

        /// <summary>Fährt einen Lastwagen von einem Knoten zum anderen. False bei ungültigem Weg.</summary>
        public bool SpawnTruck(int fromNode, int toNode, Action arrived)
        {
            if (graph == null) return false;
            // Mirrors SpawnCar but uses the truck pool and counts the truck in truckCount. Trucks
            // are never tinted here.
            Car car = truckPool.Count > 0 ? truckPool.Pop() : CreateTruck();
            if (!graph.FindPath(fromNode, toNode, car.Path) || car.Path.Count == 0)
            {
                truckPool.Push(car);
                return false;
            }
            car.Index = 0;
            car.InJunction = false;
            car.Distance = LaneMath.EntryDistance(car.Path[0].seg, car.Path[0].forward);
            car.Speed = 0f;
            car.Arrived = arrived;
            car.EndDistance = -1f;
            // The "Truck" model name does not matter for the type factor, because InitDriver
            // overrides it for any vehicle flagged Truck.
            InitDriver(car, "Truck");
            car.Transform.gameObject.SetActive(true);
            cars.Add(car);
            truckCount++;
            Place(car);
            return true;
        }

        void Awake()
        {
            // One property block is shared for all tinting in this class. It is set and applied
            // right away each time, so the colour does not leak.
            block = new MaterialPropertyBlock();
            // Parent object for primitive-built vehicles.
            var rootObj = new GameObject("Autos");
            root = rootObj.transform;
        }

        void Update()
        {
            // Nothing runs until the graph has segments, because spawning and Step both index into
            // the graph.
            if (graph == null || graph.Segments.Count == 0) return;
            // Without a clock the hour is taken as noon.
            float hour = clock != null ? clock.TimeOfDay : 12f;

            // Zufallsverkehr innerhalb der Stadt je nach Tageszeit
            int target = CarLimit;
            // Hysteresis: a car is added when below the limit and one is removed only above limit
            // + 10, at most one either way per frame. With 1000 residents and an hour factor of 1,
            // the limit is round(1000 * 0.12 * 1) + 3 = 123.
            if (randomTraffic)
            {
                if (CarCount < target) TrySpawn();
                else if (CarCount > target + 10)
                {
                    Car extra = null;
                    // Removes the first pooled, driving non-truck car it finds. Trucks are only
                    // created by explicit requests or through traffic, so they are never trimmed here.
                    foreach (Car c in cars)
                    {
                        if (c.Truck || c.Special || c.State != CarState.Fahrt) continue;
                        extra = c; break;
                    }
                    if (extra != null) Despawn(extra);
                }
            }

            // Spawning happens before BuildBuckets, so vehicles added this frame are already in
            // the buckets used by Step.
            UpdateThroughTraffic(hour);
            // Buckets are built once, before any Step. Every gap check this frame sees positions
            // from the start of the frame.
            BuildBuckets();
            UpdateBlinkers();
            UpdateHeadlights();
            float dt = Time.deltaTime;
            // Iterates backwards because Step can remove the current car from the list through
            // Despawn.
            for (int i = cars.Count - 1; i >= 0; i--)
            {
                // One Step can remove several cars, for example when ClearIncident despawns every
                // vehicle of an incident. The index can then point past the shrunken list.
                if (i >= cars.Count) continue;       // von einem Unfall entfernt
                Step(cars[i], dt);
            }
        }

        /// <summary>Autos, die die Karte von einem Rand zum anderen über die Autobahn kreuzen.</summary>
        void UpdateThroughTraffic(float hour)
        {
            // Decrements the timer and returns while it is still positive, so at most one attempt
            // is made per timer run.
            if (throughTraffic <= 0 || (throughTimer -= Time.deltaTime) > 0f) return;
            throughTimer = UnityEngine.Random.Range(1.5f, 4f);
            // The target scales from 35 % to 100 % with the hour factor. For 14 vehicles and a
            // factor of 0.5: round(14 * 0.675) = 9.
            int want = Mathf.RoundToInt(throughTraffic * Mathf.Lerp(0.35f, 1f, LaneMath.HourFactor(hour)));
            if (throughCount >= want) return;
            // Autobahn-Enden mit nur einer Strecke
            candidates.Clear();
            foreach (RoadNode n in graph.Nodes)
            {
                // Only dead-end nodes with exactly one segment are considered, and only if that
                // segment is a two-way highway. These are the map-edge highway ends.
                if (n.segments.Count != 1) continue;
                RoadSegment seg = graph.Segment(n.segments[0]);
                if (seg != null && seg.type != null && seg.type.isHighway && !seg.type.oneWay) candidates.Add(n);
            }
            if (candidates.Count < 2) return;
            RoadNode from = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            RoadNode to = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            // The same node drawn twice ends this attempt; the timer re-arms for the next one.
            if (from == to) return;
            // About a quarter of through vehicles are trucks.
            bool truck = UnityEngine.Random.value < 0.25f;
            if (!(truck ? SpawnTruck(from.id, to.id, null) : SpawnCar(from.id, to.id, null))) return;
            // The spawn calls append the new vehicle last, so the last element is the one just
            // created.
            cars[cars.Count - 1].Through = true;
            throughCount++;
        }

        /// <summary>Fährt eine Fahrt zwischen zwei Punkten auf Strecken. False, wenn die Strecke
        /// zu kurz ist, kein Weg gefunden wird oder keine Modelle da sind.</summary>
        public bool SpawnTrip(Vector3 fromPos, int fromSegment, Vector3 toPos, int toSegment,
                              bool motorbike, int seed, Action arrived,
                              GameObject model = null, float maxLengthOverride = 0f, bool park = false)
        {
            if (graph == null) return false;
            // Both segments must exist in the graph, or the trip is refused.
            RoadSegment fromSeg = graph.Segment(fromSegment), toSeg = graph.Segment(toSegment);
            if (fromSeg == null || toSeg == null) return false;
            ParkingSystem.Spot spot = null;
            if (park && ParkingSystem.Instance != null)
            {
                // Reserves a spot near the destination and replaces the target segment and point
                // with the spot's. The curve parameter is the spot distance divided by the segment
                // length, floored at 1 to avoid a division by zero.
                spot = ParkingSystem.Instance.Reserve(toPos);
                if (spot != null && graph.Segment(spot.Segment) != null)
                {
                    toSeg = graph.Segment(spot.Segment);
                    RoadCurve spotCurve = graph.CurveOf(toSeg);
                    toPos = spotCurve.Point(Mathf.Clamp01(spot.Distance / Mathf.Max(1f, toSeg.length)));
                }
            }
            // An explicit model wins. Otherwise motorbike models are used when requested and
            // present, and car models in every other case.
            GameObject[] source = model != null ? new[] { model }
                : motorbike && motorbikeModels != null && motorbikeModels.Length > 0 ? motorbikeModels : carModels;
            // Every failure path after a reservation releases the spot, so a refused trip keeps no
            // spot reserved.
            if (source == null || source.Length == 0) { ParkingSystem.Instance?.Release(spot); return false; }

            RoadCurve fromCurve = graph.CurveOf(fromSeg), toCurve = graph.CurveOf(toSeg);
            // Projects both positions onto their segment curves and turns the curve parameter into
            // a distance from end a.
            float fromDist = fromCurve.ClosestT(fromPos, out _) * fromSeg.length;
            float toDist = toCurve.ClosestT(toPos, out _) * toSeg.length;

            var path = new List<(RoadSegment seg, bool forward)>();
            float start, end;
            if (fromSeg == toSeg)
            {
                // Same-segment trips need at least 8 units between start and end; shorter ones are
                // refused.
                if (Mathf.Abs(toDist - fromDist) < 8f) { ParkingSystem.Instance?.Release(spot); return false; }
                bool fwd = toDist > fromDist;
                path.Add((fromSeg, fwd));
                // Distances are turned into the travel direction. On a 100-long segment, going
                // from 70 to 20 backwards gives start 30 and end 80.
                start = fwd ? fromDist : fromSeg.length - fromDist;
                end = fwd ? toDist : fromSeg.length - toDist;
            }
            else
            {
                // Startstrecke am zielnäheren Ende verlassen, Zielstrecke am startnäheren erreichen
                int entry = Vector3.Distance(graph.Node(fromSeg.a).position, toPos)
                          < Vector3.Distance(graph.Node(fromSeg.b).position, toPos) ? fromSeg.a : fromSeg.b;
                // The start segment is left at the end nearer the destination, and the target
                // segment is entered at the end nearer the start.
                int exit = Vector3.Distance(graph.Node(toSeg.a).position, fromPos)
                         < Vector3.Distance(graph.Node(toSeg.b).position, fromPos) ? toSeg.a : toSeg.b;
                var between = new List<(RoadSegment seg, bool forward)>();
                // When both chosen ends are the same node, no search is needed and the path is
                // just the two segments.
                if (entry != exit && !graph.FindPath(entry, exit, between))
                { ParkingSystem.Instance?.Release(spot); return false; }
                // Leaving through node b means travelling forward along the start segment.
                // Entering at node a means travelling forward along the target segment.
                bool fwd1 = entry == fromSeg.b;
                bool fwd2 = exit == toSeg.a;
                path.Add((fromSeg, fwd1));
                // The start and target segments are filtered out of the in-between route, so
                // neither appears twice.
                foreach (var step in between) if (step.seg != fromSeg && step.seg != toSeg) path.Add(step);
                path.Add((toSeg, fwd2));
                start = fwd1 ? fromDist : fromSeg.length - fromDist;
                end = fwd2 ? toDist : toSeg.length - toDist;
            }

            // Length range for the chosen model. Explicit models may be up to 9 long, and transit
            // passes its own maximum through maxLengthOverride.
            float minLength = motorbike ? 2.0f : 3.8f;
            float maxLength = maxLengthOverride > 0f ? maxLengthOverride : motorbike ? 2.4f : model != null ? 9f : 5.2f;
            var prefab = Model(motorbike ? "Motorrad" : "Auto", source, minLength, maxLength,
                motorbike ? motorbikePoses : null, seed);
            // Trip vehicles are Special: built fresh, never tinted, and destroyed on despawn
            // instead of pooled.
            var car = new Car { Transform = prefab.transform, Tintable = false, Special = true, Length = lastModelLength };
            // The first child's name drives the type factor and acceleration in InitDriver.
            InitDriver(car, car.Transform.childCount > 0 ? car.Transform.GetChild(0).name : "");
            if (seed >= 0)
            {
                // A seed gives a repeatable caution from two integer hashes. Seed 3: 23757 % 1000
                // = 757 and 314187 % 1000 = 187, so caution = 0.3785 + 0.0935 = 0.472 and Speeding
                // = lerp(1.18, 0.93, 0.472) ≈ 1.062. For large seeds the int products wrap and the
                // remainder can be negative; Clamp01 keeps caution in 0..1.
                car.Caution = Mathf.Clamp01((seed * 7919) % 1000 / 1000f * 0.5f + (seed * 104729) % 1000 / 1000f * 0.5f);
                car.Speeding = Mathf.Lerp(1.18f, 0.93f, car.Caution);
                car.OwnerId = seed;
            }
            car.Arrived = arrived;
            car.Spot = spot;
            // EndDistance makes the car stop at the destination point on the last segment rather
            // than at that segment's exit.
            car.EndDistance = Mathf.Max(0f, end);
            car.Path.AddRange(path);
            car.Distance = Mathf.Max(0f, start);
            car.Transform.gameObject.SetActive(true);
            cars.Add(car);
            Place(car);
            return true;
        }

        void TrySpawn()
        {
            // Any node with at least one segment may be a start or an end.
            candidates.Clear();
            foreach (RoadNode n in graph.Nodes)
                if (n.segments.Count > 0) candidates.Add(n);
            if (candidates.Count < 2) return;
            RoadNode from = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            RoadNode to = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            // Reuses a pooled car. Unlike SpawnCar, this path does not call InitDriver, so driver
            // values and flags stay as they were when the car was pooled or created.
            Car car = pool.Count > 0 ? pool.Pop() : CreateCar();
            if (!graph.FindPath(from.id, to.id, car.Path) || car.Path.Count == 0)
            {
                pool.Push(car);
                return;
            }
            car.Index = 0;
            car.InJunction = false;
            car.Distance = LaneMath.EntryDistance(car.Path[0].seg, car.Path[0].forward);
            car.Speed = 0f;
            car.Transform.gameObject.SetActive(true);
            block.SetColor("_BaseColor", Colors[UnityEngine.Random.Range(0, Colors.Length)]);
            if (car.Tintable) car.Transform.GetChild(0).GetComponent<Renderer>().SetPropertyBlock(block);
            cars.Add(car);
            Place(car);
        }

        /// <summary>Fährt ein Einsatzfahrzeug mit festem Modell von einem Knoten zum anderen;
        /// es meldet sich am Ziel und verschwindet dann.</summary>
        public bool SpawnVehicle(int fromNode, int toNode, GameObject model, Action arrived)
        {
            if (graph == null || model == null) return false;
            // Always builds a fresh, Special, untinted vehicle from the given model, with a length
            // between 4 and 9.
            var c = new Car { Transform = Model(model.name, new[] { model }, 4f, 9f, null, -1).transform, Tintable = false, Special = true };
            c.Length = lastModelLength;
            InitDriver(c, model.name);
            // Fully cautious and slightly below the limit. InitDriver leaves Emergency false here.
            c.Caution = 1f;
            c.Speeding = 0.95f;
            if (!graph.FindPath(fromNode, toNode, c.Path) || c.Path.Count == 0)
            {
                // The model was built before the path search, so a failed search has to destroy
                // it.
                UnityEngine.Object.Destroy(c.Transform.gameObject);
                return false;
            }
            c.Distance = LaneMath.EntryDistance(c.Path[0].seg, c.Path[0].forward);
            c.Arrived = arrived;
            c.Transform.gameObject.SetActive(true);
            cars.Add(c);
            Place(c);
            return true;
        }

        void Despawn(Car car, bool arrived = false)
        {
            // Removes the car first, so later lookups through cars.Contains treat it as gone.
            cars.Remove(car);
            if (car.Spot != null)
            {
                // parkedAtSpot is only decremented if this car was the one counting as parked.
                if (car.State == CarState.Parkt) parkedAtSpot--;
                ParkingSystem.Instance?.Release(car.Spot);
                car.Spot = null;
            }
            car.Inner = false;
            car.LaneBlend = 0f;
            // Removes the hazard and light bar lamps added by Stop and LightBar.
            foreach (Renderer r in car.Blinkers) if (r != null) Destroy(r.gameObject);
            car.Blinkers.Clear();
            for (int i = car.Transform.childCount - 1; i >= 0; i--)
            {
                Transform ch = car.Transform.GetChild(i);
                // Removes only the effect children added by Smoke, by their names; the model's own
                // parts remain.
                if (ch.name == "Rauch" || ch.name == "Brand" || ch.name == "Flammen") Destroy(ch.gameObject);
            }
            // Resets the state so a pooled car comes back driving and detached from any incident.
            car.State = CarState.Fahrt;
            car.Incident = null;
            if (car.Through) { car.Through = false; throughCount--; }
            car.Transform.gameObject.SetActive(false);
            // Special vehicles are destroyed and their Arrived callback is invoked even without an
            // arrival, for example when cleared or rerouted. Park has already nulled it for
            // vehicles that arrived and parked.
            if (car.Special)
            {
                Action act = car.Arrived;
                Destroy(car.Transform.gameObject);
                act?.Invoke();
                return;
            }
            // Pooled vehicles invoke Arrived only on a real arrival. Despawns caused by trimming,
            // deleted roads or clearing drop the callback silently.
            if (!car.Truck)
            {
                Action act = car.Arrived;
                car.Arrived = null;
                pool.Push(car);
                if (arrived) act?.Invoke();
            }
            else
            {
                truckCount--;
                Action act = car.Arrived;
                car.Arrived = null;
                truckPool.Push(car);
                if (arrived) act?.Invoke();
            }
        }

        /// <summary>Tempolimit nach Streckentyp: Kreisverkehr langsam, Autobahn schnell,
        /// schmale Wohnstrassen ruhiger.</summary>
        static float SpeedLimit(RoadSegment s)
        {
            // Base limits: 7 for roundabouts, 36.1 for two-way highways, 19.4 for one-way highways
            // (ramps), 8.3 for roads narrower than 7.5, and 13.9 otherwise.
            float limit;
            if (s.type != null && s.type.roundabout) limit = 7f;
            else if (s.type != null && s.type.isHighway) limit = s.type.oneWay ? 19.4f : 36.1f;
            else if (s.type != null && s.type.width < 7.5f) limit = 8.3f;
            else limit = 13.9f;
            // Tempolimit in der Stadt: -35 %
            if ((s.type == null || !s.type.isHighway) && QuaveLor.Politics.PoliticsSystem.Instance != null
                && QuaveLor.Politics.PoliticsSystem.Instance.IsActive("tempolimit")) limit *= 0.65f;
            // Non-highway limits are then scaled by the active speed-limit policy (0.65) and the
            // law factor. A 13.9 street under the policy becomes about 9.0 before the law factor.
            if (s.type == null || !s.type.isHighway) limit *= QuaveLor.Politics.LawSystem.Factor("tempo");
            return limit;
        }
        /// <summary>Ermüdung am Steuer: nachts deutlich öfter abgelenkt.</summary>
        float Fatigue()
        {
            float hour = clock != null ? clock.TimeOfDay : 12f;
            // Distraction multiplier by hour: 3 before 5:00, 1.6 until 7:00, 1.8 from 22:00,
            // otherwise 1.
            return hour < 5f ? 3.0f : hour < 7f ? 1.6f : hour >= 22f ? 1.8f : 1f;
        }

        void Step(Car car, float dt)
        {
            // A path step whose segment has been deleted from the graph ends the trip at once, the
            // current one or the next. This happens when a road is removed under or ahead of a driving car.
            if (car.Index >= car.Path.Count || car.Path[car.Index].seg == null || graph.Segment(car.Path[car.Index].seg.id) == null
                || (car.Index + 1 < car.Path.Count && graph.Segment(car.Path[car.Index + 1].seg.id) == null))
            {
                Despawn(car);
                return;
            }
            // Stopped vehicles do not move. Only the state timer advances, for parking timeouts
            // and incident clearing.
            if (car.State != CarState.Fahrt)
            {
                car.Speed = 0f;
                car.StateTime += dt;
                // Parked vehicles leave after Linger seconds; a parked service vehicle also ends
                // its stay here.
                if (car.State == CarState.Parkt && car.StateTime >= car.Linger)
                {
                    Despawn(car);
                    return;
                }
                // Vorfälle räumen sich nach einer Weile von selbst
                if (car.State != CarState.Parkt && car.Incident != null && car.StateTime > 900f)
                    ClearIncident(car.Incident);
                return;
            }

            var (seg, fwd) = car.Path[car.Index];
            bool highway = seg.type != null && seg.type.isHighway && !seg.type.oneWay;
            float limit = SpeedLimit(seg);
            // Emergency vehicles may exceed the limit by 30 %. Trucks are capped at 22.2. Other
            // vehicles apply the type factor only on two-way highways, plus their personal
            // Speeding. A 13.9 street with Speeding 1.06 gives about 14.7 before weather.
            car.MaxSpeed = car.Emergency ? limit * 1.3f : car.Truck ? Mathf.Min(limit, 22.2f) : limit * (highway ? car.TypeFactor : 1f) * car.Speeding;
            // Sichtbehinderung durch das Wetter
            car.MaxSpeed *= QuaveLor.World.WeatherSystem.SpeedFactor;
            // desired starts at MaxSpeed; each check below can only lower it.
            float desired = car.MaxSpeed;

            // Fahrerverhalten: Ablenkung, Nachlässigkeit, Reaktionszeit
            if (car.Distracted > 0f) car.Distracted -= dt;
            else if (!car.Emergency && UnityEngine.Random.value < dt * distractionRate * 0.12f * (1.5f - car.Caution) * Fatigue() * QuaveLor.World.WeatherSystem.AccidentFactor)
            {
                // Chance per frame: dt * rate * 0.12 * (1.5 - caution) * fatigue * weather. With
                // rate 0.004, caution 0.5 and factors of 1, that is 0.00048 per second, roughly
                // once per 35 minutes of driving.
                car.Distracted = UnityEngine.Random.Range(0.8f, 2.4f);
                // Every night hour has a fatigue factor above 1.5, so a distraction at night is
                // always recorded as fatigue.
                car.DistractCause = Fatigue() > 1.5f ? "Übermüdung" : "Unachtsamkeit";
            }
            // A distracted driver skips most reactions below: following, junction traffic, signal
            // stops and unsignalled yielding.
            bool attentive = car.Distracted <= 0f;

            // Zufällige Defekte nur auf regulärer Fahrt
            if (!car.Emergency && UnityEngine.Random.value < dt * breakdownRate * (car.Truck ? 1.5f : 1f))
            {
                // Trucks break down 1.5 times as often. Emergency vehicles never break down.
                Breakdown(car);
                return;
            }

            if (car.InJunction)
            {
                // StoppedAhead also fills stoppedBlocker, which the crash attempt reads right
                // after.
                float ahead = StoppedAhead(car);
                // A distracted car still faster than 2 and within 2.5 of a stopped vehicle may
                // crash. If the spacing rule in TryCrash forbids it, the car only brakes.
                if (ahead < 2.5f && !attentive && !car.Emergency && car.Speed > 2f)
                {
                    Car blocker = stoppedBlocker;
                    if (TryCrash(car, blocker, car.Speed, car.DistractCause)) return;
                }
                // Slows in proportion to the gap beyond 2. At a gap of 10 the cap is (10 - 2) *
                // 1.2 = 9.6.
                if (ahead < 14f) desired = Mathf.Min(desired, Mathf.Max(0f, (ahead - 2f) * 1.2f));
                // Looks ahead both inside the junction and on the outer lane of the segment being
                // entered, which Index already points to.
                float otherGap = TrafficAhead(car, Junction(car.JunctionNode), Lane(seg, fwd, false), out float otherSpeed);
                if (otherGap < 25f && !car.Emergency)
                    desired = Mathf.Min(desired, Mathf.Max(0f, (otherGap - 2f) * 1.1f + otherSpeed * 0.5f));
                // An emergency vehicle on its last step that is blocked closely ends its trip here
                // and parks.
                if (car.Emergency && ahead < 8f && car.Index == car.Path.Count - 1) { Park(car); return; }
                // Junction speed is capped at 9. Braking uses a fixed 7; speeding up uses the
                // car's own acceleration.
                car.Speed = Mathf.MoveTowards(car.Speed, Mathf.Min(desired, 9f), (desired < car.Speed ? 7f : car.Accel) * dt);
                // The length is floored at 0.1, so a degenerate curve cannot divide by zero.
                car.JunctionT += car.Speed * dt / Mathf.Max(car.JunctionLength, 0.1f);
                CheckJunctionCollision(car);
                // A junction crash changes the state and ends the step before the mayor check and
                // placement.
                if (car.State != CarState.Fahrt) return;
                CheckMayor(car, attentive, ref desired);
                if (car.JunctionT >= 1f)
                {
                    // Leaving the curve puts the car at the entry distance of the segment it was
                    // turning into.
                    car.InJunction = false;
                    car.JunctionNode = -1;
                    car.Distance = LaneMath.EntryDistance(seg, fwd);
                }
                Place(car);
                return;
            }

            // On the final step of a trip with an EndDistance, the car stops there instead of at
            // the segment's exit.
            float exitDist = (car.Index == car.Path.Count - 1 && car.EndDistance >= 0f) ? car.EndDistance : LaneMath.ExitDistance(seg, fwd);

            // Fahrspurwechsel: innere Spur, wenn die Strecke links abbiegt, sonst zurück nach aussen
            bool twoLanes = LaneMath.TwoLanes(seg);
            if (twoLanes)
            {
                bool coming = false;
                // Only within 90 of the exit and with a further step ahead does the car look at
                // the coming turn.
                if (car.Index < car.Path.Count - 1 && exitDist - car.Distance < 90f)
                {
                    int joined = fwd ? seg.b : seg.a;
                    var (next, _) = car.Path[car.Index + 1];
                    // Angle between the direction arriving at the node and the direction of the
                    // next segment, around the up axis. Below -35 it is treated as a left turn.
                    float turn = Vector3.SignedAngle(-graph.OutDirection(seg, joined), graph.OutDirection(next, joined), Vector3.up);
                    coming = turn < -35f;   // Links abbiegen: innere Spur
                }
                // The blend moves at 0.45 per second, so a full lane change takes about 2.2
                // seconds. Inner flips at the midpoint, which moves the car to the other lane
                // bucket from the next frame on.
                car.LaneBlend = Mathf.MoveTowards(car.LaneBlend, coming ? 1f : 0f, dt * 0.45f);
                car.Inner = car.LaneBlend > 0.5f;
            }
            else
            {
                car.LaneBlend = 0f;
                // On single-lane segments trams use the inner key where the road has a tram
                // median, so they are bucketed apart from cars.
                car.Inner = car.Tram && LaneMath.TramMedian(seg);
            }

            // Abstand zum Vordermann in gleicher Richtung und Spur
            foreach (Car other in Lane(seg, fwd, car.Inner))
            {
                // Broken-down vehicles and ordinary parked vehicles are ignored, so traffic passes
                // them. Parked emergency and transit vehicles still block the lane.
                if (!other.Transform.gameObject.activeSelf || other == car) continue;
                if (other.InJunction || other.Index >= other.Path.Count) continue;
                if (other.State == CarState.Panne) continue;
                if (other.State == CarState.Parkt && !other.Emergency && !other.Transit) continue;
                var (seg2, fwd2) = other.Path[other.Index];
                // Only vehicles further along the same segment and direction count as being ahead.
                if (seg2 != seg || fwd2 != fwd || other.Distance <= car.Distance) continue;
                // Bumper gap: centre distance minus half of each length. Cars 4.5 long that are 10
                // apart have a gap of 5.5.
                float gap = other.Distance - car.Distance - (car.Length + other.Length) * 0.5f;
                // Overlap at a closing speed above 1.5: a distracted driver may crash. Otherwise
                // the car is snapped to 0.4 behind the leader at the leader's speed.
                if (gap < 0.4f && car.Speed > other.Speed + 1.5f && !car.Emergency)
                {
                    if (!attentive && TryCrash(car, other, car.Speed - other.Speed, car.DistractCause)) return;
                    car.Speed = other.Speed;
                    car.Distance = Mathf.Min(car.Distance, other.Distance - (car.Length + other.Length) * 0.5f - 0.4f);
                }
                else if (attentive)
                {
                    // An emergency vehicle near its destination that closes up on a standing
                    // vehicle stops here and treats this spot as its end.
                    if (car.Emergency && car.Index == car.Path.Count - 1 && gap < 6f && other.Speed < 0.5f && exitDist - car.Distance < 90f)
                    {
                        exitDist = car.Distance;
                        desired = 0f;
                        break;
                    }
                    // Preferred gap grows with speed and caution. At speed 10 and caution 0.5 it
                    // is 2.5 + 10 * 1.35 = 16. A leader at gap 20 going 8 caps desired at min(18 *
                    // 1.1 + 4, 8 + 4 * 0.4) = 9.6.
                    float best = 2.5f + car.Speed * Mathf.Lerp(0.9f, 1.8f, car.Caution);
                    if (gap < best + 20f)
                        desired = Mathf.Min(desired, Mathf.Max(0f, (gap - 2f) * 1.1f + other.Speed * 0.5f), other.Speed + Mathf.Max(0f, gap - best) * 0.4f);
                }
            }

            // Verkehr in der nächsten Kreuzung beachten
            if (exitDist - car.Distance < 35f && attentive)
            {
                // Within 35 of the exit, attentive drivers also watch vehicles inside the next
                // junction.
                float ahead = TrafficAhead(car, Junction(fwd ? seg.b : seg.a), null, out float aheadSpeed);
                if (ahead < 25f) desired = Mathf.Min(desired, Mathf.Max(0f, (ahead - 2f) * 1.1f + aheadSpeed * 0.5f));
            }

            // Auffahrunfall vorbeugen: stehende Autos und Pannen
            CheckMayor(car, attentive, ref desired);
            // Stopped vehicles within 20 ahead cap the speed, for attentive drivers and emergency
            // vehicles alike. Distracted drivers keep their speed and can run into them.
            float stop = StoppedAhead(car);
            if (stop < 20f)
            {
                if (attentive || car.Emergency)
                    desired = Mathf.Min(desired, Mathf.Max(0f, (stop - 2f) * 1.1f));
            }
            // The emergency vehicle stops where it is when a stopped vehicle blocks its last
            // stretch.
            if (car.Emergency && stop < 8f && car.Index == car.Path.Count - 1 && exitDist - car.Distance < 90f)
                exitDist = car.Distance;   // am Einsatzort anhalten

            int node = fwd ? seg.b : seg.a;
            var jv = graph.JunctionAt(node);
            float stopDist = exitDist - 2.5f - car.Distance;
            if (jv != null && car.Index < car.Path.Count - 1 && stopDist > -0.5f && stopDist < 45f && !car.Emergency)
            {
                if (jv.Lights != null)
                {
                    var signal = jv.Lights.StateForSegment(seg.id);
                    bool mustStop = signal == SignalState.Rot;
                    // Amber: stop only if the distance exceeds the braking estimate scaled by
                    // caution. At speed 10, need = 100 / 12 ≈ 8.3, and with caution 0.5 (factor
                    // 1.2) the car stops if more than 10 away.
                    if (signal == SignalState.Gelb)
                    {
                        float need = car.Speed * car.Speed / 12f;   // ~Bremsweg
                        mustStop = stopDist > need * Mathf.Lerp(1.6f, 0.8f, car.Caution);
                    }
                    if (mustStop && attentive)
                        desired = Mathf.Min(desired, Mathf.Max(0f, stopDist * 0.8f));
                    // A car waiting at the line on green holds for its Reaction time before moving
                    // off, which staggers departures.
                    if (signal == SignalState.Gruen && car.Speed < 0.3f && stopDist < 6f)
                    {
                        car.Waiting += dt;
                        if (car.Waiting < car.Reaction) desired = 0f;
                    }
                    else car.Waiting = 0f;
                }
                else if (graph.IsRoundaboutNode(graph.Node(node)))
                {
                    // Traffic entering a roundabout yields to approaching ring traffic. Vehicles
                    // already on a ring segment do not yield.
                    if (attentive && (seg.type == null || !seg.type.roundabout) && RingTrafficComing(node))
                        desired = Mathf.Min(desired, Mathf.Max(0f, stopDist * 0.8f));
                }
                else
                {
                    // Kreuzung ohne Ampel: auf Fahrzeuge warten, die schon in der Kreuzung sind
                    var graphNode = graph.Node(node);
                    // Unsignalled junctions with three or more segments and no merge: wait while
                    // any vehicle from another segment is inside and less than 85 % through.
                    if (graphNode != null && graphNode.segments.Count >= 3 && attentive
                        && !graph.IsMergeNode(graphNode, out _))
                    {
                        foreach (Car other in Junction(node))
                        {
                            if (other == car || !other.InJunction || other.JunctionNode != node) continue;
                            if (other.JunctionFrom == seg.id || other.JunctionT >= 0.85f) continue;
                            desired = Mathf.Min(desired, Mathf.Max(0f, stopDist * 0.8f));
                            break;
                        }
                    }
                }
            }

            // Braking is 7 when attentive and only 2 when distracted, so distracted drivers
            // overrun stops.
            float accel = desired < car.Speed ? (attentive ? 7f : 2f) : car.Accel;
            car.Speed = Mathf.MoveTowards(car.Speed, desired, accel * dt);
            car.Distance += car.Speed * dt;

            // Passing the exit either ends the trip on the last step or starts the junction curve
            // to the next segment.
            if (car.Distance >= exitDist)
            {
                if (car.Index >= car.Path.Count - 1)
                {
                    // A car with a reserved spot jumps onto the spot and parks for 40 to 140
                    // seconds, counting toward parkedAtSpot.
                    if (car.Spot != null && car.Linger <= 0f)
                    {
                        car.Transform.SetPositionAndRotation(car.Spot.Position, car.Spot.Rotation);
                        car.Linger = UnityEngine.Random.Range(40f, 140f);
                        parkedAtSpot++;
                        Park(car);
                        return;
                    }
                    // A vehicle with a preset Linger parks on the road at the exit distance;
                    // emergency vehicles are drawn offset to the roadside there.
                    if (car.Linger > 0f)
                    {
                        car.Distance = exitDist;
                        Park(car);
                        Place(car);
                        return;
                    }
                    // Without spot or linger the vehicle is removed as arrived, which fires its
                    // callback.
                    Despawn(car, true);
                    return;
                }
                // The curve starts at the exit point of the current lane, including any
                // lane-change offset, and ends at the entry point of the next segment's lane or
                // tram track.
                Vector3 jFrom = LaneMath.Point(graph, seg, fwd, exitDist, CurrentLane(car, seg), out _);
                car.LaneBlend = 0f;
                car.Inner = false;
                car.JunctionNode = node;
                car.JunctionFrom = seg.id;
                car.Index++;
                var (next, nextIn) = car.Path[car.Index];
                Vector3 jTo = LaneMath.Point(graph, next, nextIn, LaneMath.EntryDistance(next, nextIn),
                    car.Tram ? LaneMath.TramOffset(next) : LaneMath.LaneOffset(next), out _);
                car.JFrom = jFrom;
                car.JTo = jTo;
                var nodeRef = graph.Node(node);
                // The control point starts at the node's centre, at the average height of both
                // ends, and is then pulled 35 % toward the chord midpoint. This flattens the
                // curve.
                car.JControl = nodeRef != null ? new Vector3(nodeRef.position.x, (jFrom.y + jTo.y) * 0.5f, nodeRef.position.z) : (jFrom + jTo) * 0.5f;
                // Kurve etwas zur Mitte zwischen Ein- und Ausfahrt ziehen
                car.JControl = Vector3.Lerp(car.JControl, (jFrom + jTo) * 0.5f, 0.35f);
                // The control polygon length is at least the curve's arc length, so progress
                // through the curve runs slightly slow rather than fast.
                car.JunctionLength = Vector3.Distance(jFrom, car.JControl) + Vector3.Distance(car.JControl, jTo);
                car.JunctionT = 0f;
                car.InJunction = true;
                // When both ends lie within 2 of each other, the curve is skipped and the car goes
                // straight onto the next segment.
                if (Vector3.Distance(jFrom, jTo) < 2f)   // Wende am selben Ende
                {
                    car.InJunction = false;
                    car.JunctionNode = -1;
                    car.Distance = LaneMath.EntryDistance(next, nextIn);
                }
            }
            Place(car);
        }

        /// <summary>
        /// Four keys per segment: direction and inner lane as two low bits. Segment 5, forward,
        /// inner gives 5 * 4 + 2 + 1 = 23.
        /// </summary>
        static int LaneKey(RoadSegment s, bool forward, bool inner = false) => s.id * 4 + (forward ? 2 : 0) + (inner ? 1 : 0);

        /// <summary>Einmal pro Frame die Fahrzeuge nach Strecke und Kreuzung sortieren,
        /// statt in jeder Abstandsprüfung die ganze Stadt zu durchsuchen.</summary>
        void BuildBuckets()
        {
            // Lists are cleared and returned to the pool before the dictionaries are emptied, so
            // they can be reused in the rebuild below.
            foreach (List<Car> l in laneBuckets.Values) { l.Clear(); bucketPool.Push(l); }
            foreach (List<Car> l in junctionBuckets.Values) { l.Clear(); bucketPool.Push(l); }
            laneBuckets.Clear();
            junctionBuckets.Clear();
            stoppedCars.Clear();
            foreach (Car c in cars)
            {
                // Stopped vehicles are also bucketed by lane or junction, so they still block lane
                // followers.
                if (c.State != CarState.Fahrt) stoppedCars.Add(c);   // nur diese prüft Stau/Auffahrt
                Dictionary<int, List<Car>> dict;
                int key;
                if (c.InJunction)
                {
                    // A vehicle in a junction without a node is left out of every bucket.
                    if (c.JunctionNode < 0) continue;
                    dict = junctionBuckets;
                    key = c.JunctionNode;
                }
                else
                {
                    if (c.Index >= c.Path.Count || c.Path[c.Index].seg == null) continue;
                    dict = laneBuckets;
                    key = LaneKey(c.Path[c.Index].seg, c.Path[c.Index].forward, c.Inner);
                }
                // Creates a bucket on first use, taking a pooled list when one is available.
                if (!dict.TryGetValue(key, out List<Car> l)) dict[key] = l = (bucketPool.Count > 0 ? bucketPool.Pop() : new List<Car>());
                l.Add(c);
            }
        }

        /// <summary>
        /// Returns the shared empty list when no vehicle is on that lane.
        /// </summary>
        List<Car> Lane(RoadSegment s, bool forward, bool inner = false) =>
            laneBuckets.TryGetValue(LaneKey(s, forward, inner), out List<Car> l) ? l : NoCars;

        /// <summary>Wo das Auto auf seiner Strecke fährt (durch Spurwechsel oder Schiene versetzt).</summary>
        static float CurrentLane(Car car, RoadSegment s) =>
            !car.Tram && car.LaneBlend > 0f && LaneMath.TwoLanes(s)
                ? Mathf.Lerp(LaneMath.LaneOffset(s), LaneMath.InnerOffset(s), car.LaneBlend)
                : car.Tram ? LaneMath.TramOffset(s) : LaneMath.LaneOffset(s);

        /// <summary>Fährt gerade Verkehr im Kreisverkehr auf die Einmündung zu?</summary>
        bool RingTrafficComing(int nodeId)
        {
            // Checks ring segments that end at this node (b == node), driving forward, with a
            // vehicle within 20 of the entry.
            foreach (int id in graph.Node(nodeId).segments)
            {
                RoadSegment s = graph.Segment(id);
                if (s == null || s.type == null || !s.type.roundabout || s.b != nodeId) continue;
                foreach (Car other in Lane(s, true))
                {
                    if (other.State != CarState.Fahrt) continue;
                    if (LaneMath.ExitDistance(s, true) - other.Distance < 20f) return true;
                }
            }
            // Also counts vehicles already crossing the node from a ring segment that are less
            // than 80 % through.
            foreach (Car other in Junction(nodeId))
            {
                RoadSegment s = graph.Segment(other.JunctionFrom);
                if (s != null && s.type != null && s.type.roundabout && other.JunctionT < 0.8f) return true;
            }
            return false;
        }

        List<Car> Junction(int node) =>
            junctionBuckets.TryGetValue(node, out List<Car> l) ? l : NoCars;

        /// <summary>Abstand zum nächsten Fahrzeug vor dem Auto entlang seiner Fahrtrichtung.</summary>
        float TrafficAhead(Car car, List<Car> first, List<Car> second, out float otherSpeed)
        {
            // float.MaxValue means nothing was found. Callers compare it against their own
            // thresholds.
            float best = float.MaxValue;
            otherSpeed = 0f;
            ScanAhead(car, first, ref best, ref otherSpeed);
            // The second list is optional. In junctions it holds the lane of the segment being
            // entered.
            if (second != null) ScanAhead(car, second, ref best, ref otherSpeed);
            return best;
        }

        static void ScanAhead(Car car, List<Car> list, ref float best, ref float otherSpeed)
        {
            Vector3 pos = car.Transform.position;
            Vector3 fwd = car.Transform.forward;
            Vector3 right = car.Transform.right;
            foreach (Car c in list)
            {
                if (c == car || !c.Transform.gameObject.activeSelf || c.State == CarState.Panne) continue;
                if (c.State == CarState.Parkt && !c.Emergency && !c.Transit) continue;
                Vector3 d = c.Transform.position - pos;
                float ahead = Vector3.Dot(d, fwd);
                // Only vehicles in a corridor 40 long and 1.7 to either side, in front of this
                // vehicle's heading, are considered.
                if (ahead <= 0f || ahead > 40f || Mathf.Abs(Vector3.Dot(d, right)) > 1.7f) continue;
                // The other vehicle must head roughly the same way (dot product at least 0.3), so
                // oncoming and crossing vehicles do not count.
                if (Vector3.Dot(c.Transform.forward, fwd) < 0.3f) continue;
                float gap = ahead - (car.Length + c.Length) * 0.5f;
                if (gap < best) { best = gap; otherSpeed = c.Speed; }
            }
        }

        /// <summary>Abstand zum nächsten stehenden Auto im Weg (Stau oder Unfall).</summary>
        float StoppedAhead(Car car)
        {
            float best = float.MaxValue;
            stoppedBlocker = null;
            Vector3 pos = car.Transform.position;
            Vector3 fwd = car.Transform.forward;
            // Emergency vehicles scan a wider corridor (3.6 instead of 1.9), so they react to
            // obstacles at the roadside.
            float w = car.Emergency ? 3.6f : 1.9f;
            foreach (Car c in stoppedCars)
            {
                if (c == car || c.State == CarState.Fahrt || !c.Transform.gameObject.activeSelf) continue;
                // Vehicles parked on their reserved spot are off the road and never block.
                if (c.Spot != null && c.State == CarState.Parkt) continue;
                // Broken-down vehicles are pushed to the roadside and only emergency vehicles
                // treat them as obstacles.
                if (c.State == CarState.Panne && !car.Emergency) continue;
                Vector3 d = c.Transform.position - pos;
                float ahead = Vector3.Dot(d, fwd);
                if (ahead <= 0f || ahead > 30f) continue;
                if (Mathf.Abs(Vector3.Dot(d, car.Transform.right)) > w) continue;
                float gap = ahead - (car.Length + c.Length) * 0.5f;
                if (gap < best) { best = gap; stoppedBlocker = c; }
            }
            return best;
        }

        void Park(Car car)
        {
            // Parking changes the state and clears the callbacks after invoking them, so none
            // fires a second time on later despawn.
            car.State = CarState.Parkt;
            car.StateTime = 0f;
            car.Speed = 0f;
            Action act = car.Arrived;
            car.Arrived = null;
            act?.Invoke();
            car.ArrivedVehicle?.Invoke(car.Transform);
            car.ArrivedVehicle = null;
        }

        /// <summary>Zusammenstoss mit einem anderen Fahrzeug im Knoten?</summary>
        void CheckJunctionCollision(Car car)
        {
            // Emergency vehicles never collide in junctions. Other vehicles ignore emergency
            // vehicles too.
            if (car.Emergency) return;
            foreach (Car other in Junction(car.JunctionNode))
            {
                if (other == car || !other.Transform.gameObject.activeSelf || !other.InJunction) continue;
                // Only vehicles in the same node that came from a different segment can collide.
                if (other.JunctionNode != car.JunctionNode || other.JunctionFrom == car.JunctionFrom) continue;
                if (other.State != CarState.Fahrt || other.Emergency) continue;
                // Contact range is 2.4 between centres, compared squared.
                if ((other.Transform.position - car.Transform.position).sqrMagnitude > 2.4f * 2.4f) continue;
                // With both drivers attentive, the one less far along its curve stops and yields.
                if (car.Distracted <= 0f && other.Distracted <= 0f)
                {
                    if (car.JunctionT < other.JunctionT) car.Speed = 0f;
                    continue;
                }
                // The cause comes from this car's distraction. If only the other driver is
                // distracted, right of way was ignored.
                string cause = car.Distracted > 0f
                    ? (car.DistractCause == "Übermüdung" ? "Übermüdung" : "Rotlicht übersehen")
                    : "Vorfahrt missachtet";
                // Impact combines this car's full speed with half the other's. If the crash is
                // refused by spacing, the one less far along still yields.
                if (TryCrash(car, other, car.Speed + other.Speed * 0.5f, cause)) return;
                if (car.JunctionT < other.JunctionT) car.Speed = 0f;
            }
        }

        /// <summary>Bürgermeister auf der Strasse: ausweichen oder Vorfall.</summary>
        void CheckMayor(Car car, bool attentive, ref float desired)
        {
            // The mayor is looked up once, lazily. If none exists, or the found one is later
            // destroyed, the check stays off.
            if (mayor == null)
            {
                if (mayorSearched) return;
                mayorSearched = true;
                var found = UnityEngine.Object.FindAnyObjectByType<QuaveLor.Player.MayorController>();
                if (found == null) return;
                mayor = found.transform;
            }
            Vector3 d = mayor.position - car.Transform.position;
            if (Mathf.Abs(d.y) > 2.5f) return;
            float ahead = Vector3.Dot(d, car.Transform.forward);
            float side = Mathf.Abs(Vector3.Dot(d, car.Transform.right));
            // Only the mayor in front, within about 2.5 seconds of travel plus 12, and within 1.6
            // to the side counts. The mayor inside an ambulance is ignored.
            if (ahead < 0f || ahead > car.Speed * 2.5f + 12f || side > 1.6f
                || mayor.GetComponent<QuaveLor.Player.MayorController>().InAmbulance) return;
            // Attentive and emergency drivers brake to stop 2.5 before the mayor.
            if (attentive || car.Emergency)
                desired = Mathf.Min(desired, Mathf.Max(0f, (ahead - car.Length * 0.5f - 2.5f) * 1.2f));
            // Treffer nur auf der Fahrbahn und nicht im Unverwundbar-Modus
            if (ahead < car.Length * 0.5f + 0.6f && side < 1.2f && car.Speed > 2.5f && !car.Emergency && !QuaveLor.Core.GameSettings.Data.mayorInvulnerable
                && graph.FindSegment(mayor.position, 6f, out _, out float along) >= 0 && along < 5f)
            {
                // A hit creates a personal-injury incident with one injured person. The car stops
                // and both events are raised.
                var inc = NewIncident(IncidentKind.Personenschaden, mayor.position, car, attentive ? "zu schnell" : car.DistractCause);
                inc.MayorInvolved = true;
                inc.Injured = 1;
                Stop(car, inc, CarState.Unfall);
                MayorHit?.Invoke(car.Transform.forward, car.Speed);
                IncidentOccurred?.Invoke(inc);
            }
        }

        TrafficIncident NewIncident(IncidentKind kind, Vector3 position, Car car, string cause)
        {
            // The incident records the vehicle's current segment, or -1 when it has none.
            var inc = new TrafficIncident
            {
                Id = nextIncident++,
                Kind = kind,
                Position = position,
                Segment = car.Index < car.Path.Count && car.Path[car.Index].seg != null ? car.Path[car.Index].seg.id : -1,
                Cause = cause,
                Started = Time.time
            };
            incidents.Add(inc);
            return inc;
        }

        void Stop(Car car, TrafficIncident inc, CarState state)
        {
            // Stopping ties the vehicle to the incident and adds it to the incident's vehicle
            // list. ClearIncident, TowAway and WreckCount use that list later.
            car.State = state;
            car.StateTime = 0f;
            car.Speed = 0f;
            car.Incident = inc;
            inc.Vehicles.Add(car);
            if (car.OwnerId >= 0) inc.Owners.Add(car.OwnerId);
            // orange Warnblinker außen links und rechts vorn und hinten
            float hw = 0.8f;
            // The four hazard lamps sit at the vehicle's corners, 0.1 inside each end.
            float hl = car.Length * 0.5f - 0.1f;
            foreach ((float x, float z) in new[] { (-hw, hl), (hw, hl), (-hw, -hl), (hw, -hl) })
                car.Blinkers.Add(Lamp(car.Transform, new Vector3(x, 0.75f, z), 0.16f, new Color(1f, 0.55f, 0.05f)));
            // Placing again draws broken-down vehicles at the roadside offset right away.
            if (state == CarState.Panne || state == CarState.Unfall) Place(car);
        }

        bool TryCrash(Car a, Car b, float impact, string cause)
        {
            // Without a blocker there is no crash; the caller goes on braking.
            if (b == null) return false;
            // Without a clock the day stays 0, so after the first crash nextAccidentDay stays
            // ahead and no further crashes happen.
            double day = clock != null ? clock.ElapsedDays : 0;
            // Unfälle nur in Abständen; dazwischen bremst der Fahrer noch rechtzeitig
            if (day < nextAccidentDay) { a.Speed = Mathf.Min(a.Speed, b.Speed); a.Distracted = 0f; return false; }
            // Busier traffic brings crashes sooner. With 75 cars the density is clamped to 0.5,
            // and with weather factor 1 the next crash is allowed after 0.36 to 0.7 days.
            float density = Mathf.Clamp(CarCount / 150f, 0.5f, 2f);
            nextAccidentDay = day + UnityEngine.Random.Range(0.18f, 0.35f) / (QuaveLor.World.WeatherSystem.AccidentFactor * density);
            Crash(a, b, impact, cause);
            return true;
        }

        void Crash(Car a, Car b, float impact, string cause)
        {
            // Rear-end on the same segment: the follower is moved back to just behind the vehicle
            // it hit.
            if (!a.InJunction && !b.InJunction && a.Index < a.Path.Count && b.Index < b.Path.Count && a.Path[a.Index].seg == b.Path[b.Index].seg)
            {
                // Auffahrunfall: der Hintermann stoppt kurz hinter dem Stauende
                a.Distance = Mathf.Min(a.Distance, b.Distance - (a.Length + b.Length) * 0.5f - 0.15f);
                Place(a);
            }
            Vector3 pos = (a.Transform.position + b.Transform.position) * 0.5f;
            var inc = NewIncident(IncidentKind.Unfall, pos, a, cause);
            // Injuries by impact: above 14 gives 2 or 3, above 7 gives 1 or 2, otherwise 1 with a
            // 25 % chance.
            inc.Injured = impact > 14f ? UnityEngine.Random.Range(2, 4) : impact > 7f ? UnityEngine.Random.Range(1, 3) : (UnityEngine.Random.value < 0.25f ? 1 : 0);
            // Only impacts above 16 can start a fire, with a 50 % chance. Smoke appears from
            // impacts above 9.
            inc.Fire = impact > 16f && UnityEngine.Random.value < 0.5f;
            Stop(a, inc, CarState.Unfall);
            Stop(b, inc, CarState.Unfall);
            if (impact > 9f) Smoke(a.Transform, inc.Fire);
            IncidentOccurred?.Invoke(inc);
        }

        void Breakdown(Car car)
        {
            var inc = NewIncident(IncidentKind.Panne, car.Transform.position, car,
                UnityEngine.Random.value < 0.5f ? "Motorschaden" : (UnityEngine.Random.value < 0.5f ? "Reifenpanne" : "leerer Tank"));
            Stop(car, inc, CarState.Panne);
            IncidentOccurred?.Invoke(inc);
        }

        /// <summary>Vorfall beseitigen: beteiligte Autos und der Vorfall verschwinden.</summary>
        public void ClearIncident(TrafficIncident inc)
        {
            // The Cleared flag makes repeated calls do nothing. Each involved vehicle still in the
            // active list is despawned.
            if (inc == null || inc.Cleared) return;
            inc.Cleared = true;
            foreach (object o in inc.Vehicles)
            {
                if (o is Car car && cars.Contains(car)) Despawn(car);
            }
            incidents.Remove(inc);
        }

        /// <summary>Beteiligte Fahrzeuge an den Strassenrand schieben.</summary>
        public void PushAside(TrafficIncident inc)
        {
            // Turning the vehicles into the broken-down state moves them to the roadside in Place,
            // and lane followers then drive past.
            foreach (object vo in inc.Vehicles)
            {
                if (vo is Car car && cars.Contains(car))
                {
                    car.State = CarState.Panne;
                    Place(car);
                }
            }
        }

        /// <summary>Fahrzeuge, die noch am Vorfall stehen.</summary>
        public int WreckCount(TrafficIncident inc)
        {
            int n = 0;
            // Vehicles already towed or despawned are no longer in the active list and are not
            // counted.
            foreach (object o in inc.Vehicles) if (o is Car c && cars.Contains(c)) n++;
            return n;
        }

        /// <summary>Abschlepper nimmt ein Wrack vom Vorfall auf und bringt es ans Depot.</summary>
        public bool TowAway(TrafficIncident inc, Transform tow, GameObject towModel, Vector3 depot, int depotSegment, Action delivered = null)
        {
            Car towCar = null, wreck = null;
            // The tow vehicle must already be a driving vehicle in the list, and the incident must
            // still have a wreck.
            foreach (Car c in cars) if (c.Transform == tow) { towCar = c; break; }
            foreach (object o in inc.Vehicles) { if (o is Car c && cars.Contains(c)) { wreck = c; break; } }
            if (towCar == null || wreck == null || towCar.Index >= towCar.Path.Count) return false;
            // This is the id of the tow vehicle's current segment; it is used as the start segment
            // of the new trip to the depot.
            int node = towCar.Path[towCar.Index].seg.id;
            // A new trip with the tow model replaces the old vehicle. It is appended last, which
            // the next line relies on.
            if (!SpawnTrip(tow.position, node, depot, depotSegment, false, -1, delivered, towModel, 0f)) return false;
            Car t = cars[cars.Count - 1];
            t.Emergency = true;
            t.Caution = 1f;
            t.Speeding = 0.8f;
            LightBar(t, new Color(1f, 0.6f, 0.05f));
            // Despawning the old vehicle invokes its Arrived callback if it was a Special vehicle.
            Despawn(towCar);
            // The wreck leaves bookkeeping by hand instead of through Despawn, so its through,
            // truck and parking counts are corrected here.
            if (wreck.Through) { wreck.Through = false; throughCount--; }
            if (wreck.Truck && !wreck.Special) truckCount--;
            if (wreck.Spot != null)
            {
                if (wreck.State == CarState.Parkt) parkedAtSpot--;
                ParkingSystem.Instance?.Release(wreck.Spot);
                wreck.Spot = null;
            }
            cars.Remove(wreck);
            inc.Vehicles.Remove(wreck);
            wreck.Transform.SetParent(t.Transform, false);
            // The wreck rides on the tow vehicle, raised 0.45 and overlapping its tail by 0.7,
            // tilted 7 degrees.
            wreck.Transform.localPosition = new Vector3(0f, 0.45f, -(t.Length + wreck.Length) * 0.5f + 0.7f);
            wreck.Transform.localRotation = Quaternion.Euler(-7f, 0f, 0f);
            return true;
        }

        /// <summary>Einsatzfahrzeug mit Blaulicht zum Ziel; es bleibt dort eine Weile stehen.</summary>
        public bool SpawnService(Vector3 fromPos, int fromSegment, Vector3 toPos, int toSegment,
                                 GameObject model, Color light, float linger, Action arrived, Color? tint = null, Action<Transform> arrivedVehicle = null, Action<Transform> spawned = null)
        {
            if (model == null) return false;
            // The service vehicle is a normal Special trip, taken from the end of the list after
            // spawning.
            if (!SpawnTrip(fromPos, fromSegment, toPos, toSegment, false, -1, arrived, model, 0f))
                return false;
            Car car = cars[cars.Count - 1];
            if (spawned != null) spawned(car.Transform);
            if (tint.HasValue)
            {
                // Tinting uses a separate block and reads each renderer's existing block first, so
                // other properties it holds are kept.
                var block = new MaterialPropertyBlock();
                foreach (Renderer r in car.Transform.GetComponentsInChildren<Renderer>())
                {
                    r.GetPropertyBlock(block);
                    block.SetColor("_BaseColor", tint.Value);
                    r.SetPropertyBlock(block);
                }
            }
            car.Emergency = true;
            car.Caution = 1f;
            // A Linger above 0 makes the vehicle park at the roadside on arrival and stay for that
            // many seconds.
            car.Linger = linger;
            car.ArrivedVehicle = arrivedVehicle;
            // Stops 14 short of the destination point, never below zero.
            car.EndDistance = Mathf.Max(0f, car.EndDistance - 14f);
            LightBar(car, light);
            return true;
        }

        public bool SpawnTransit(Vector3 fromPos, int fromSegment, Vector3 toPos, int toSegment, GameObject model,
                                  float linger, Action arrived, Action<Transform> spawned, float maxLength, bool tram = false)
        {
            if (model == null) return false;
            if (!SpawnTrip(fromPos, fromSegment, toPos, toSegment, false, -1, arrived, model, maxLength)) return false;
            Car car = cars[cars.Count - 1];
            car.Tram = tram;
            car.Caution = 0.9f;
            car.Speeding = 0.95f;
            car.Linger = linger;
            // The Truck flag gives transit the truck speed cap. These are Special vehicles, so the
            // flag does not change truckCount.
            car.Truck = true;   // Schiene und Bus fahren langsamer
            // Transit vehicles parked at stops still block following traffic.
            car.Transit = true;
            if (spawned != null) spawned(car.Transform);
            return true;
        }

        /// <summary>Rundumleuchte oben auf ein Einsatzfahrzeug.</summary>
        void LightBar(Car car, Color light)
        {
            float top = 0f;
            // The bar sits just above the highest renderer, measured from the vehicle's pivot.
            foreach (Renderer r in car.Transform.GetComponentsInChildren<Renderer>())
                top = Mathf.Max(top, r.bounds.max.y - car.Transform.position.y);
            car.Blinkers.Add(Lamp(car.Transform, new Vector3(-0.35f, top + 0.08f, 0.2f), 0.22f, light));
            car.Blinkers.Add(Lamp(car.Transform, new Vector3(0.35f, top + 0.08f, 0.2f), 0.22f, light));
        }

        /// <summary>
        /// One unlit material per lamp colour, shared by all lamps of that colour.
        /// </summary>
        static readonly Dictionary<Color, Material> lightMaterials = new Dictionary<Color, Material>();

        Renderer Lamp(Transform parent, Vector3 local, float size, Color color)
        {
            // Recreates the material if the cached one was destroyed. The colour is boosted by 2.5
            // for a glowing look.
            if (!lightMaterials.TryGetValue(color, out Material mat) || mat == null)
            {
                mat = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                mat.SetColor("_BaseColor", color * 2.5f);
                lightMaterials[color] = mat;
            }
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // Layer 2 is Unity's built-in Ignore Raycast layer. The collider is removed right
            // away.
            DestroyImmediate(go.GetComponent<Collider>());
            go.name = "Licht";
            go.layer = 2;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            go.transform.localScale = new Vector3(size, size * 0.5f, size);
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            return r;
        }

        void UpdateBlinkers()
        {
            // Toggles at 2.2 cycles per second. With reduced flashing, every lamp stays on.
            bool reduce = GameSettings.Data.reduceFlashing;
            // show is true during the first half of each cycle.
            bool show = reduce || Mathf.Repeat(Time.time * 2.2f, 1f) < 0.5f;
            foreach (Car car in cars)
                for (int i = 0; i < car.Blinkers.Count; i++)
                    if (car.Blinkers[i] != null)
                        // im Vermindert-Modus bleiben Blinker und Licht dauerhaft an
                        car.Blinkers[i].enabled = car.Emergency && !reduce ? (i % 2 == 0) == show : show;
        }

        /// <summary>Rauch oder Flammen an einem Fahrzeugwrack.</summary>
        void Smoke(Transform parent, bool fire)
        {
            // The name lets Despawn find and remove this effect.
            var go = new GameObject(fire ? "Brand" : "Rauch");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 1.0f, 1.0f);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startLifetime = 4f;
            main.startSpeed = 1.2f;
            main.startSize = fire ? 2.6f : 1.6f;
            main.startColor = fire ? new Color(0.15f, 0.13f, 0.12f, 0.8f) : new Color(0.5f, 0.5f, 0.5f, 0.45f);
            main.gravityModifier = -0.05f;
            // World-space particles leave a trail behind a moving wreck instead of following it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var em = ps.emission;
            em.rateOverTime = fire ? 14f : 6f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 12f;
            shape.radius = 0.4f;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Particles grow from half to 2.5 times their start size and fade out over their
            // lifetime.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.5f, 1f, 2.5f));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            // The soft round particle texture is built once and shared: alpha is the squared
            // linear falloff from the centre of a 32 × 32 image.
            if (smokeMaterial == null)
            {
                smokeMaterial = new Material(Shader.Find("Sprites/Default"));
                var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        float d = Mathf.Clamp01(1 - Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f);
                        tex.SetPixel(x, y, new Color(1, 1, 1, d * d));
                    }
                tex.Apply();
                smokeMaterial.mainTexture = tex;
            }
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = smokeMaterial;
            // A fire adds a large orange lamp named so Despawn also removes it.
            if (fire) Lamp(parent, new Vector3(0f, 0.9f, 1.2f), 0.9f, new Color(1f, 0.45f, 0.05f)).name = "Flammen";
        }

        /// <summary>Positioniert das Fahrzeug: auf seiner Fahrspur, in der Kreuzung oder am Strassenrand.</summary>
        void Place(Car car)
        {
            Vector3 pos, tangent;
            if (car.InJunction)
            {
                // Evaluates the quadratic curve and its derivative at the clamped progress.
                float t = Mathf.Clamp01(car.JunctionT);
                float u = 1f - t;
                pos = u * u * car.JFrom + 2f * u * t * car.JControl + t * t * car.JTo;
                tangent = 2f * u * (car.JControl - car.JFrom) + 2f * t * (car.JTo - car.JControl);
            }
            else
            {
                var (seg, fwd) = car.Path[car.Index];
                float offset = CurrentLane(car, seg);
                // Broken-down vehicles and parked emergency vehicles are moved 2.2 further out to
                // the roadside.
                if (car.State == CarState.Panne || (car.State == CarState.Parkt && car.Emergency)) offset += 2.2f; // am Strassenrand
                pos = LaneMath.Point(graph, seg, fwd, car.Distance, offset, out tangent);
                // The heading comes from a point 1.5 further along, which follows curves and
                // slopes.
                Vector3 ahead = LaneMath.Point(graph, seg, fwd, car.Distance + 1.5f, offset, out _);
                tangent = ahead - pos;
            }
            // Neigung des Fahrzeugs begrenzen
            tangent.y = Mathf.Clamp(tangent.y, -0.3f * tangent.magnitude, 0.3f * tangent.magnitude);
            // When the heading is almost zero, the current facing is kept, so LookRotation never
            // gets a zero vector.
            if (tangent.sqrMagnitude < 0.01f) tangent = car.Transform.forward;
            car.Transform.SetPositionAndRotation(pos, Quaternion.LookRotation(tangent.normalized));
        }

        /// <summary>Scheinwerfer, Schlussleuchten und Lichtkegel am Fahrzeugmodell.</summary>
        private static void AddHeadlights(GameObject go, Bounds worldBounds)
        {
            // The lamp and light cone materials are created once and shared. UpdateHeadlights
            // later changes their colours for all vehicles at once.
            if (headMat == null)
            {
                var sh = Shader.Find("Universal Render Pipeline/Unlit");
                headMat = new Material(sh);
                tailMat = new Material(sh);
                beamMat = new Material(Shader.Find("Sprites/Default")) { renderQueue = 3002 };
                var tex = new Texture2D(32, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        // Cone texture: brightness fades along the length, the width widens from
                        // 35 % to the full texture, and a smooth ramp fades in the first sixth.
                        float len = y / 63f;
                        float across = Mathf.Abs(x / 31f - 0.5f) * 2f;
                        float v = (1f - len) * Mathf.Clamp01(1f - across / Mathf.Lerp(0.35f, 1f, len))
                            * Mathf.SmoothStep(0f, 1f, len * 6f);
                        tex.SetPixel(x, y, new Color(1f, 0.97f, 0.85f, v));
                    }
                tex.Apply();
                beamMat.mainTexture = tex;
            }
            // The longer horizontal side of the bounds is taken as the driving axis, whatever the
            // model's orientation.
            float lengthAxis = Mathf.Max(worldBounds.size.x, worldBounds.size.z);
            float widthAxis = Mathf.Min(worldBounds.size.x, worldBounds.size.z);
            // Lamps sit at 35 % of the model's height above its lowest point, relative to the
            // pivot.
            float lampY = worldBounds.min.y - go.transform.position.y + worldBounds.size.y * 0.35f;
            var lights = new GameObject("Fahrlicht").transform;
            lights.SetParent(go.transform, false);
            foreach (float side in new[] { -1f, 1f })
            {
                var h = Part(lights, PrimitiveType.Cube, new Vector3(side * (widthAxis * 0.5f - 0.32f), lampY,
                          lengthAxis * 0.5f), new Vector3(0.28f, 0.12f, 0.04f), headMat);
                h.layer = 2;
                var tl = Part(lights, PrimitiveType.Cube, new Vector3(side * (widthAxis * 0.5f - 0.3f), lampY + 0.05f,
                          -lengthAxis * 0.5f), new Vector3(0.26f, 0.1f, 0.04f), tailMat);
                tl.layer = 2;
            }
            var beam = GameObject.CreatePrimitive(PrimitiveType.Quad);
            DestroyImmediate(beam.GetComponent<Collider>());
            beam.name = "Lichtkegel";
            beam.layer = 2;
            beam.transform.SetParent(lights, false);
            // The cone lies flat 0.08 above the ground, starting at the front and reaching 14
            // ahead.
            beam.transform.localPosition = new Vector3(0f, 0.08f, lengthAxis * 0.5f + 7f);
            beam.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            beam.transform.localScale = new Vector3(widthAxis * 2.2f, 14f, 1f);
            var r = beam.GetComponent<Renderer>();
            r.sharedMaterial = beamMat;
            r.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>Stärke von Scheinwerfern, Rücklichtern und Lichtkegeln über den Tag:
        /// tags deutlich schwächer.</summary>
        private static void UpdateHeadlights()
        {
            // Nothing is updated until some vehicle has built the shared materials.
            if (headMat == null) return;
            // Light strength ramps smoothly from 0 to 1 as the night value goes from 0.3 to 0.7.
            // The cones fade out fully by day.
            float n = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.7f, QuaveLor.World.DayNightCycle.Night));
            headMat.SetColor("_BaseColor", Color.Lerp(new Color(0.75f, 0.75f, 0.72f), new Color(1f, 0.98f, 0.9f) * 3f, n));
            tailMat.SetColor("_BaseColor", Color.Lerp(new Color(0.35f, 0.05f, 0.05f), new Color(1f, 0.08f, 0.05f) * 2.2f, n));
            beamMat.color = new Color(1f, 1f, 1f, 0.45f * n);
        }

        /// <summary>Kinematischer Kasten-Kollider um die sichtbaren Teile des Modells.</summary>
        private static void AddBody(GameObject go, Bounds worldBounds)
        {
            var bc = go.AddComponent<BoxCollider>();
            bc.center = go.transform.InverseTransformPoint(worldBounds.center);
            // Box sized with the shorter horizontal side as width and the longer as length,
            // matching the driving axis.
            bc.size = new Vector3(Mathf.Min(worldBounds.size.x, worldBounds.size.z), worldBounds.size.y, Mathf.Max(worldBounds.size.x, worldBounds.size.z));
            var rb = go.AddComponent<Rigidbody>();
            // Kinematic, so the body is moved only by script but can still trigger contacts.
            rb.isKinematic = true;
            rb.interpolation = RigidbodyInterpolation.None;
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = 2;
        }

        /// <summary>Fahrzeugtyp am Modellnamen ablesen (Limousine, SUV, Kombi, Van,
        /// Kleinwagen; sonst Mittelklasse) und Beschleunigung, Umsicht, Reaktion und Tempofreude
        /// würfeln.</summary>
        void InitDriver(Car car, string model)
        {
            // Matching goes in order and the first match wins; names that match nothing keep
            // factor 1 and acceleration 3.6.
            model = model ?? "";
            float factor = 1f, accel = 3.6f;
            if (model.Contains("Luxury")) { factor = 1.25f; accel = 4.8f; }
            else if (model.Contains("Sedan") || model.Contains("Taxi")) { factor = 1.1f; accel = 4.0f; }
            else if (model.Contains("SUV") || model.Contains("Crossover")) { factor = 1.05f; accel = 3.8f; }
            else if (model.Contains("Hybrid") || model.Contains("Hatchback") || model.Contains("Compact")) { factor = 0.97f; accel = 3.4f; }
            else if (model.Contains("Station")) { factor = 1.0f; accel = 3.4f; }
            else if (model.Contains("Van") || model.Contains("Minivan") || model.Contains("PickUp")) { factor = 0.90f; accel = 3.0f; }
            // A truck flag overrides any model match.
            if (car.Truck) { factor = 0.62f; accel = 1.6f; }
            car.TypeFactor = factor;
            car.Accel = accel;
            // The average of two random values gives caution a peak near 0.5. Speeding then runs
            // from 1.18 for careless drivers down to 0.93 for cautious ones.
            car.Caution = Mathf.Clamp01((UnityEngine.Random.value + UnityEngine.Random.value) * 0.5f);
            car.Speeding = Mathf.Lerp(1.18f, 0.93f, car.Caution);
            car.Reaction = Mathf.Lerp(0.4f, 1.4f, UnityEngine.Random.value);
            car.Distracted = 0f;
            // Resets the state fields, so a pooled vehicle starts clean.
            car.State = CarState.Fahrt;
            car.Incident = null;
            car.Emergency = false;
            car.Linger = 0f;
            car.OwnerId = -1;
            car.JunctionNode = -1;
        }

        /// <summary>Modellgröße der sichtbaren Teile (inklusive skinniertem Wagenkasten des Pack-Modells).</summary>
        static Bounds VisibleBounds(Renderer[] renderers)
        {
            // first means a bounds value has been taken. With no renderers the result is an empty
            // bounds at the origin.
            bool first = false;
            Bounds b = new Bounds();
            var copy = new Mesh();
            foreach (Renderer r in renderers)
            {
                Bounds bb;
                var sk = r as SkinnedMeshRenderer;
                if (sk != null && sk.sharedMesh != null)
                {
                    // Skinned meshes are baked into a scratch mesh, and its eight box corners are
                    // moved into world space. This captures the posed size that renderer bounds
                    // can miss.
                    sk.BakeMesh(copy, false);
                    Bounds mb = copy.bounds;
                    bb = new Bounds(sk.transform.TransformPoint(mb.center), Vector3.zero);
                    for (int i = 0; i < 8; i++)
                        bb.Encapsulate(sk.transform.TransformPoint(mb.center + Vector3.Scale(mb.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                }
                else bb = r.bounds;
                if (!first) { b = bb; first = true; }
                else b.Encapsulate(bb);
            }
            // The single scratch mesh is reused for every renderer and destroyed at the end.
            UnityEngine.Object.Destroy(copy);
            return b;
        }

        Car CreateCar()
        {
            // A share of new pooled cars become motorbikes, when motorbike models exist.
            if (motorbikeModels != null && motorbikeModels.Length > 0 && UnityEngine.Random.value < motorbikeShare)
            {
                var rider = Model("Motorrad", motorbikeModels, 2.0f, 2.4f, motorbikePoses, -1);
                return new Car { Transform = rider.transform, Tintable = false, Length = lastModelLength };
            }
            if (carModels != null && carModels.Length > 0)
            {
                var prefab = Model("Auto", carModels, 3.8f, 5.2f, null, -1);
                // The first child's name is kept so InitDriver can set the type factor on each
                // reuse.
                return new Car { Transform = prefab.transform, Tintable = false, Length = lastModelLength, ModelName = prefab.transform.GetChild(0).name };
            }
            var go = new GameObject("Auto");
            go.transform.SetParent(root, false);
            // Primitive fallback: a body of random length, a cabin (taller for the 15 % sedan
            // variant), four wheels and lamps. It is built inactive.
            float len = UnityEngine.Random.Range(3.9f, 4.8f);
            bool sedan = UnityEngine.Random.value < 0.15f;
            Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 0.6f, 0f), new Vector3(1.8f, 0.7f, len), paint);
            Part(go.transform, PrimitiveType.Cube, new Vector3(0f, sedan ? 1.35f : 1.18f, sedan ? -0.1f : -0.25f), new Vector3(1.62f, sedan ? 0.95f : 0.55f, sedan ? len * 0.85f : len * 0.52f), glass);
            foreach (float x in new[] { -0.82f, 0.82f })
            {
                foreach (float z in new[] { -len * 0.32f, len * 0.32f })
                    Part(go.transform, PrimitiveType.Cylinder, new Vector3(x, 0.33f, z), new Vector3(0.66f, 0.12f, 0.66f), tire).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            }
            foreach (float x in new[] { -0.6f, 0.6f })
            {
                Part(go.transform, PrimitiveType.Cube, new Vector3(x, 0.68f, len * 0.5f), new Vector3(0.38f, 0.14f, 0.05f), headlight);
                Part(go.transform, PrimitiveType.Cube, new Vector3(x, 0.72f, -len * 0.5f), new Vector3(0.36f, 0.12f, 0.05f), taillight);
            }
            go.SetActive(false);
            return new Car { Transform = go.transform };
        }

        Car CreateTruck()
        {
            if (truckModels != null && truckModels.Length > 0)
            {
                // Truck models are sized between 7 and 10 long.
                var prefab = Model("Lastwagen", truckModels, 7f, 10f, null, -1);
                return new Car { Transform = prefab.transform, Truck = true, Tintable = false, Length = lastModelLength };
            }
            // Zugmaschine + Auflieger
            var go = new GameObject("Lastwagen");
            go.transform.SetParent(root, false);
            var cab = Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 1.35f, 3f), new Vector3(2.3f, 2.2f, 1.9f), paint);
            // The primitive tractor's cab gets a random colour from the shared block when it is
            // built.
            block.SetColor("_BaseColor", Colors[UnityEngine.Random.Range(0, Colors.Length)]);
            cab.GetComponent<Renderer>().SetPropertyBlock(block);
            Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 1.75f, 3.96f), new Vector3(2.1f, 0.9f, 0.05f), glass);
            Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 1.95f, -0.9f), new Vector3(2.45f, 2.8f, 6.2f), cargoBox != null ? cargoBox : paint);
            Part(go.transform, PrimitiveType.Cube, new Vector3(0f, 0.55f, 0.6f), new Vector3(1.2f, 0.3f, 7.6f), tire);
            foreach (float x in new[] { -1.05f, 1.05f })
            {
                foreach (float z in new[] { 3.1f, -1.8f, -3.0f })
                    Part(go.transform, PrimitiveType.Cylinder, new Vector3(x, 0.5f, z), new Vector3(1f, 0.16f, 1f), tire).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            }
            foreach (float x in new[] { -0.8f, 0.8f })
            {
                Part(go.transform, PrimitiveType.Cube, new Vector3(x, 0.85f, 3.97f), new Vector3(0.4f, 0.2f, 0.05f), headlight);
                Part(go.transform, PrimitiveType.Cube, new Vector3(x, 0.8f, -4.02f), new Vector3(0.35f, 0.2f, 0.05f), taillight);
            }
            go.SetActive(false);
            return new Car { Transform = go.transform, Truck = true };
        }

        static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            // Primitive parts lose their colliders and only render with the given material.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }
    }
}
