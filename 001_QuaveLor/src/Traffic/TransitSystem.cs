/*
 * Runs the city's public transport. It keeps lists of stops and lines, builds their scenery (stop
 * shelters, tram rails and overhead wires, and viaduct meshes through a RailNetwork created on
 * first use), and moves vehicles with one coroutine per vehicle. Every change to a line's stops
 * passes through RebuildLine, which tears down the old runners and track, rebuilds geometry and
 * the PlannedOffset timetable, then starts fresh runners. Departures are paced by TakeSlot, which
 * hands out terminal slots one Interval apart, and arrivals are scored by Punctual. TryRide adds
 * waiting passengers and fares, which Board later removes, while SyncStations keeps station stops
 * matched to buildings and Capture/Restore convert everything to and from the nested State
 * classes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.Utilities;
using QuaveLor.Building;
using QuaveLor.Politics;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuaveLor.Traffic
{
    /// <summary>
    /// Public transport: stops, named lines on real streets or elevated track, buses and trams driving
    /// in the generic traffic, a simulated subway and trains running between stations.
    /// Citizens walk to a stop within reach and pay a fare. Headways fall out of round trip time and fleet size.
    /// </summary>
    public class TransitSystem : MonoBehaviour
    {
        /// <summary>Deck height of the rail viaduct above ground.</summary>
        public const float TrackHeight = 7f;

        /// <summary>
        /// Every per-mode table has five entries indexed by (int)TransitMode; entries 0 and 1 are
        /// the street modes, which SyncStations and TryRide tell apart with the tests (int)Mode
        /// &lt; 2 and &gt;= 2.
        /// </summary>
        public static readonly string[] ModeNames = { "Bus", "Tram", "U-Bahn", "S-Bahn", "Zug" };
        /// <summary>
        /// Base fare per ride. TryRide charges it in full 60% of the time and at half otherwise,
        /// scaled by the "fahrgeld" law factor and rounded; at factor 1 a bus gives 2 at full fare
        /// (1.8) or 1 at half fare (0.9).
        /// </summary>
        static readonly float[] Fare = { 1.8f, 2.0f, 2.6f, 3.0f, 6.0f };
        /// <summary>
        /// Monthly cost of one vehicle, multiplied by each line's Vehicles count in MonthlyUpkeep.
        /// </summary>
        static readonly int[] UpkeepPerVehicle = { 450, 900, 2600, 2200, 3800 };
        /// <summary>
        /// Most passengers a single Board call takes from a stop; anyone beyond this keeps waiting
        /// for the next vehicle.
        /// </summary>
        static readonly int[] Capacity = { 60, 160, 600, 500, 400 };
        /// <summary>
        /// Walking reach in metres. NearestOnLine accepts a stop only if its flat distance is
        /// strictly below this value, so rail stations draw riders from farther away than bus
        /// stops.
        /// </summary>
        static readonly float[] WalkRadius = { 380f, 420f, 650f, 750f, 900f };
        /// <summary>
        /// Line colors, chosen in CreateLine by line id so that ids 1 to 8 get distinct colors and
        /// id 9 starts over at the first.
        /// </summary>
        static readonly Color[] Palette =
        {
            new Color(0.9f, 0.25f, 0.2f), new Color(0.2f, 0.55f, 0.95f), new Color(0.2f, 0.7f, 0.35f),
            new Color(0.95f, 0.65f, 0.1f), new Color(0.6f, 0.3f, 0.85f), new Color(0.1f, 0.7f, 0.75f),
            new Color(0.9f, 0.4f, 0.65f), new Color(0.5f, 0.35f, 0.2f)
        };

        /// <summary>
        /// Scene references: traffic is needed to spawn buses and trams, graph for placing road
        /// stops and laying tram rails, clock for night service and the daily rider reset, and
        /// people for the waiting figures; each is null-checked where it is used.
        /// </summary>
        [SerializeField] TrafficSystem traffic;
        [SerializeField] RoadGraph graph;
        [SerializeField] GameClock clock;
        [SerializeField] CharacterLibrary people;
        [SerializeField] GameObject[] busModels;
        [SerializeField] Material concrete, metal, glass, signMaterial;
        /// <summary>
        /// Default piece that BuildTrackPieces stretches along a path; when it is missing or has no
        /// readable meshes, BuildViaductMesh falls back to plain rail strips.
        /// </summary>
        [Tooltip("Gleisstück mit Schwellen (Railroad-Paket); wird entlang der Strecken aneinandergereiht")]
        [SerializeField] GameObject trackPiece;
        /// <summary>
        /// Used only when BuildViaductMesh is called with freight set; if it is unassigned,
        /// BuildTrackPieces falls back to trackPiece.
        /// </summary>
        [Tooltip("Gleisstück mit Holzschwellen (Railroad-Paket) für Güterstrecken")]
        [SerializeField] GameObject freightTrackPiece;
        [Tooltip("Lichtsignal (Railroad-Paket) für die Blocksignale an den Bahnhöfen")]
        [SerializeField] GameObject signalPrefab;
        /// <summary>
        /// Exposes the signal prefab to other classes in the assembly; this class never
        /// instantiates it itself.
        /// </summary>
        internal GameObject SignalPrefab => signalPrefab;

        /// <summary>
        /// Holds both street stops, which carry a road segment and their own shelter View, and
        /// station stops, which are tied to a PlacedBuilding through Station and have no View.
        /// </summary>
        readonly List<TransitStop> stops = new List<TransitStop>();
        readonly List<TransitLine> lines = new List<TransitLine>();
        /// <summary>
        /// Ids only count upwards; Restore keeps the larger of the saved and current counters, so
        /// restored and new objects never share an id.
        /// </summary>
        int nextStopId = 1, nextLineId = 1;
        /// <summary>
        /// A single material created in Awake and shared by bus signs, tram bodies and train cars;
        /// each renderer gets its color from a MaterialPropertyBlock, so no per-vehicle material
        /// copies are made.
        /// </summary>
        Material bodyMaterial;
        /// <summary>
        /// Stays null until the Rail property is first read. Code that reads this field directly
        /// (Update, RemoveLine, StopRunners) treats null as meaning no rail line has been built
        /// yet.
        /// </summary>
        RailNetwork rail;
        /// <summary>
        /// Found lazily by Update. Until it is found, RunTrain drives S-Bahn trains at full speed,
        /// with no power limit.
        /// </summary>
        UtilityNetwork utilities;

        public static TransitSystem Instance { get; private set; }
        /// <summary>
        /// Creates the rail network on first access from the concrete and metal materials, so a
        /// city with no rail lines never builds one.
        /// </summary>
        RailNetwork Rail => rail ??= new RailNetwork(this, concrete, metal);
        /// <summary>
        /// Reports zero until the rail network exists, which avoids creating it just to read a
        /// count.
        /// </summary>
        public int Switches => rail != null ? rail.SwitchCount : 0;

        void Update()
        {
            // Block signals are refreshed every frame, but only once a rail network exists.
            rail?.UpdateSignals();
            // Searches only every 120th frame (about every two seconds at 60 fps) and stops
            // searching once a network has been found.
            if (utilities == null && Time.frameCount % 120 == 0)
                utilities = FindAnyObjectByType<UtilityNetwork>();
        }

        /// <summary>Mesh helper for the rail network.</summary>
        internal void MeshPart(Transform parent, string name, List<Vector3> v, List<int> t) =>
            MeshObject(parent, name, v, t, metal);

        public IReadOnlyList<TransitStop> Stops => stops;
        public IReadOnlyList<TransitLine> Lines => lines;
        /// <summary>
        /// Lets callers holding a line reference check whether RemoveLine or Restore has discarded
        /// it.
        /// </summary>
        public bool HasLine(TransitLine line) => lines.Contains(line);
        /// <summary>
        /// SBahn and Zug run as shuttling trains on the viaduct; Bus, Tram and UBahn run round a
        /// closed loop of stops.
        /// </summary>
        static bool IsRail(TransitMode m) => m == TransitMode.SBahn || m == TransitMode.Zug;

        /// <summary>Headway in seconds: a set takt when chosen, else round trip spread over the fleet; with night service the interval doubles between 22 and 5 o'clock.</summary>
        public float Interval(TransitLine line)
        {
            // A positive Takt overrides the computed value. Zero, which SetTakt also stores for
            // negative input, means the headway follows from round trip time and fleet size.
            float baseTakt = line.Takt > 0 ? line.Takt : Headway(line);
            // Without a clock the hour is taken as noon, so night service never doubles the
            // interval.
            float hour = clock != null ? clock.TimeOfDay : 12f;
            // Example: a 300 s takt at 23:00 on a line with NightService becomes 600 s, and it
            // returns to 300 s at 5:00.
            if (line.NightService && (hour >= 22f || hour < 5f)) baseTakt *= 2f;
            // Floors every interval at ten seconds, which also keeps Arrival's catch-up loop from
            // running forever.
            return Mathf.Max(10f, baseTakt);
        }

        /// <summary>Round trip time: back to the first stop (street and subway) or there and back (rail), with dwell at every stop.</summary>
        public float RoundTrip(TransitLine line) => Headway(line) * Mathf.Max(1, line.Vehicles);

        /// <summary>Fleet needed for a takt: round trip divided by the takt (at least 1).</summary>
        public int VehiclesFor(TransitLine line, float takt) =>
            takt > 0f ? Mathf.Max(1, Mathf.CeilToInt(RoundTrip(line) / takt)) : line.Vehicles;

        /// <summary>
        /// Computes the full round trip (track length divided by mode speed, plus one dwell per
        /// stop) and divides it by the fleet. Example: a bus loop of three stops 400 m apart in a
        /// row runs 800 m out plus 800 m back to the first stop, giving 1600/8 = 200 s plus 3×9 =
        /// 27 s, so 227 s; with three buses that is about 76 s between buses.
        /// </summary>
        public float Headway(TransitLine line)
        {
            bool rail = line.Mode == TransitMode.SBahn || line.Mode == TransitMode.Zug;
            float distance = 0f;
            // Sums the legs between consecutive stops. At least one stop is required, because the
            // closing leg reads Stops[^1].
            for (int i = 0; i < line.Stops.Count - 1; i++)
                distance += Vector3.Distance(line.Stops[i].Position, line.Stops[i + 1].Position);
            // Rail lines run out and back, so their length is doubled; loop lines add the leg from
            // the last stop back to the first instead.
            distance = rail ? distance * 2f : distance + Vector3.Distance(line.Stops[^1].Position, line.Stops[0].Position);
            // Cruise speeds in m/s and dwell seconds per mode, used only for this headway
            // estimate; PlanTimetable has its own tables.
            var speed = new[] { 8f, 9f, 18f, 16f, 22f };
            var dwell = new[] { 9f, 9f, 6f, 12f, 18f };
            // Example for rail: an S-Bahn with stations at 0, 1000 and 2000 m has 4000 m of track,
            // giving 4000/16 = 250 s plus 3×12 = 36 s, so 286 s; with two trains the headway is
            // 143 s.
            return (distance / speed[(int)line.Mode] + dwell[(int)line.Mode] * line.Stops.Count) / Mathf.Max(1, line.Vehicles);
        }

        /// <summary>Total number of people waiting on a line's stops (for the status row).</summary>
        public int WaitingOn(TransitLine line)
        {
            int n = 0;
            // Sums Waiting over the line's stops; a stop shared by two lines is counted in each of
            // them.
            foreach (var s in line.Stops) n += s.Waiting;
            return n;
        }

        /// <summary>
        /// Changed fires after any structural edit so that views can refresh; Message carries
        /// announcements meant for the player.
        /// </summary>
        public event Action Changed;
        public event Action<string> Message;
        /// <summary>
        /// Added to by TryRide and cleared only by ResetMonth.
        /// </summary>
        public int MonthFares { get; private set; }
        /// <summary>
        /// Computed on every read from the current fleet sizes, so a change in vehicle count shows
        /// up at once.
        /// </summary>
        public int MonthlyUpkeep
        {
            get
            {
                int sum = 0;
                foreach (var line in lines) sum += line.Vehicles * UpkeepPerVehicle[(int)line.Mode];
                // The research factor scales the whole sum, not only buses. Example: 3 buses and 2
                // trams give 3×450 + 2×900 = 3150; with a factor of 0.8 the result is 2520.
                return Mathf.RoundToInt(sum * ResearchSystem.Factor("elektrobusse"));
            }
        }

        public int RidersToday
        {
            get
            {
                int sum = 0;
                // Each line's RidersToday is cleared by OnDay at the start of every game day.
                foreach (var line in lines) sum += line.RidersToday;
                return sum;
            }
        }

        void Awake()
        {
            // Whichever instance runs Awake last becomes the static Instance.
            Instance = this;
            // The shader is looked up by name, so this needs the Universal Render Pipeline Lit
            // shader to be included in the build.
            bodyMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Fahrzeuglack" };
            bodyMaterial.SetFloat("_Smoothness", 0.55f);
        }

        void OnEnable()
        {
            // Paired with the removal in OnDisable, so a disabled system neither resets riders nor
            // reacts to building changes.
            if (clock != null) clock.DayPassed += OnDay;
            // CityStats.Changed is static; this subscription makes every city change re-run
            // SyncStations.
            CityStats.Changed += SyncStations;
        }

        void OnDisable()
        {
            if (clock != null) clock.DayPassed -= OnDay;
            CityStats.Changed -= SyncStations;
        }

        /// <summary>
        /// Matches station buildings already standing when the scene starts, before any CityStats
        /// change arrives.
        /// </summary>
        void Start() => SyncStations();

        void OnDay()
        {
            // Only the daily counters reset here; the monthly ones wait for ResetMonth.
            foreach (var line in lines) line.RidersToday = 0;
        }

        /// <summary>
        /// Clears the monthly fare, rider and punctuality totals, including the counts behind
        /// AverageDelay that NextDepartures shows.
        /// </summary>
        public void ResetMonth()
        {
            MonthFares = 0;
            foreach (var line in lines)
            {
                line.RidersMonth = 0;
                line.FaresMonth = 0;
                line.OnTime = line.Late = 0;
                line.DelaySum = 0;
            }
        }

        /// <summary>Station buildings (U-Bahn, S-Bahn, Bahnhof) become stops of their mode.</summary>
        public static TransitMode? StationMode(BuildingDefinition def)
        {
            // Returns null for a missing definition and for any role that is not a station, which
            // callers treat as meaning the building is not a stop.
            if (def == null) return null;
            return def.Role switch
            {
                BuildingRole.UBahnStation => TransitMode.UBahn,
                BuildingRole.SBahnStation => TransitMode.SBahn,
                BuildingRole.Bahnhof => TransitMode.Zug,
                _ => null
            };
        }

        /// <summary>
        /// Works in three passes: it moves station stops to their buildings, adds a stop for every
        /// finished station building that lacks one, then removes station stops whose building is
        /// gone. Changed fires once at the end, and only if a stop was added or removed.
        /// </summary>
        void SyncStations()
        {
            bool changed = false;
            foreach (var stop in stops)
            {
                // Keeps station stop positions current in case their building has moved.
                if (stop.Station != null) stop.Position = stop.Station.transform.position;
            }
            foreach (var b in CityStats.Buildings)
            {
                // Buildings still under construction are skipped; they get their stop on a later
                // CityStats change after they are complete.
                if (b == null || !b.IsComplete) continue;
                var mode = StationMode(b.Definition);
                // Ensures each building gets at most one stop.
                if (mode == null || stops.Exists(s => s.Station == b)) continue;
                var stop = new TransitStop
                {
                    Id = nextStopId++, Mode = mode.Value, Station = b,
                    Position = b.transform.position,
                    Name = StopName(b.transform.position, mode.Value)
                };
                stops.Add(stop);
                changed = true;
            }
            // Runs backwards because RemoveStop takes the element out of stops during the loop.
            for (int i = stops.Count - 1; i >= 0; i--)
            {
                var s = stops[i];
                // street stops have no station; U/S/Bahnhof stops vanish with their building
                if ((int)s.Mode < 2 || s.Station != null) continue;
                RemoveStop(s);
                changed = true;
            }
            // Listeners hear about a sync only when it actually added or removed a stop.
            if (changed) Changed?.Invoke();
        }

        /// <summary>
        /// Picks a name from the stop count and the x coordinate, so names are repeatable but not
        /// unique. The mode adds a prefix ("U ", "S ") or a suffix (" Bahnhof").
        /// </summary>
        string StopName(Vector3 p, TransitMode mode)
        {
            var prefix = new[] { "", "", "U ", "S ", "" };
            var suffix = new[] { "", "", "", "", " Bahnhof" };
            int n = stops.Count + 1;
            string[] names = { "Markt", "Rathaus", "Am Park", "Lindenstraße", "Schulzentrum", "Hauptplatz", "Kirchgasse", "Am Hafen", "Nordring", "Südtor", "Gartenweg", "Neustadt", "Altstadt", "Bergblick", "Seeufer", "Industriepark" };
            // Example: the first stop (n = 1) at x = 123.7 gives 7 + 123 = 130, and 130 % 16 = 2,
            // so "Am Park". At x = -50 the sum -43 % 16 is -11 in C#; the extra + Length and
            // second modulo turn that into 5, giving "Hauptplatz".
            return prefix[(int)mode] + names[((n * 7 + (int)p.x) % names.Length + names.Length) % names.Length] + suffix[(int)mode];
        }

        /// <summary>Places a stop at the edge of the nearest road on the clicked side; an existing stop of the mode within 15m is reused.</summary>
        public TransitStop AddRoadStop(TransitMode mode, Vector3 click)
        {
            // Road stops need the road graph; without it, or without a segment found near the
            // click, the method returns null.
            if (graph == null) return null;
            // Looks for a road segment near the click (search distance 12) and returns its curve
            // parameter t at the closest point.
            int seg = graph.FindSegment(click, 12f, out float t, out _);
            if (seg < 0) return null;
            var s = graph.Segment(seg);
            var curve = graph.CurveOf(s);
            var center = curve.PointFlat(t);
            // Crossing up with the flat tangent gives the horizontal direction to the right of the
            // curve's direction of travel.
            var tangent = Vector3.Cross(Vector3.up, curve.TangentFlat(t));
            var normal = tangent.normalized;
            // The sign of the click's offset along that normal decides which side of the road the
            // stop goes on.
            float side = Vector3.Dot(RoadCurve.Flat(click) - center, normal) >= 0 ? 1f : -1f;
            // Moves the stop from the centre line to just inside the sidewalk. Example: a 12 m
            // road with a 3 m sidewalk gives 6 - 1.5 = 4.5 m; a segment with no type uses 3 m.
            float offset = s.type != null ? s.type.width * 0.5f - Mathf.Max(0.6f, s.type.sidewalkWidth * 0.5f) : 3f;
            var pos = center + normal * side * offset;
            // Sits the stop 0.45 m above the terrain height at its final position.
            pos.y = RoadCurve.Ground(pos) + 0.3f + 0.15f;
            foreach (var existing in stops)
                if (existing.Mode == mode && (existing.Position - pos) is var d && d.sqrMagnitude < 225f) return existing;

            var stop = new TransitStop { Id = nextStopId++, Mode = mode, Segment = seg, Position = pos, Name = StopName(pos, mode) };
            // The shelter is turned to face away from the road centre, towards the side that was
            // clicked.
            stop.View = StopView(stop, Quaternion.LookRotation(normal * side));
            stops.Add(stop);
            Changed?.Invoke();
            return stop;
        }

        public void RemoveStop(TransitStop stop)
        {
            // Iterates a copy, because RemoveLine takes lines out of the list.
            foreach (var line in lines.ToArray())
                if (line.Stops.Contains(stop))
                {
                    // Removes every occurrence, so a stop listed twice on one line disappears from
                    // both places.
                    line.Stops.RemoveAll(s => ReferenceEquals(s, stop));
                    // A line left with fewer than two stops is closed; otherwise it is rebuilt so
                    // its track, timetable and vehicles match the shorter route.
                    if (line.Stops.Count < 2) RemoveLine(line); else RebuildLine(line);
                }
            // Waiting figures and the shelter are destroyed before the stop is dropped; station
            // stops have no View of their own.
            foreach (var f in stop.Figures) if (f != null) Destroy(f);
            if (stop.View != null) Destroy(stop.View);
            stops.Remove(stop);
            Changed?.Invoke();
        }

        /// <summary>
        /// Returns the closest stop of the given mode strictly inside the radius, measured flat; if
        /// none qualifies it returns null, and on equal distances the earlier stop wins.
        /// </summary>
        public TransitStop StopNear(Vector3 p, TransitMode mode, float radius)
        {
            TransitStop best = null;
            float bd = radius * radius;
            foreach (var s in stops)
            {
                if (s.Mode != mode) continue;
                float d = (RoadCurve.Flat(s.Position) - RoadCurve.Flat(p)).sqrMagnitude;
                if (d < bd) { bd = d; best = s; }
            }
            return best;
        }

        /// <summary>Opens a line from a chain of stops of one mode; street vehicles drive their real arterials, rail runs on viaduct built from the marked path.</summary>
        public TransitLine CreateLine(TransitMode mode, List<TransitStop> route)
        {
            // Needs at least two stops; the stops are used in the order given and their modes are
            // not checked.
            if (route == null || route.Count < 2) return null;
            // The number is one more than the count of lines of this mode that exist now, so
            // closing a line can lead to its number being given out again.
            int number = lines.FindAll(l => l.Mode == mode).Count + 1;
            string[] prefix = { "Bus ", "Tram ", "U", "S", "RE " };
            var line = new TransitLine
            {
                Id = nextLineId++, Mode = mode, Name = prefix[(int)mode] + number,
                Color = Palette[(nextLineId - 2) % Palette.Length],
                Vehicles = mode == TransitMode.Bus ? 3 : 2
            };
            // Copies the route into the line's own list, so later edits to the caller's list do
            // not affect the line.
            line.Stops.AddRange(route);
            lines.Add(line);
            // Builds track and timetable and starts the vehicles before the line is announced.
            RebuildLine(line);
            Message?.Invoke($"Linie {line.Name} eröffnet: {route.Count} Haltestellen, {line.Vehicles} Fahrzeuge.");
            Changed?.Invoke();
            return line;
        }

        public void RemoveLine(TransitLine line)
        {
            // Vehicles go first so that no coroutine is left running on the track that is about to
            // be destroyed.
            StopRunners(line);
            if (line.Track != null) Destroy(line.Track);
            // Rail lines hand their viaduct back to the rail network; their Track is null, so the
            // line above does nothing for them.
            if (IsRail(line.Mode) && rail != null) rail.Detach(line);
            // Any coroutine that escaped StopRunners sees Alive == false on its next check and
            // ends.
            line.Alive = false;
            lines.Remove(line);
            Changed?.Invoke();
        }

        public void SetVehicles(TransitLine line, int count)
        {
            // Clamps the fleet to 1 to 12, then restarts every vehicle from evenly spread
            // positions; the timetable is kept as it is.
            line.Vehicles = Mathf.Clamp(count, 1, 12);
            StartRunners(line);
            Changed?.Invoke();
        }

        /// <summary>
        /// Performs the full rebuild in a fixed order: refresh station positions, stop vehicles,
        /// drop old track and the rail attachment, clear path data, build new geometry, plan the
        /// timetable, then start vehicles. The new timetable must exist before runners start,
        /// because they read PlannedOffset.
        /// </summary>
        void RebuildLine(TransitLine line)
        {
            // Station buildings can move, and the viaduct path is built from these positions.
            foreach (var s in line.Stops) if (s.Station != null) s.Position = s.Station.transform.position;
            StopRunners(line);
            if (line.Track != null) Destroy(line.Track);
            if (IsRail(line.Mode) && rail != null) rail.Detach(line);
            // Path and StationIndex are cleared here; for rail they are handed back to Rail.Attach
            // by BuildViaduct and later read by RunTrain.
            line.Path.Clear();
            line.StationIndex.Clear();
            // Only rail and tram lines get geometry. Buses use existing roads, and the U-Bahn is
            // only simulated by timers.
            if (IsRail(line.Mode)) BuildViaduct(line);
            if (line.Mode == TransitMode.Tram) BuildTramRails(line);
            PlanTimetable(line);
            StartRunners(line);
        }

        void StopRunners(TransitLine line)
        {
            // Stops each vehicle coroutine; a null handle, which StartCoroutine can return on an
            // inactive object, is skipped.
            foreach (var c in line.Runners) if (c != null) StopCoroutine(c);
            line.Runners.Clear();
            foreach (var t in line.Trains)
            {
                // Releases the train's reserved blocks before destroying it, so other trains are
                // not left waiting on a train that no longer exists.
                rail?.ReleaseAll(t);
                if (t != null) Destroy(t);
            }
            line.Trains.Clear();
        }

        void StartRunners(TransitLine line)
        {
            // Always clears the existing runners first, so calling this again restarts the fleet
            // rather than doubling it.
            StopRunners(line);
            for (int i = 0; i < line.Vehicles; i++)
            {
                // Spreads the vehicles around the route. Example: six stops and three vehicles
                // start at stops 0, 2 and 4.
                int start = line.Stops.Count * i / Mathf.Max(1, line.Vehicles);
                switch (line.Mode)
                {
                    case TransitMode.Bus:
                    case TransitMode.Tram:
                        // Launches are staggered by 4 s per vehicle (6 s for the subway) so
                        // vehicles do not all spawn at once.
                        line.Runners.Add(StartCoroutine(RunRoadVehicle(line, start, i * 4f)));
                        break;
                    case TransitMode.UBahn:
                        line.Runners.Add(StartCoroutine(RunSubway(line, start, i * 6f)));
                        break;
                    default:
                        // Trains are started only when the rail network has produced a path with
                        // at least two points; otherwise the line has no running vehicles.
                        if (line.Path.Count > 1) line.Runners.Add(StartCoroutine(RunTrain(line, i)));
                        break;
                }
            }
        }

        /// <summary>Bus and tram drive through the generic traffic from stop to stop; after more than three failed departures the passengers at the next stop are served anyway.</summary>
        IEnumerator RunRoadVehicle(TransitLine line, int index, float delay)
        {
            yield return new WaitForSeconds(delay);
            int failures = 0;
            float roundStart = -1f;    // planned departure from the terminal
            while (line.Alive && line.Stops.Count >= 2)
            {
                // Only a vehicle standing at the first stop books a slot. A vehicle that starts
                // elsewhere drives at once and keeps roundStart at -1, so its legs are not scored
                // until it has passed the terminal once.
                if (index % line.Stops.Count == 0)       // terminal: hold until the round starts
                {
                    // TakeSlot returns no earlier than the previously booked slot, so vehicles
                    // reaching the terminal one after another leave at least one Interval apart.
                    roundStart = TakeSlot(line, false);
                    while (Time.time < roundStart && line.Alive) yield return null;
                }
                var from = line.Stops[index % line.Stops.Count];
                var to = line.Stops[(index + 1) % line.Stops.Count];
                bool arrived = false;
                // A bus model is picked by line id, so all buses on one line look the same; trams
                // get a freshly built body in the line color.
                var model = line.Mode == TransitMode.Bus
                    ? (busModels != null && busModels.Length > 0 ? busModels[line.Id % busModels.Length] : null)
                    : TramModel(line.Color);
                // Spawning hands the traffic system two callbacks: one that sets arrived when the
                // vehicle reaches the stop, and one that paints the spawned vehicle. A missing
                // model or traffic system counts as a failed spawn.
                bool spawned = model != null && traffic != null &&
                    traffic.SpawnTransit(from.Position, from.Segment, to.Position, to.Segment, model, 9f,
                        () => arrived = true,
                        vehicle => Paint(vehicle, line),
                        line.Mode == TransitMode.Tram ? 22f : 12f, line.Mode == TransitMode.Tram);
                if (line.Mode == TransitMode.Tram && model != null) Destroy(model);   // the tram template is built for each trip
                if (!spawned)
                {
                    if (++failures > 3) { Board(line, to); failures = 0; }   // passengers at the next stop are still served
                    // A failed spawn still moves the vehicle on by one stop, after a 4 s pause.
                    // Example: the fourth failure in a row makes failures 4 (> 3), so the next
                    // stop is served by Board and the count resets.
                    index++;
                    yield return new WaitForSeconds(4f);
                    continue;
                }
                failures = 0;
                float timeout = Time.time + 240f;    // stop waiting for the arrival after four minutes
                while (!arrived && line.Alive && Time.time < timeout) yield return null;
                // A line closed while the vehicle was driving ends the coroutine. A timeout, in
                // contrast, still boards at the next stop.
                if (!line.Alive) yield break;
                Board(line, to);
                // Index into PlannedOffset of the stop just reached. The leg back to stop 0 gives
                // ac = count, which exists because a loop timetable has count + 1 entries; for
                // four stops the leg from stop 3 uses PlannedOffset[4].
                int ac = (index % line.Stops.Count) + 1;
                // A vehicle that has not yet started a round from the terminal has roundStart =
                // -1, so it is not scored.
                if (roundStart > 0f && ac < line.PlannedOffset.Count) Punctual(line, roundStart + line.PlannedOffset[ac], Time.time);
                index++;
                yield return new WaitForSeconds(9f);     // dwell at the stop
            }
        }

        /// <summary>Puts a sign in the line's color on top of a bus.</summary>
        void Paint(Transform vehicle, TransitLine line)
        {
            if (vehicle == null || line.Mode != TransitMode.Bus) return;    // only the bus shows its line color
            var sign = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(sign.GetComponent<Collider>());
            sign.name = "Linienschild";
            sign.transform.SetParent(vehicle, false);
            // Places the sign 3.35 m above the vehicle's origin, as a flat plate 2.4 m wide and 6
            // m long.
            sign.transform.localPosition = new Vector3(0f, 3.35f, 0f);
            sign.transform.localScale = new Vector3(2.4f, 0.12f, 6f);
            var r = sign.GetComponent<Renderer>();
            r.sharedMaterial = bodyMaterial;   // shared material, tinted per renderer by a property block
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", line.Color);
            r.SetPropertyBlock(block);
        }

        /// <summary>
        /// Subway vehicles are simulated without any visible object: each leg is just a wait,
        /// followed by boarding at the next stop, and the timing and punctuality follow the same
        /// terminal slot scheme as road vehicles.
        /// </summary>
        IEnumerator RunSubway(TransitLine line, int index, float delay)
        {
            yield return new WaitForSeconds(delay);
            float roundStart = -1f;
            while (line.Alive && line.Stops.Count >= 2)
            {
                if (index % line.Stops.Count == 0)
                {
                    roundStart = TakeSlot(line, false);
                    while (Time.time < roundStart && line.Alive) yield return null;
                }
                var a = line.Stops[index % line.Stops.Count];
                var b = line.Stops[(index + 1) % line.Stops.Count];
                float distance = Vector3.Distance(a.Position, b.Position);
                // Uses the same leg formula as PlanTimetable, so an undisturbed subway is on time.
                // Example: 800 m takes 40 + 6 = 46 s; legs are clamped, so 50 m takes 12 s and
                // 3000 m takes 96 s.
                yield return new WaitForSeconds(Mathf.Clamp(distance / 20f, 6f, 90f) + 6f);
                if (!line.Alive) yield break;
                Board(line, b);
                int ac = (index % line.Stops.Count) + 1;
                if (roundStart > 0f && ac < line.PlannedOffset.Count) Punctual(line, roundStart + line.PlannedOffset[ac], Time.time);
                index++;
            }
        }

        /// <summary>Rail vehicles shuttle between the line's stations on the viaduct, reserving each block before they enter it and braking in time for the next station.</summary>
        IEnumerator RunTrain(TransitLine line, int index)
        {
            // Long-distance trains have five 24 m cars; S-Bahn trains have three 18 m cars.
            int cars = line.Mode == TransitMode.Zug ? 5 : 3;
            float carLength = line.Mode == TransitMode.Zug ? 24f : 18f;
            var train = new GameObject($"{line.Name} Zug {index + 1}");
            line.Trains.Add(train);
            var transforms = new List<Transform>();
            for (int i = 0; i < cars; i++)
            {
                var car = TrainCar(line.Color, carLength, i == 0 || i == cars - 1, line.Mode == TransitMode.Zug);
                car.transform.SetParent(train.transform, false);
                transforms.Add(car.transform);
            }
            var dist = new List<float> { 0f };
            // Cumulative distance along the path, which Sample needs in order to turn a distance
            // into a position.
            for (int i = 1; i < line.Path.Count; i++) dist.Add(dist[i - 1] + Vector3.Distance(line.Path[i - 1], line.Path[i]));
            float total = dist[^1];
            int last = line.StationIndex.Count - 1;
            // Stops the coroutine if the path is too short, if there are fewer than two stations,
            // or if there are fewer segments than gaps between stations. The train object stays
            // empty in Trains until StopRunners destroys it.
            if (total < 1f || last < 1 || line.Segs.Count < last) yield break;
            // Spreads trains over the stations. Example: five stations (last = 4) and two trains
            // start at station 0 and at station round(4 × 0.5) = 2.
            int station = Mathf.Clamp(Mathf.RoundToInt(last * (index / (float)Mathf.Max(1, line.Vehicles))), 0, last);
            int dir = index % 2 == 0 ? 1 : -1;                 // out to the far end first, then back
            // At either end the direction is forced inwards, whatever the index parity suggests.
            if (station == last) dir = -1;
            if (station == 0) dir = 1;
            float pos = dist[line.StationIndex[station]];
            // Side offset in metres from the path centre; PlaceTrain applies it along the side
            // vector, which depends on the direction of travel.
            float lane = 2f;
            float laneFrom = lane;
            // Stays negative until the train starts a round from a terminal, so arrivals before
            // then are not scored.
            float plannedBase = -1f;                          // timetable zero of the current round
            float max = line.Mode == TransitMode.Zug ? 33f : 22f;
            float dwell = line.Mode == TransitMode.Zug ? 18f : 12f;
            // Planned time for a full end-to-end run, used to mirror offsets for the inbound
            // direction.
            float lastOffset = line.PlannedOffset.Count > 0 ? line.PlannedOffset[^1] : 0f;
            PlaceTrain(transforms, line.Path, dist, pos, dir, carLength, lane);
            while (line.Alive)
            {
                Board(line, line.Stops[station]);
                // A terminal departure means leaving station 0 outwards or the last station
                // inwards; only these book a slot.
                bool terminal = station == 0 && dir > 0 || station == last && dir < 0;
                float departure = Time.time + dwell;
                if (terminal)
                {
                    // Trains leaving the far end use the B slot chain and those leaving station 0
                    // use the A chain, so each direction keeps its own spacing. The train leaves
                    // at the later of the dwell end and the slot.
                    float slot = TakeSlot(line, dir < 0);
                    departure = Mathf.Max(departure, slot);
                    plannedBase = slot;
                }
                while (Time.time < departure && line.Alive) yield return null;
                // Segs[k] joins station k to k + 1, so a train heading backwards from station k
                // needs Segs[k - 1].
                int segIndex = dir > 0 ? station : station - 1;
                var seg = segIndex >= 0 && segIndex < line.Segs.Count ? line.Segs[segIndex] : null;
                // Compares the direction stored for the segment with the direction of travel,
                // which tells the rail network which way the block is entered.
                bool segForward = seg != null && line.SegForward[segIndex] == (dir > 0);
                float waitStart = Time.time;
                // Retries the block reservation every half second; after 90 s the train goes
                // without it.
                while (line.Alive && !Rail.TryEnter(seg, segForward, train) && Time.time - waitStart < 90f)
                    yield return new WaitForSeconds(0.5f);
                if (!line.Alive) break;
                int next = station + dir;
                float target = dist[line.StationIndex[next]];
                float start = pos;
                float speed = 0f;
                while (Mathf.Abs(target - pos) > 0.05f && line.Alive)
                {
                    float remaining = Mathf.Abs(target - pos);
                    // Braking distance v²/(2a) with a = 0.9 m/s². Example: at 22 m/s that is
                    // 484/1.8 ≈ 269 m, so braking starts about 269.5 m before the station.
                    float braking = speed * speed / 1.8f;
                    // S-Bahn slows down when its line lacks power
                    float limit = line.Mode == TransitMode.SBahn && utilities != null
                        ? max * Mathf.Lerp(0.25f, 1f, utilities.LinePowerRatio(line))
                        : max;
                    // Trains accelerate at 0.7 m/s² and brake at 0.9 m/s², but never below 1.5
                    // m/s, so a train braking short still creeps into the station.
                    speed = remaining <= braking + 0.5f
                        ? Mathf.Max(1.5f, speed - 0.9f * Time.deltaTime)
                        : Mathf.Min(limit, speed + 0.7f * Time.deltaTime);
                    // Clamping the step to the remaining distance keeps the train from
                    // overshooting the station.
                    pos += dir * Mathf.Min(speed * Time.deltaTime, remaining);
                    // Eases the side offset from laneFrom to 2 over the first 45 m after
                    // departure.
                    lane = Mathf.Lerp(laneFrom, 2f, Mathf.SmoothStep(0f, 1f, Mathf.Abs(pos - start) / 45f));
                    PlaceTrain(transforms, line.Path, dist, pos, dir, carLength, lane);
                    yield return null;
                }
                // The block is freed only after arrival at the next station, so a train holds its
                // block for the whole trip between stations.
                Rail.Leave(seg, segForward, train);
                station = next;
                // The outbound offset counts from station 0, and the inbound one mirrors it from
                // the far end. Example: with offsets [0, 60, 130], an inbound train reaching
                // station 1 is expected 130 - 60 = 70 s after leaving the end.
                if (plannedBase > 0f && line.PlannedOffset.Count > 0)
                {
                    float expect = dir > 0 ? line.PlannedOffset[Mathf.Min(station, line.PlannedOffset.Count - 1)]
                                           : lastOffset - line.PlannedOffset[Mathf.Min(station, line.PlannedOffset.Count - 1)];
                    Punctual(line, plannedBase + expect, Time.time);
                }
                laneFrom = lane;
                if (station == last || station == 0)
                {
                    dir = station == 0 ? 1 : -1;
                    // At a turnaround dir flips and with it the side vector, so laneFrom = -2
                    // keeps the train in the same world position; it then crosses to the +2 side
                    // over the next 45 m.
                    laneFrom = -2f;
                }
            }
            // Runs when the loop ends because the line closed; StopRunners also releases blocks
            // for trains it destroys.
            Rail.ReleaseAll(train);
        }

        int NearestStationIndex(TransitLine line, List<float> dist, float at)
        {
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < line.StationIndex.Count; i++)
            {
                float d = Mathf.Abs(dist[line.StationIndex[i]] - at);
                if (d < bestDistance) { bestDistance = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Positions each car behind the head point, opposite to the travel direction, with 0.6 m
        /// gaps between cars. Example: with 18 m cars, car 1's centre is head - dir × (18.6 + 9) =
        /// head - 27.6 × dir.
        /// </summary>
        internal static void PlaceTrain(List<Transform> cars, List<Vector3> path, List<float> dist, float head, int dir, float carLength, float lane = 0f)
        {
            for (int i = 0; i < cars.Count; i++)
            {
                float center = head - dir * (i * (carLength + 0.6f) + carLength * 0.5f);
                // Samples 40% of a car length to either side of its centre, so the car lines up
                // with the chord on curves.
                var back = Sample(path, dist, center - carLength * 0.4f);
                var front = Sample(path, dist, center + carLength * 0.4f);
                var forward = (front - back) * dir;
                // When both samples coincide (for example beyond a path end) the side vector is
                // zero, so the lane offset is dropped and the car keeps its old rotation.
                var side = forward.sqrMagnitude > 0.0001f
                    ? Vector3.Cross(Vector3.up, new Vector3(forward.x, 0f, forward.z).normalized)
                    : Vector3.zero;
                cars[i].position = (back + front) * 0.5f + side * lane;
                if (forward.sqrMagnitude > 0.0001f) cars[i].rotation = Quaternion.LookRotation(forward.normalized);
            }
        }

        /// <summary>
        /// Binary-searches the cumulative distances for the span containing d and interpolates
        /// within it; d is clamped to the path, so it returns the end points beyond them. dist must
        /// be non-decreasing and match path in length.
        /// </summary>
        internal static Vector3 Sample(List<Vector3> path, List<float> dist, float d)
        {
            d = Mathf.Clamp(d, 0f, dist[^1]);
            int lo = 0, hi = dist.Count - 1;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (dist[mid] <= d) lo = mid; else hi = mid;
            }
            // Guards against division by zero when two consecutive path points coincide.
            float span = Mathf.Max(0.0001f, dist[hi] - dist[lo]);
            return Vector3.Lerp(path[lo], path[hi], (d - dist[lo]) / span);
        }

        /// <summary>A citizen going from one place to another takes a line with stops in walking reach at both ends (or two lines with a transfer) and pays the fare; car owners ride only by chance.</summary>
        public bool TryRide(Vector3 from, Vector3 to, bool hasCar)
        {
            // Trips under 300 m, or any trip when no line exists, are left to walking.
            if (lines.Count == 0 || Vector3.Distance(from, to) < 300f) return false;
            TransitLine best = null;
            TransitStop board = null;
            TransitLine transfer = null;
            float bestWalk = float.MaxValue;
            foreach (var line in lines)
            {
                // Skips lines reduced to fewer than two stops.
                if (line.Stops.Count < 2) continue;
                var start = NearestOnLine(line, from, out float walkFrom);
                var end = NearestOnLine(line, to, out float walkTo);
                // Board and alight stops must differ; among qualifying lines the one with the
                // least total walking wins.
                if (start != null && end != null && !ReferenceEquals(start, end) && walkFrom + walkTo < bestWalk)
                {
                    bestWalk = walkFrom + walkTo;
                    best = line;
                    board = start;
                }
            }
            // Transfers are tried only when no single line covers the trip.
            if (best == null) best = TransferRoute(from, to, out board, out bestWalk, out transfer);
            if (best == null) return false;
            if (hasCar)
            {
                // Chance that a car owner rides. Example: a bus line with 3 vehicles and 400 m of
                // walking gives 0.35 + 0.18 - 0.2 = 0.33; a U-Bahn with 2 vehicles and 200 m gives
                // 0.35 + 0.12 + 0.15 - 0.1 = 0.52.
                float chance = Mathf.Clamp01(0.35f + best.Vehicles * 0.06f + ((int)best.Mode >= 2 ? 0.15f : 0f) - bestWalk / 2000f);
                if (UnityEngine.Random.value > chance) return false;
            }
            // Only the boarding stop's queue grows; the destination is not stored, and Board
            // simply removes riders.
            board.Waiting++;
            if (transfer != null) { transfer.RidersMonth++; transfer.RidersToday++; }
            best.RidersToday++;
            best.RidersMonth++;
            // Only the first line's mode sets the fare, even on a trip with a transfer. Example: a
            // half U-Bahn fare is 1.3, which rounds to 1 at law factor 1.
            int fare = Mathf.RoundToInt(Fare[(int)best.Mode] * (UnityEngine.Random.value < 0.6f ? 1f : 0.5f) * LawSystem.Factor("fahrgeld"));
            best.FaresMonth += fare;
            MonthFares += fare;
            // Updates the waiting figures at once, so a new rider shows up before the next vehicle
            // arrives.
            UpdateFigures(board);
            return true;
        }

        /// <summary>
        /// Returns the line's stop nearest to the point within the mode's walking radius, or null
        /// with walk left at float.MaxValue; distances are flat, so viaduct height does not count.
        /// </summary>
        TransitStop NearestOnLine(TransitLine line, Vector3 p, out float walk)
        {
            TransitStop best = null;
            walk = float.MaxValue;
            float radius = WalkRadius[(int)line.Mode];
            foreach (var s in line.Stops)
            {
                float d = Vector3.Distance(RoadCurve.Flat(s.Position), RoadCurve.Flat(p));
                if (d < radius && d < walk) { walk = d; best = s; }
            }
            return best;
        }

        /// <summary>Two lines count as a route when they have stops within 150m of each other; the second line is credited with the rider.</summary>
        TransitLine TransferRoute(Vector3 from, Vector3 to, out TransitStop board, out float walk, out TransitLine transfer)
        {
            // Returns the first pair of lines, in list order, that meets the conditions, rather
            // than the pair with the least walking.
            board = null;
            walk = float.MaxValue;
            transfer = null;
            foreach (var first in lines)
            {
                var start = NearestOnLine(first, from, out float walkFrom);
                if (start == null) continue;
                foreach (var second in lines)
                {
                    if (ReferenceEquals(second, first) || NearestOnLine(second, to, out float walkTo) == null) continue;
                    foreach (var a in first.Stops)
                        foreach (var b in second.Stops)
                            if ((a.Position - b.Position).sqrMagnitude < 22500f)
                            {
                                board = start;
                                walk = walkFrom + walkTo;
                                // The second line goes back to the caller, which counts the
                                // rider on it and again on the first line it returns once the
                                // trip is made.
                                transfer = second;
                                return first;
                            }
                }
            }
            return null;
        }

        void Punctual(TransitLine line, float planned, float actual)
        {
            // A non-positive planned time means there is no timetable reference, and nothing is
            // recorded.
            if (planned <= 0f) return;
            float diff = actual - planned;
            // The tolerance is the larger of 30 s and half the interval. Example: a 240 s interval
            // allows 120 s of lateness, while a 40 s interval allows 30 s; early arrivals count as
            // on time.
            if (diff <= Mathf.Max(30f, Interval(line) * 0.5f)) line.OnTime++;
            else line.Late++;
            // Only lateness adds to the delay sum; early arrivals add zero.
            line.DelaySum += Mathf.Max(0f, diff);
        }

        /// <summary>Planned arrival offsets from the start of a round: street lines close the loop, rail lines end at the last stop.</summary>
        void PlanTimetable(TransitLine line)
        {
            // Offset 0 is the departure from the first stop. Loop lines get count + 1 entries, the
            // last being the return to stop 0; rail lines get count entries, ending at the last
            // stop.
            line.PlannedOffset.Clear();
            var speed = new[] { 6.5f, 7f, 18f, 15f, 21f };
            var dwell = new[] { 9f, 9f, 6f, 12f, 18f };
            int count = line.Stops.Count;
            bool road = !IsRail(line.Mode);
            float time = 0f;
            line.PlannedOffset.Add(0f);
            for (int i = 1; i <= (road ? count : count - 1); i++)
            {
                var from = line.Stops[i - 1];
                var to = line.Stops[i % count];
                float distance = Vector3.Distance(from.Position, to.Position);
                // Legs other than the U-Bahn's use the straight-line distance times a detour
                // factor divided by the speed, plus a dwell except on the first leg. Example: bus
                // stops 500 m apart give 500 × 1.3 / 6.5 = 100 s, then 100 + 9 = 109 s.
                float leg = line.Mode == TransitMode.UBahn
                    ? Mathf.Clamp(distance / 20f, 6f, 90f) + 6f
                    : distance * (road ? 1.3f : 1.15f) / speed[(int)line.Mode] + (i > 1 ? dwell[(int)line.Mode] : 0f);
                time += leg;
                line.PlannedOffset.Add(time);
            }
        }

        /// <summary>Upcoming departures at a stop, two per line and direction, soonest first.</summary>
        public List<(TransitLine line, string toward, float eta)> NextDepartures(TransitStop stop, int max = 6)
        {
            var result = new List<(TransitLine, string, float)>();
            foreach (var line in lines)
            {
                // A line containing the stop twice is considered only at its first occurrence.
                int k = line.Stops.IndexOf(stop);
                if (k < 0 || line.PlannedOffset.Count == 0) continue;
                int sc = line.Stops.Count;
                if (!IsRail(line.Mode))
                {
                    float interval = Interval(line), delay = line.AverageDelay;
                    // Loop lines run one way. The heading shown is the last stop, or the first
                    // stop when asked at the last stop; times are based on the last A slot.
                    Arrival(line.LastSlotA, line.PlannedOffset[Mathf.Min(k, line.PlannedOffset.Count - 1)], line.Stops[k == sc - 1 ? 0 : sc - 1].Name, result, line, interval, delay);
                }
                else
                {
                    float run = line.PlannedOffset[^1], interval = Interval(line), delay = line.AverageDelay;
                    // Rail lines list outbound trains toward the last station (from the A slots),
                    // except at that station itself.
                    if (k < sc - 1) Arrival(line.LastSlotA, line.PlannedOffset[k], line.Stops[sc - 1].Name, result, line, interval, delay);
                    // Inbound times from the B slots use the mirrored offset run - offset, and are
                    // skipped at the first station, which has no inbound departures.
                    if (k > 0) Arrival(line.LastSlotB, run - line.PlannedOffset[k], line.Stops[0].Name, result, line, interval, delay);
                }
            }
            // Sorts all collected entries by ETA, so the max cut keeps the soonest across all
            // lines.
            result.Sort((x, y) => x.Item3.CompareTo(y.Item3));
            if (result.Count > max) result.RemoveRange(max, result.Count - max);
            return result;
        }

        static void Arrival(float lastSlot, float offset, string toward, List<(TransitLine, string, float)> list, TransitLine line, float interval, float delay)
        {
            // Starts from the last booked slot plus the offset and steps forward by whole
            // intervals until the time is in the future. Example: slot 100, offset 50, now 300,
            // interval 120 gives 150, 270, then 390, so ETAs of 90 and 210 s plus the average
            // delay.
            float time = (lastSlot > 0 ? lastSlot : Time.time) + offset;
            while (time < Time.time) time += interval;
            list.Add((line, toward, time - Time.time + delay));
            list.Add((line, toward, time - Time.time + interval + delay));
        }

        public TransitStop StopOf(PlacedBuilding station) => stops.Find(s => s.Station == station);

        public void SetTakt(TransitLine line, float takt)
        {
            // Negative input is stored as 0, meaning automatic. Both slot chains reset so the next
            // TakeSlot can depart at once; running vehicles keep going.
            line.Takt = Mathf.Max(0f, takt);
            line.NextSlotA = line.NextSlotB = 0f;
            Changed?.Invoke();
        }

        public void SetNightService(TransitLine line, bool on)
        {
            // Takes effect on the next Interval call, including slots booked later.
            line.NightService = on;
            Changed?.Invoke();
        }

        /// <summary>Books the next departure slot from one end of the line; each slot lies one interval after the previous one.</summary>
        float TakeSlot(TransitLine line, bool fromEnd)
        {
            // Example: with a 120 s interval, NextSlotA at 500 and the time now 450, the slot is
            // 500 and the next becomes 620; if the time is already 700, the slot is 700 and the
            // next is 820.
            float interval = Interval(line), actual = Mathf.Max(Time.time, fromEnd ? line.NextSlotB : line.NextSlotA);
            if (fromEnd) { line.NextSlotB = actual + interval; line.LastSlotB = actual; }
            else { line.NextSlotA = actual + interval; line.LastSlotA = actual; }
            return actual;
        }

        /// <summary>Takes waiting passengers on board up to the vehicle's capacity.</summary>
        void Board(TransitLine line, TransitStop stop)
        {
            // Example: 700 people waiting at a U-Bahn stop leaves 100 behind after one train.
            int boarded = Mathf.Min(stop.Waiting, Capacity[(int)line.Mode]);
            stop.Waiting -= boarded;
            UpdateFigures(stop);
        }

        /// <summary>Shows up to five waiting figures at a stop.</summary>
        void UpdateFigures(TransitStop stop)
        {
            if (people == null || !people.HasCharacters) return;
            // Shows at most five figures however many are waiting; extra figures are destroyed
            // from the end of the list.
            int wanted = Mathf.Min(5, stop.Waiting);
            while (stop.Figures.Count > wanted)
            {
                var figure = stop.Figures[^1];
                stop.Figures.RemoveAt(stop.Figures.Count - 1);
                if (figure != null) Destroy(figure);
            }
            while (stop.Figures.Count < wanted)
            {
                var prefab = people.Random();
                // Stops adding if the library returns no prefab, leaving fewer figures than
                // wanted.
                if (prefab == null) break;
                int k = stop.Figures.Count;
                // Figures sit on a 1.4 m circle around the stop, each 2.3 radians further round
                // than the last.
                var p = stop.Position + new Vector3(Mathf.Cos(k * 2.3f) * 1.4f, 0f, Mathf.Sin(k * 2.3f) * 1.4f);
                // Rail stop figures are raised 6.1 m above the stop position; street stop figures
                // are kept no lower than the terrain.
                if (stop.Mode == TransitMode.SBahn || stop.Mode == TransitMode.Zug) p += Vector3.up * 6.1f;
                else p.y = Mathf.Max(p.y, RoadCurve.Ground(p));
                var figure = Instantiate(prefab, p, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                figure.transform.localScale *= people.scale;
                // Colliders are removed so that figures do not block clicks or traffic.
                foreach (var c in figure.GetComponentsInChildren<Collider>()) Destroy(c);
                AdvancedPeopleAdapter.Randomize(figure, null);
                stop.Figures.Add(figure);
            }
        }

        void BuildViaduct(TransitLine line)
        {
            // The rail network takes the line's path lists, and RunTrain later reads them.
            Rail.Attach(line, line.Path, line.StationIndex, line.Segs, line.SegForward);
            // Track stays null for rail lines, so destroying line.Track never touches viaduct
            // geometry; rail.Detach handles that instead.
            line.Track = null;
        }

        /// <summary>Readable meshes of a track piece, leaving out the renderers of all but the last LOD level.</summary>
        static List<MeshFilter> TrackParts(GameObject piece)
        {
            // Renderers of every LOD level except the last are collected so they can be left out.
            var skip = new HashSet<Renderer>();
            var lodGroup = piece.GetComponentInChildren<LODGroup>();
            if (lodGroup != null)
            {
                var lods = lodGroup.GetLODs();
                for (int i = 0; i < lods.Length - 1; i++)
                    foreach (var r in lods[i].renderers)
                        if (r != null) skip.Add(r);
            }
            var parts = new List<MeshFilter>();
            foreach (var mf in piece.GetComponentsInChildren<MeshFilter>())
            {
                // Only meshes with CPU-readable data and a MeshRenderer are used, because they are
                // copied into combined meshes.
                if (mf.sharedMesh != null && mf.sharedMesh.isReadable && mf.GetComponent<MeshRenderer>() != null && !skip.Contains(mf.GetComponent<MeshRenderer>()))
                    parts.Add(mf);
            }
            return parts;
        }

        /// <summary>Lines up copies of a track piece along a path and combines them into one mesh per part.</summary>
        bool BuildTrackPieces(List<Vector3> path, Transform parent, GameObject piece = null)
        {
            piece = piece != null ? piece : trackPiece;
            if (piece == null || path.Count < 2) return false;
            var parts = TrackParts(piece);
            if (parts.Count == 0) return false;
            // Builds the bounding box of all parts in the piece's own space from the eight corners
            // of each mesh bound.
            var bounds = default(Bounds);
            bool first = true;
            foreach (var mf in parts)
            {
                var toPiece = piece.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var mb = mf.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    var corner = toPiece.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1)));
                    if (first) { bounds = new Bounds(corner, Vector3.zero); first = false; }
                    else bounds.Encapsulate(corner);
                }
            }
            // Length of one piece along its local z axis, at least 1 m.
            float pieceLength = Mathf.Max(1f, bounds.size.z);
            // Centres the piece across the track, lifts its base 0.03 m, and moves its far end
            // (max z) to the origin, so a placement anchored at b and stretched in z reaches back
            // exactly to a.
            var align = Matrix4x4.Translate(new Vector3(-bounds.center.x, 0.03f - bounds.min.y, -bounds.max.z));
            var along = new List<float> { 0f };
            for (int i = 1; i < path.Count; i++) along.Add(along[i - 1] + Vector3.Distance(path[i - 1], path[i]));
            float total = along[^1];
            // The path is split into equal spans, each with one stretched piece. Example: 100 m of
            // path with 6 m pieces gives 17 spans of about 5.88 m.
            int count = Mathf.Max(1, Mathf.RoundToInt(total / pieceLength));
            var placements = new List<Matrix4x4>();
            for (int i = 0; i < count; i++)
            {
                var a = Sample(path, along, total * i / count);
                var b = Sample(path, along, total * (i + 1) / count);
                var d = b - a;
                float len = d.magnitude;
                // Spans shorter than 5 cm are skipped, since LookRotation needs a usable
                // direction.
                if (len < 0.05f) continue;
                placements.Add(Matrix4x4.TRS(b, Quaternion.LookRotation(d / len), new Vector3(1f, 1f, len / pieceLength)) * align);
            }
            foreach (var mf in parts)
            {
                var toPiece = piece.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var combine = new List<CombineInstance>(placements.Count);
                foreach (var m in placements)
                    for (int sub = 0; sub < mf.sharedMesh.subMeshCount; sub++)
                        combine.Add(new CombineInstance { mesh = mf.sharedMesh, subMeshIndex = sub, transform = m * toPiece });
                var renderer = mf.GetComponent<MeshRenderer>();
                // A single-submesh part is merged into one submesh; otherwise every instance
                // becomes its own submesh and needs its own material slot.
                bool merge = mf.sharedMesh.subMeshCount == 1;
                // 32-bit indices allow the combined track to exceed 65535 vertices.
                var mesh = new Mesh { name = "Gleise", indexFormat = IndexFormat.UInt32 };
                mesh.CombineMeshes(combine.ToArray(), merge, true);
                // Layer 2 is Unity's built-in Ignore Raycast layer.
                var go = new GameObject("Gleise") { layer = 2 };
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var materials = renderer.sharedMaterials;
                if (!merge)
                {
                    var perSubMesh = new Material[combine.Count];
                    // Because submeshes run innermost, instance i used submesh i % subMeshCount,
                    // which gives the matching material.
                    for (int i = 0; i < perSubMesh.Length; i++) perSubMesh[i] = materials[i % mf.sharedMesh.subMeshCount];
                    materials = perSubMesh;
                }
                go.AddComponent<MeshRenderer>().sharedMaterials = materials;
            }
            return true;
        }

        /// <summary>Concrete deck with side walls, rails (track pieces where available) and pillars every 24m.</summary>
        internal void BuildViaductMesh(List<Vector3> path, Transform parent, bool doubleTrack = false, bool freight = false)
        {
            // A double-track deck is 9.2 m wide with four rails; a single-track deck is 5.2 m wide
            // with two rails 1.5 m apart.
            float halfWidth = doubleTrack ? 4.6f : 2.6f;
            float[] rails = doubleTrack ? new[] { -2.75f, -1.25f, 1.25f, 2.75f } : new[] { -0.75f, 0.75f };
            var deckV = new List<Vector3>();
            var deckT = new List<int>();
            var railV = new List<Vector3>();
            var railT = new List<int>();
            for (int i = 0; i < path.Count - 1; i++)
            {
                var a = path[i];
                var b = path[i + 1];
                var dir = b - a;
                dir.y = 0f;
                dir.Normalize();
                var side = Vector3.Cross(Vector3.up, dir);
                // The deck surface lies 0.4 m below the path, and the side walls hang from path
                // height down to 1.1 m below it.
                var down = Vector3.down * 0.4f;
                var wall = Vector3.down * 1.1f;
                Quad(deckV, deckT, a - side * halfWidth + down, a + side * halfWidth + down, b + side * halfWidth + down, b - side * halfWidth + down);
                Quad(deckV, deckT, a - side * halfWidth, a - side * halfWidth + wall, b - side * halfWidth + wall, b - side * halfWidth);
                Quad(deckV, deckT, a + side * halfWidth + wall, a + side * halfWidth, b + side * halfWidth, b + side * halfWidth + wall);
                foreach (float r in rails)
                    Quad(railV, railT, a + side * (r - 0.05f), a + side * (r + 0.05f), b + side * (r + 0.05f), b + side * (r - 0.05f));
            }
            MeshObject(parent, "Hochbahn", deckV, deckT, concrete);
            // Double track puts pieces on two paths 2 m either side of the centre; if pieces
            // cannot be built, the simple rail strips are used.
            bool pieces = doubleTrack
                ? BuildTrackPieces(Offset(path, -2f), parent) && BuildTrackPieces(Offset(path, 2f), parent)
                : BuildTrackPieces(path, parent, freight ? freightTrackPiece : null);
            if (!pieces) MeshObject(parent, "Schienen", railV, railT, metal);
            // Pillars stand only at path vertices, at the first vertex after at least 24 m of
            // path, so their real spacing depends on how densely the path is sampled.
            float sincePillar = 0f;
            for (int i = 1; i < path.Count; i++)
            {
                sincePillar += Vector3.Distance(path[i - 1], path[i]);
                if (sincePillar < 24f) continue;
                sincePillar = 0f;
                var p = path[i];
                float ground = RoadCurve.Ground(p);
                var pillar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Destroy(pillar.GetComponent<Collider>());
                pillar.transform.SetParent(parent, false);
                // The cylinder primitive is 2 units tall, so a y scale of half the height spans
                // from the ground to the wall underside.
                float height = p.y - 1.1f - ground;
                pillar.transform.position = new Vector3(p.x, ground + height * 0.5f, p.z);
                pillar.transform.localScale = new Vector3(1.4f, height * 0.5f, 1.4f);
                pillar.GetComponent<Renderer>().sharedMaterial = concrete;
            }
        }

        /// <summary>
        /// Shifts each point sideways along the perpendicular of the direction between its
        /// neighbours; the end points use their single neighbour.
        /// </summary>
        static List<Vector3> Offset(List<Vector3> path, float offset)
        {
            var result = new List<Vector3>(path.Count);
            for (int i = 0; i < path.Count; i++)
            {
                var dir = path[Mathf.Min(path.Count - 1, i + 1)] - path[Mathf.Max(0, i - 1)];
                dir.y = 0f;
                result.Add(path[i] + Vector3.Cross(Vector3.up, dir.normalized) * offset);
            }
            return result;
        }

        /// <summary>
        /// Uniform Catmull-Rom spline: t = 0 gives p1 and t = 1 gives p2, with p0 and p3 shaping
        /// the tangents.
        /// </summary>
        internal static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            return 0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3);
        }

        /// <summary>
        /// h and w are half-extent vectors and height is the full height; the top and four sides
        /// are built, but no bottom.
        /// </summary>
        static void Box(List<Vector3> v, List<int> t, Vector3 center, Vector3 h, Vector3 w, float height)
        {
            var up = Vector3.up * height * 0.5f;
            Vector3[] c =
            {
                center - h - w - up, center + h - w - up, center + h + w - up, center - h + w - up,
                center - h - w + up, center + h - w + up, center + h + w + up, center - h + w + up
            };
            Quad(v, t, c[4], c[5], c[6], c[7]);
            Quad(v, t, c[0], c[1], c[5], c[4]);
            Quad(v, t, c[1], c[2], c[6], c[5]);
            Quad(v, t, c[2], c[3], c[7], c[6]);
            Quad(v, t, c[3], c[0], c[4], c[7]);
        }

        /// <summary>Lays tram rails and overhead wires along the streets between the line's stops.</summary>
        void BuildTramRails(TransitLine line)
        {
            if (graph == null) return;
            line.Track = new GameObject("Tramschienen " + line.Name);
            var railV = new List<Vector3>();
            var railT = new List<int>();
            // Segment ids already laid are skipped, so loops sharing streets do not get doubled
            // rails.
            var done = new HashSet<int>();
            var wireV = new List<Vector3>();
            var wireT = new List<int>();
            for (int i = 0; i < line.Stops.Count; i++)
            {
                var from = line.Stops[i];
                var to = line.Stops[(i + 1) % line.Stops.Count];
                var a = graph.Segment(from.Segment);
                var b = graph.Segment(to.Segment);
                if (a == null || b == null) continue;
                var route = new List<(RoadSegment, bool)>();
                // Routes from the start of the boarding segment to the end of the next stop's
                // segment; both end segments are added explicitly as well.
                graph.FindPath(a.a, b.b, route);
                var segments = new List<RoadSegment> { a, b };
                foreach (var step in route) segments.Add(step.Item1);
                foreach (var seg in segments)
                {
                    // Segments where LaneMath reports a tram median are not given rails here.
                    if (seg == null || !done.Add(seg.id) || LaneMath.TramMedian(seg)) continue;
                    var curve = graph.CurveOf(seg);
                    float laneOffset = LaneMath.LaneOffset(seg);
                    // Samples each segment about every 3 m, with at least two steps.
                    int steps = Mathf.Max(2, Mathf.CeilToInt(seg.length / 3f));
                    var points = new List<Vector3>(steps + 1);
                    for (int k = 0; k <= steps; k++) points.Add(curve.Point((float)k / steps) + Vector3.up * 0.3f);
                    // Two wires hang at ±laneOffset, 5.6 m up, with masts 0.5 m beyond the road
                    // edge (4.5 m out when the segment has no type).
                    Catenary(wireV, wireT, points, new[] { -laneOffset, laneOffset }, (seg.type != null ? seg.type.width * 0.5f : 4f) + 0.5f, 5.6f);
                    for (int side = -1; side <= 1; side += 2)
                    {
                        for (int k = 0; k < steps; k++)
                        {
                            float t0 = (float)k / steps;
                            float t1 = (k + 1f) / steps;
                            var p0 = curve.Point(t0) + Vector3.up * (0.3f + 0.02f);
                            var p1 = curve.Point(t1) + Vector3.up * (0.3f + 0.02f);
                            var n0 = Vector3.Cross(Vector3.up, curve.TangentFlat(t0)).normalized;
                            var n1 = Vector3.Cross(Vector3.up, curve.TangentFlat(t1)).normalized;
                            // Each travel lane gets a pair of rails 1.44 m apart, drawn as 0.1 m
                            // strips 0.02 m above the sampled curve.
                            foreach (float gauge in new[] { -0.72f, 0.72f })
                            {
                                float o = side * laneOffset + gauge;
                                Quad(railV, railT, p0 + n0 * (o - 0.05f), p0 + n0 * (o + 0.05f), p1 + n1 * (o + 0.05f), p1 + n1 * (o - 0.05f));
                            }
                        }
                    }
                }
            }
            // MeshObject skips empty lists, but the Tramschienen root object is still created even
            // when no segment qualifies.
            MeshObject(line.Track.transform, "Schienen", railV, railT, metal);
            MeshObject(line.Track.transform, "Oberleitung", wireV, wireT, metal);
        }

        /// <summary>Overhead wires along a path with a pair of masts and a cross beam every 30m.</summary>
        internal static void Catenary(List<Vector3> v, List<int> t, List<Vector3> path, float[] wires, float mastOffset, float height)
        {
            if (path.Count < 2) return;
            // Starting the counter at 15 puts the first masts 15 m along the path rather than at
            // its start.
            float sinceMast = 15f;
            for (int i = 1; i < path.Count; i++)
            {
                var a = path[i - 1];
                var b = path[i];
                var flat = b - a;
                flat.y = 0f;
                float len = flat.magnitude;
                // Vertical or zero-length steps are skipped, since they have no horizontal
                // direction.
                if (len < 0.01f) continue;
                var side = Vector3.Cross(Vector3.up, flat / len);
                var half = (b - a) * 0.5f;
                foreach (float w in wires)
                    Box(v, t, (a + b) * 0.5f + side * w + Vector3.up * height, half, side * 0.012f, 0.025f);
                sinceMast += len;
                if (sinceMast < 30f) continue;
                sinceMast = 0f;
                var along = flat / len * 0.12f;
                foreach (float s in new[] { -1f, 1f })
                    Box(v, t, b + side * (s * mastOffset) + Vector3.up * (height + 0.9f) * 0.5f, along, side * 0.12f, height + 0.9f);
                // The cross beam sits 0.75 m above the wire height and spans between the two
                // masts.
                Box(v, t, b + Vector3.up * (height + 0.75f), along * 0.5f, side * mastOffset, 0.08f);
            }
        }

        GameObject StopView(TransitStop stop, Quaternion facingRoad)
        {
            var root = new GameObject("Haltestelle " + stop.Name);
            root.transform.SetPositionAndRotation(stop.Position, facingRoad);
            Part(root.transform, PrimitiveType.Cylinder, new Vector3(-1.8f, 1.3f, 0.2f), new Vector3(0.08f, 1.3f, 0.08f), metal);
            var sign = Part(root.transform, PrimitiveType.Cube, new Vector3(-1.8f, 2.55f, 0.2f), new Vector3(0.5f, 0.5f, 0.05f), signMaterial);
            var block = new MaterialPropertyBlock();
            // Tram stops get a slightly different yellow sign from bus stops.
            block.SetColor("_BaseColor", stop.Mode == TransitMode.Tram ? new Color(0.95f, 0.85f, 0.1f) : new Color(0.98f, 0.82f, 0.15f));
            sign.GetComponent<Renderer>().SetPropertyBlock(block);
            Part(root.transform, PrimitiveType.Cube, new Vector3(0.6f, 2.4f, -0.45f), new Vector3(3.2f, 0.1f, 1.4f), metal);
            Part(root.transform, PrimitiveType.Cube, new Vector3(0.6f, 1.2f, -1.1f), new Vector3(3.2f, 2.3f, 0.05f), glass);
            Part(root.transform, PrimitiveType.Cube, new Vector3(0.6f, 0.45f, -0.85f), new Vector3(2.4f, 0.08f, 0.45f), metal);
            if (stop.Mode == TransitMode.Tram)
                Part(root.transform, PrimitiveType.Cube, new Vector3(0f, -0.05f, 0.3f), new Vector3(8f, 0.12f, 1.2f), concrete);
            return root;
        }

        internal static GameObject Part(Transform parent, PrimitiveType type, Vector3 local, Vector3 scale, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            // The primitive's collider is removed, so these decorative parts do not take part in
            // physics or raycasts.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            go.transform.localScale = scale;
            if (mat != null) go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>Adds a double-sided quad.</summary>
        static void Quad(List<Vector3> v, List<int> t, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // Each face is added twice with opposite winding and its own vertex copies, so
            // RecalculateNormals gives each side its own facing normals.
            int i = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            t.AddRange(new[] { i, i + 3, i + 2, i, i + 2, i + 1 });
            int j = v.Count;
            v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            t.AddRange(new[] { j, j + 1, j + 2, j, j + 2, j + 3 });
        }

        static void MeshObject(Transform parent, string name, List<Vector3> v, List<int> t, Material mat)
        {
            // Nothing is created when there are no triangles.
            if (t.Count == 0) return;
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(v);
            mesh.SetTriangles(t, 0);
            mesh.RecalculateNormals();
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>Three-section tram template, built out of sight.</summary>
        GameObject TramModel(Color color)
        {
            var root = new GameObject("Tram");
            // Built 3000 m below ground so the template is never seen during the single frame it
            // exists.
            root.transform.position = new Vector3(0f, -3000f, 0f);
            for (int i = 0; i < 3; i++)
            {
                // Three sections centred at z = -7.2, 0 and 7.2, each 6.9 m long.
                float z = (i - 1) * 7.2f;
                Tint(Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1.75f, z), new Vector3(2.4f, 2.7f, 6.9f), bodyMaterial), color);
                Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 2.05f, z), new Vector3(2.42f, 1f, 6f), glass);
                Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 3.2f, z), new Vector3(1.6f, 0.25f, 4f), metal);
            }
            Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 4.2f, 0f), new Vector3(0.05f, 0.05f, 4f), metal);
            return root;
        }

        internal GameObject TrainCar(Color color, float length, bool cab, bool longDistance)
        {
            var root = new GameObject(cab ? "Triebwagen" : "Wagen");
            // Long-distance cars are mostly white with a full-color stripe; S-Bahn cars are full
            // color with a white stripe. The cab flag only changes the object's name.
            Tint(Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 2.1f, 0f), new Vector3(2.9f, 3.4f, length), bodyMaterial),
                longDistance ? Color.Lerp(Color.white, color, 0.25f) : color);
            Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 2.45f, 0f), new Vector3(2.92f, 1f, length * 0.92f), glass);
            Tint(Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1.25f, 0f), new Vector3(2.93f, 0.3f, length * 0.98f), bodyMaterial),
                longDistance ? color : Color.white);
            foreach (float z in new[] { -length * 0.33f, length * 0.33f })
                Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.45f, z), new Vector3(2.2f, 0.6f, 2.8f), metal);
            return root;
        }

        internal static void Tint(GameObject go, Color c)
        {
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", c);
            go.GetComponent<Renderer>().SetPropertyBlock(block);
        }

        internal Material Body => bodyMaterial;
        internal Material Metal => metal;
        internal Material Glass => glass;
        internal Material Concrete => concrete;

        internal GameObject FreightWagon(float length, System.Random rng)
        {
            var root = new GameObject("Gueterwagen");
            Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1.05f, 0f), new Vector3(2.7f, 0.3f, length), metal);
            foreach (float z in new[] { -length * 0.35f, length * 0.35f })
                Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.5f, z), new Vector3(2.1f, 0.6f, 2.4f), metal);
            Color[] colors =
            {
                new Color(0.75f, 0.2f, 0.15f), new Color(0.15f, 0.35f, 0.65f), new Color(0.2f, 0.5f, 0.3f),
                new Color(0.85f, 0.6f, 0.15f), new Color(0.6f, 0.6f, 0.6f), new Color(0.45f, 0.25f, 0.15f)
            };
            // The caller's random generator decides between one long box and two short ones and
            // picks their colors, so the same seed gives the same wagon.
            int boxes = rng.NextDouble() < 0.5 ? 1 : 2;
            float boxLength = boxes == 1 ? length * 0.9f : length * 0.44f;
            for (int i = 0; i < boxes; i++)
            {
                float z = boxes == 1 ? 0f : (i == 0 ? -1f : 1f) * length * 0.24f;
                Tint(Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 2.45f, z), new Vector3(2.5f, 2.6f, boxLength), bodyMaterial),
                    colors[rng.Next(colors.Length)]);
            }
            return root;
        }

        public State Capture()
        {
            // Saves the id counters as well, so restored and new objects keep unique ids.
            var state = new State { nextStop = nextStopId, nextLine = nextLineId };
            foreach (var stop in stops)
                state.stops.Add(new StopState { id = stop.Id, mode = (int)stop.Mode, segment = stop.Segment, name = stop.Name, position = stop.Position });
            foreach (var line in lines)
            {
                var ls = new LineState
                {
                    id = line.Id, mode = (int)line.Mode, vehicles = line.Vehicles, name = line.Name,
                    color = line.Color, takt = line.Takt, night = line.NightService
                };
                // Lines store stop ids, and Restore resolves them after the stops are rebuilt.
                foreach (var stop in line.Stops) ls.stops.Add(stop.Id);
                state.lines.Add(ls);
            }
            return state;
        }

        public void Restore(State s)
        {
            // Lines are removed first, which stops all runners and releases rail before the stops
            // they use vanish.
            foreach (var line in lines.ToArray()) RemoveLine(line);
            foreach (var stop in stops.ToArray())
            {
                foreach (var f in stop.Figures) if (f != null) Destroy(f);
                if (stop.View != null) Destroy(stop.View);
            }
            // The list is cleared directly instead of through RemoveStop, which avoids rebuilding
            // lines that are already gone.
            stops.Clear();
            if (s == null)
            {
                // A null state leaves an empty network, apart from station stops for the buildings
                // present.
                SyncStations();
                return;
            }
            var byId = new Dictionary<int, TransitStop>();
            foreach (var st in s.stops)
            {
                var stop = new TransitStop { Id = st.id, Mode = (TransitMode)st.mode, Segment = st.segment, Name = st.name, Position = st.position };
                if ((int)stop.Mode >= 2)
                {
                    // station stops belong to the building standing at the saved position
                    foreach (var b in CityStats.Buildings)
                    {
                        // A saved station stop reattaches to a building of the same station mode
                        // standing within 3 m (squared distance 9).
                        if (b != null && StationMode(b.Definition) == stop.Mode && (b.transform.position - st.position).sqrMagnitude < 9f)
                        {
                            stop.Station = b;
                            break;
                        }
                    }
                    // A station stop whose building is not found is dropped, and lines lose it
                    // when their ids are resolved.
                    if (stop.Station == null) continue;
                }
                else
                {
                    var seg = graph != null ? graph.Segment(st.segment) : null;
                    var facing = Vector3.right;
                    if (seg != null)
                    {
                        var curve = graph.CurveOf(seg);
                        // The shelter's rotation is not saved, so it is recomputed to face from
                        // the road centre towards the stop.
                        float t = curve.ClosestT(st.position, out _);
                        facing = RoadCurve.Flat(st.position) - curve.PointFlat(t);
                        facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.right;
                    }
                    stop.View = StopView(stop, Quaternion.LookRotation(facing));
                }
                stops.Add(stop);
                byId[stop.Id] = stop;
            }
            nextStopId = Mathf.Max(s.nextStop, nextStopId);
            nextLineId = Mathf.Max(s.nextLine, nextLineId);
            foreach (var ls in s.lines)
            {
                var line = new TransitLine
                {
                    Id = ls.id, Mode = (TransitMode)ls.mode, Name = ls.name, Color = ls.color,
                    Vehicles = Mathf.Max(1, ls.vehicles), Takt = ls.takt, NightService = ls.night
                };
                foreach (int id in ls.stops)
                    if (byId.TryGetValue(id, out var stop)) line.Stops.Add(stop);
                // Lines left with fewer than two resolvable stops are not restored.
                if (line.Stops.Count < 2) continue;
                lines.Add(line);
                RebuildLine(line);
            }
            // Adds stops for finished station buildings that the save did not mention.
            SyncStations();
            Changed?.Invoke();
        }

        [Serializable]
        public class StopState
        {
            public int id;
            public int mode;
            public string name;
            public Vector3 position;
            /// <summary>
            /// Defaults to -1 when no segment was set.
            /// </summary>
            public int segment = -1;
        }

        [Serializable]
        public class LineState
        {
            public int id;
            public int mode;
            public int vehicles;
            public string name;
            public Color color;
            public float takt;
            public List<int> stops = new List<int>();
            /// <summary>
            /// Defaults to true when a saved line does not set it.
            /// </summary>
            public bool night = true;
        }

        [Serializable]
        public class State
        {
            /// <summary>
            /// Restore keeps the larger of these counters and the current ones.
            /// </summary>
            public int nextStop;
            public int nextLine;
            public List<StopState> stops = new List<StopState>();
            public List<LineState> lines = new List<LineState>();
        }
    }
}
