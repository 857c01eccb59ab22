/*
 * Holds the road network as serialized lists of nodes, segments and crosswalks, keeps id
 * dictionaries and per-node segment lists derived from them, and builds the GameObjects that
 * display it. Edits such as AddRoad, ChangeType, RemoveSegment and MakeRoundabout change the
 * lists, gather the ids of the nodes they touched and pass them to RebuildAround. RebuildAround
 * recomputes trims, automatic crosswalks, segment meshes and junction meshes in that order. Events
 * report added and removed segments plus a Changed signal after each edit. Queries cover hit
 * tests, totals, ramp merge geometry, connected components and an A* path search, and
 * ApplyMaintenance ages the roads.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.World;
using UnityEngine;

namespace QuaveLor.Roads
{
    /// <summary>Straßen-, Kreuzungs- und Gehsteignetzwerk. Hält die Stile, baut die Ansicht.</summary>
    [DefaultExecutionOrder(-50)]
    public class RoadGraph : MonoBehaviour
    {
        [Header("Darstellung")]
        public Material concrete;
        public Material junctionSurface;
        [Tooltip("Bankett: Splitt-/Erdstreifen, der vom Gehweg ins Gelände abfällt")]
        public Material verge;
        [Tooltip("Pflaster für Plätze, an denen sich nur Fußwege treffen")]
        public Material pathSurface;
        public Material zebra;
        public Material bark;
        public Material leaves;
        /// <summary>
        /// Passed on to the view code; this class only stores it.
        /// </summary>
        public TrafficLightStyle trafficLights;

        /// <summary>
        /// The serialized lists are the source of truth; the per-node segment lists, the
        /// dictionaries and segment lengths are all rebuilt from them in RebuildAll.
        /// </summary>
        [SerializeField] private List<RoadNode> nodes = new();
        [SerializeField] private List<RoadSegment> segments = new();
        [SerializeField] private List<Crosswalk> crosswalks = new();
        /// <summary>
        /// One counter for nodes and segments alike, so an id is unique across both kinds.
        /// </summary>
        [SerializeField] private int nextId = 1;

        /// <summary>
        /// Lookups kept in step with the lists by CreateSegment, RemoveSegmentData and node
        /// creation, and rebuilt from scratch in RebuildAll.
        /// </summary>
        private readonly Dictionary<int, RoadNode> nodeById = new();
        private readonly Dictionary<int, RoadSegment> segmentById = new();
        /// <summary>
        /// Junction views keyed by node id; entries exist only for nodes where RebuildJunction
        /// decided a junction surface is needed.
        /// </summary>
        private readonly Dictionary<int, JunctionView> junctions = new();
        /// <summary>
        /// Reused by AddRoad for each call to RoadCurve.Intersections, which clears it first.
        /// </summary>
        private readonly List<(float, float)> hitBuffer = new();

        public static RoadGraph Instance { get; private set; }

        public IReadOnlyList<RoadSegment> Segments => segments;
        public IReadOnlyList<RoadNode> Nodes => nodes;
        public IReadOnlyList<Crosswalk> Crosswalks => crosswalks;

        /// <summary>
        /// Raised once per new segment, including the two pieces produced by SplitNear; Changed is
        /// raised once after a whole edit.
        /// </summary>
        public event System.Action<RoadSegment> SegmentAdded;
        public event System.Action<RoadSegment> SegmentRemoved;
        public event System.Action Changed;

        private Transform viewRoot;
        /// <summary>
        /// Incremented by every RebuildAround; IsMergeNode compares it with mergeCacheVersion to
        /// drop cached results after the graph changes.
        /// </summary>
        private int graphVersion;

        private void Awake()
        {
            // DefaultExecutionOrder(-50) runs this before scripts with the default order, so
            // Instance and the views exist when they start.
            Instance = this;
            RebuildAll();
        }

        // ----- Abfragen -----

        public RoadNode Node(int id)
        {
            // Unknown ids give null; callers such as CurveOf assume both ends of a segment exist.
            return nodeById.TryGetValue(id, out var n) ? n : null;
        }

        public RoadSegment Segment(int id)
        {
            return segmentById.TryGetValue(id, out var s) ? s : null;
        }

        public RoadCurve CurveOf(RoadSegment s)
        {
            // The curve is built anew on each call from the current node positions, elevations and
            // the stored control point, so it follows any node change.
            var a = Node(s.a);
            var b = Node(s.b);
            return new RoadCurve(a.position, s.control, b.position, a.elevation, b.elevation);
        }

        public float NodeHeight(RoadNode n)
        {
            return RoadCurve.Ground(n.position) + n.elevation;
        }

        /// <summary>Richtung, in die eine Straße an diesem Ende ausläuft (zeigt vom Knoten weg).</summary>
        public Vector3 OutDirection(RoadSegment s, int nodeId)
        {
            var c = CurveOf(s);
            // At end b the tangent at t = 1 is negated, so both ends return a flat direction
            // leading away from the node.
            if (nodeId == s.a)
            {
                return c.TangentFlat(0f);
            }
            return -c.TangentFlat(1f);
        }

        public float TotalLength
        {
            get
            {
                float sum = 0f;
                foreach (var s in segments)
                {
                    sum += s.length;
                }
                return sum;
            }
        }

        public float AverageCondition
        {
            get
            {
                // Length-weighted mean. Example: 100 m at 0.8 and 50 m at 0.2 give (80 + 10) / 150
                // = 0.6; an empty network reports 1.
                float sum = 0f;
                float len = 0f;
                foreach (var s in segments)
                {
                    sum += s.condition * s.length;
                    len += s.length;
                }
                return len > 0f ? sum / len : 1f;
            }
        }

        public float MonthlyUpkeep(float funding)
        {
            // Untyped segments cost 0.5 per metre. Example: 200 m at 0.5 with funding 0.8 gives
            // 100 × 0.8 = 80.
            float raw = 0f;
            foreach (var s in segments)
            {
                raw += s.length * (s.type != null ? s.type.upkeepPerMeter : 0.5f);
            }
            return raw * funding;
        }

        public int FindNode(Vector3 position, float radius)
        {
            // Distances are taken in the flat plane and must be strictly below the radius; -1
            // means no node was close enough.
            int best = -1;
            float bestDist = radius;
            Vector3 p = RoadCurve.Flat(position);
            foreach (var n in nodes)
            {
                float d = Vector3.Distance(p, n.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = n.id;
                }
            }
            return best;
        }

        public int FindSegment(Vector3 position, float radius, out float t, out float distance)
        {
            // distance starts at the radius, so only segments closer than that can win; -1 and t =
            // 0 are returned when none does.
            int best = -1;
            t = 0f;
            distance = radius;
            Vector3 p = RoadCurve.Flat(position);
            foreach (var s in segments)
            {
                var c = CurveOf(s);
                // Cheap bounds test first, widened by the road width (8 m when untyped), before
                // the costlier ClosestT search.
                if (!c.FlatBounds(radius + (s.type != null ? s.type.width : 8f)).Contains(p))
                {
                    continue;
                }
                float tt = c.ClosestT(position, out float d);
                if (d < distance)
                {
                    distance = d;
                    t = tt;
                    best = s.id;
                }
            }
            return best;
        }

        // ----- Bauen -----

        /// <summary>Fügt eine Straße zwischen zwei Ankern ein.</summary>
        public List<RoadSegment> AddRoad(RoadTypeDefinition type, RoadAnchor start, Vector3 control, RoadAnchor end, bool straight)
        {
            // Collects ids of every node whose surroundings change, so one RebuildAround at the
            // end covers resolving, splitting and creating.
            var created = new List<RoadSegment>();
            var touched = new HashSet<int>();

            // Resolving may create a node or split an existing road, so the graph can already have
            // changed before any new segment exists.
            int startNode = Resolve(start, touched);
            int endNode = Resolve(end, touched);
            // Both anchors resolving to the same node would give a loop of zero length, so nothing
            // is built. Roads already split while resolving still get their views rebuilt.
            if (startNode == endNode)
            {
                if (touched.Count > 0)
                {
                    RebuildAround(touched);
                    Changed?.Invoke();
                }
                return created;
            }

            // For a straight road the control point sits at the midpoint of the ends, which makes
            // the quadratic curve a straight line.
            var a = Node(startNode).position;
            var b = Node(endNode).position;
            Vector3 control2 = straight ? (a + b) * 0.5f : RoadCurve.Flat(control);
            var curve = new RoadCurve(a, control2, b, Node(startNode).elevation, Node(endNode).elevation);
            // Estimated length used to express hit positions in metres for the end-distance check
            // below.
            float lenEstimate = curve.ApproxLength(24);

            // Schnittpunkte mit bestehenden Straßen: dort entsteht ein gemeinsamer Knoten.
            var cuts = new List<(float t, int node)>();
            // Copy of the list, because SplitNear removes and adds segments while this loop runs.
            var candidates = new List<RoadSegment>(segments);
            foreach (var other in candidates)
            {
                // Roads that already meet either end of the new road are never cut by it.
                if (other.a == startNode || other.b == startNode || other.a == endNode || other.b == endNode)
                {
                    continue;
                }
                var oc = CurveOf(other);
                // Overlap of the flat bounds with a 1 m margin filters out roads that cannot cross
                // before sampling both curves.
                if (!oc.FlatBounds(1f).Intersects(curve.FlatBounds(1f)))
                {
                    continue;
                }
                RoadCurve.Intersections(curve, oc, hitBuffer, 40);
                foreach (var (t, u) in hitBuffer)
                {
                    // Hits within 4 m of either end are ignored. Example: with lenEstimate 100 m,
                    // a hit at t = 0.03 lies 3 m from the start and is skipped.
                    if (t * lenEstimate < 4f || (1f - t) * lenEstimate < 4f)
                    {
                        continue;
                    }
                    // Brücken/übereinander liegende Straßen kreuzen nur, wenn die Höhen passen.
                    if (Mathf.Abs(curve.Point(t).y - oc.Point(u).y) > 3f)
                    {
                        continue;
                    }
                    // SplitNear can also return an existing end node of the crossed road when the
                    // hit lies near that end; after the first accepted hit the loop stops, so each
                    // existing road is cut at most once.
                    int node = SplitNear(other.id, oc.PointFlat(u), touched);
                    if (node >= 0)
                    {
                        cuts.Add((t, node));
                    }
                    break;
                }
            }
            // Cuts are processed in order along the new road.
            cuts.Sort((x, y) => x.t.CompareTo(y.t));

            int current = startNode;
            float prevT = 0f;
            var remaining = curve;
            foreach (var (t, node) in cuts)
            {
                // Two cuts resolving to the same node would give a zero-length piece, so repeats
                // are skipped.
                if (node == current)
                {
                    continue;
                }
                // Rescales the global t to the remaining tail, whose own parameter runs over
                // [prevT, 1]. Example: cuts at 0.25 and 0.5 give local values 0.25 and then 0.25 /
                // 0.75 = 1/3.
                float localT = (t - prevT) / (1f - prevT);
                remaining.Split(localT, out var head, out var tail);
                // Each piece keeps the control point of its part of the split curve, so it keeps
                // the shape of the drawn road between its two nodes.
                created.Add(CreateSegment(type, current, node, head.C, 1f));
                remaining = tail;
                current = node;
                prevT = t;
            }
            // The last piece runs from the last cut to the end node, unless the last cut already
            // is the end node.
            if (current != endNode)
            {
                created.Add(CreateSegment(type, current, endNode, remaining.C, 1f));
            }

            // Ends of all new segments join the touched set so their trims, crosswalks and
            // junctions are rebuilt once the graph is complete.
            foreach (var s in created)
            {
                touched.Add(s.a);
                touched.Add(s.b);
            }
            RebuildAround(touched);
            // SegmentAdded fires only after the views are rebuilt, for the segments built here;
            // pieces from splits were already reported by SplitNear.
            foreach (var s in created)
            {
                SegmentAdded?.Invoke(s);
            }
            Changed?.Invoke();
            return created;
        }

        /// <summary>Ankergerät: an bestehender Straße (Straßen-Anker) oder an einem Knoten.</summary>
        private int Resolve(RoadAnchor anchor, HashSet<int> touched)
        {
            // Priority order: a known node id, a segment anchor (by id or, if that id is gone, a
            // road within 2 m), a node within 0.5 m, a road within 1 m at a similar elevation, and
            // otherwise a new free node.
            if (anchor.Node >= 0 && nodeById.ContainsKey(anchor.Node))
            {
                return anchor.Node;
            }
            if (anchor.Segment >= 0)
            {
                int segId = segmentById.ContainsKey(anchor.Segment) ? anchor.Segment
                    : FindSegment(anchor.Position, 2f, out _, out _);
                if (segId >= 0)
                {
                    return SplitNear(segId, anchor.Position, touched);
                }
            }
            int nodeHit = FindNode(anchor.Position, 0.5f);
            if (nodeHit >= 0)
            {
                return nodeHit;
            }
            int sid = FindSegment(anchor.Position, 1f, out float t, out _);
            // Joining a road found by position requires the anchor's elevation to differ from the
            // road's elevation at that point by less than 1.5.
            if (sid >= 0 && Mathf.Abs(CurveOf(Segment(sid)).Elevation(t) - anchor.Elevation) < 1.5f)
            {
                return SplitNear(sid, anchor.Position, touched);
            }
            // New nodes are stored flat; height comes from the ground plus the elevation.
            var n = new RoadNode
            {
                id = nextId++,
                position = RoadCurve.Flat(anchor.Position),
                elevation = anchor.Elevation,
            };
            nodes.Add(n);
            nodeById[n.id] = n;
            return n.id;
        }

        /// <summary>Teilt eine Straße am Punkt in zwei. Liegt der Punkt nahe am Ende, wird der Knoten wiederverwendet.</summary>
        private int SplitNear(int segmentId, Vector3 position, HashSet<int> touched, bool exact = false)
        {
            var s = Segment(segmentId);
            var curve = CurveOf(s);
            // Only t is needed; the split point is the curve point nearest the given position.
            float t = curve.ClosestT(position, out _);
            // Snap radius at the ends: 3 m when exact, otherwise at least 3 m and the road width
            // plus 7. Example: an 8 m road snaps within 15 m.
            float near = exact ? 3f : Mathf.Max(3f, Width(s) + 7f);
            if (t * s.length < near)
            {
                // Between 3 m and the snap radius the end node is reused only if other roads meet
                // there; a dead end at that distance is split instead of extended.
                if (t * s.length < 3f || Node(s.a).segments.Count > 1)
                {
                    return s.a;
                }
            }
            if ((1f - t) * s.length < near)
            {
                if ((1f - t) * s.length < 3f || Node(s.b).segments.Count > 1)
                {
                    return s.b;
                }
            }

            // The new node lies exactly on the old curve at t, with elevation interpolated there
            // by Split.
            curve.Split(t, out var head, out var tail);
            var mid = new RoadNode
            {
                id = nextId++,
                position = head.B,
                elevation = head.ElevationB,
            };
            nodes.Add(mid);
            nodeById[mid.id] = mid;

            // Fußgängerstreifen wandern auf das Teilstück, auf dem sie liegen.
            float originalLength = s.length * t;
            // Captured before RemoveSegmentData, which deletes the crosswalks of the old segment.
            var movedCrosswalks = crosswalks.FindAll(c => c.segment == s.id);
            RemoveSegmentData(s);
            // Both pieces inherit type and condition; their lengths are recomputed in
            // CreateSegment.
            var s1 = CreateSegment(s.type, s.a, mid.id, head.C, s.condition);
            var s2 = CreateSegment(s.type, mid.id, s.b, tail.C, s.condition);
            foreach (var c in movedCrosswalks)
            {
                // Example: with the split at 40 m, a crosswalk at 55 m moves to the second piece
                // at 15 m, and one at 20 m stays on the first piece.
                if (c.distance < originalLength)
                {
                    c.segment = s1.id;
                }
                else
                {
                    c.segment = s2.id;
                    c.distance -= originalLength;
                }
                crosswalks.Add(c);
            }

            // Both old ends and the new node are reported, since trims at all three depend on the
            // new layout.
            touched.Add(s.a);
            touched.Add(s.b);
            touched.Add(mid.id);
            SegmentAdded?.Invoke(s1);
            SegmentAdded?.Invoke(s2);
            return mid.id;
        }

        private RoadSegment CreateSegment(RoadTypeDefinition type, int a, int b, Vector3 control, float condition)
        {
            // The segment gets no view here; RebuildSegmentView creates one when the caller
            // rebuilds around its nodes.
            var s = new RoadSegment
            {
                id = nextId++,
                a = a,
                b = b,
                control = RoadCurve.Flat(control),
                type = type,
                condition = condition,
            };
            segments.Add(s);
            segmentById[s.id] = s;
            Node(a).segments.Add(s.id);
            Node(b).segments.Add(s.id);
            // Length is computed after both nodes know the segment, using the curve between the
            // node positions.
            s.length = CurveOf(s).ApproxLength(24);
            return s;
        }

        private void RemoveSegmentData(RoadSegment s)
        {
            // Nodes are left in place even if they lose their last segment; callers such as
            // RemoveSegment delete orphaned nodes themselves.
            segments.Remove(s);
            segmentById.Remove(s.id);
            Node(s.a)?.segments.Remove(s.id);
            Node(s.b)?.segments.Remove(s.id);
            // Fußgängerstreifen gehen mit ihrer Straße verloren.
            crosswalks.RemoveAll(c => c.segment == s.id);
            if (s.view != null)
            {
                DestroyObject(s.view.gameObject);
            }
            // Raised after the view has been destroyed and the segment removed from every list.
            SegmentRemoved?.Invoke(s);
        }

        /// <summary>Baut eine bestehende Straße um. Gewachsene Gebäude, die der breiteren Straße im Weg stehen, werden abgerissen.</summary>
        public bool ChangeType(int id, RoadTypeDefinition type, out string reason)
        {
            // Returns false with a reason for a missing segment or type, the same type, or a
            // change between highway and city road or between footpath and road.
            reason = null;
            var s = Segment(id);
            if (s == null || type == null)
            {
                reason = "Keine Straße";
                return false;
            }
            if (s.type == type)
            {
                reason = "Ist schon eine " + type.displayName;
                return false;
            }
            if (s.type != null && s.type.isHighway != type.isHighway)
            {
                reason = "Autobahn und Stadtstraßen lassen sich nicht ineinander umwandeln";
                return false;
            }
            if (s.type != null && s.type.footpath != type.footpath)
            {
                reason = "Fußwege und Straßen lassen sich nicht ineinander umwandeln";
                return false;
            }

            // Buildings to clear are collected first and destroyed only once every check has
            // passed.
            var clear = new List<PlacedBuilding>();
            if (!CheckWidth(s, type, clear, out reason))
            {
                return false;
            }
            foreach (var b in clear)
            {
                if (b != null)
                {
                    DestroyObject(b.gameObject);
                }
            }

            // A rebuilt road starts at full condition; both ends are rebuilt because trims and
            // junctions depend on width.
            s.type = type;
            s.condition = 1f;
            var touched = new HashSet<int> { s.a, s.b };
            RebuildAround(touched);
            Changed?.Invoke();
            return true;
        }

        /// <summary>Prüft, ob breitere Fahrbahnen möglich sind. „clear“ sammelt die gewachsenen Gebäude, die dafür weichen müssen.</summary>
        public bool CheckWidth(RoadSegment s, RoadTypeDefinition type, List<PlacedBuilding> clear, out string reason)
        {
            reason = null;
            // Required clearance from the centre line: half the new width plus 0.2. Example: a 12
            // m road needs 6.2 m.
            float w = type.width * 0.5f + 0.2f;
            // Keeping or reducing the width always passes without checking buildings; an untyped
            // segment is always checked.
            if (s.type != null && type.width <= s.type.width)
            {
                return true;
            }
            var curve = CurveOf(s);
            foreach (var b in CityStats.Buildings)
            {
                if (b == null || b.Definition == null)
                {
                    continue;
                }
                var pos = b.transform.position;
                // Buildings more than w + 40 outside the curve's control-point bounds are skipped
                // before the nearest-point search.
                if (!curve.FlatBounds(w + 40f).Contains(new Vector3(pos.x, 0f, pos.z)))
                {
                    continue;
                }
                curve.ClosestT(pos, out float d);
                // A building is in the way when its centre distance minus its smaller half extent
                // is below w. Example: d = 9 with half sizes 4 and 6 gives 9 - 4 = 5 < 6.2.
                float reach = Mathf.Min(b.LocalHalfSize.x, b.LocalHalfSize.y);
                if (d - reach >= w)
                {
                    continue;
                }
                // A single building that has not grown blocks the change entirely; grown ones are
                // only collected, and clear may be null.
                if (!b.Grown)
                {
                    reason = b.Definition.displayName + " steht der breiteren Straße im Weg";
                    return false;
                }
                clear?.Add(b);
            }
            return true;
        }

        public void RemoveSegment(int id)
        {
            var s = Segment(id);
            if (s == null)
            {
                return;
            }
            // RemoveSegmentData has already taken the segment out of both node lists, so the
            // counts checked below exclude it.
            RemoveSegmentData(s);
            var touched = new HashSet<int> { s.a, s.b };
            foreach (int nid in new[] { s.a, s.b })
            {
                var n = Node(nid);
                // Nodes left without segments are deleted with their junction view and dropped
                // from touched, so RebuildAround does not look them up.
                if (n != null && n.segments.Count == 0)
                {
                    nodes.Remove(n);
                    nodeById.Remove(nid);
                    if (junctions.TryGetValue(nid, out var jv))
                    {
                        DestroyObject(jv.gameObject);
                        junctions.Remove(nid);
                    }
                    touched.Remove(nid);
                }
            }
            RebuildAround(touched);
            Changed?.Invoke();
        }

        // ----- Kreisverkehr (Straßenknoten) -----

        public bool IsRoundaboutNode(RoadNode n)
        {
            // A node counts as a roundabout node if any of its segments has a roundabout type.
            if (n == null)
            {
                return false;
            }
            foreach (int id in n.segments)
            {
                var s = Segment(id);
                if (s != null && s.type != null && s.type.roundabout)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Prüft eine Kreuzung für den Umbau zum Kreisverkehr. Liefert den Grund, wenn es nicht geht.</summary>
        public string CheckRoundabout(int nodeId, float radius)
        {
            // Returns null when the conversion is allowed, otherwise the first reason found in
            // this order of checks.
            var n = Node(nodeId);
            if (n == null)
            {
                return "Hier ist keine Kreuzung";
            }
            if (IsRoundaboutNode(n))
            {
                return "Hier ist schon ein Kreisverkehr";
            }
            // Three to six roads are required, the node must not be raised more than 0.5, and no
            // two-way highway may meet there.
            if (n.segments.Count < 3)
            {
                return "Nur an Kreuzungen und Einmündungen (ab drei Straßen)";
            }
            if (n.segments.Count > 6)
            {
                return "Zu viele Straßen an dieser Kreuzung";
            }
            if (n.elevation > 0.5f)
            {
                return "Nicht auf Brücken";
            }
            foreach (int id in n.segments)
            {
                var s = Segment(id);
                if (s.type != null && s.type.isHighway && !s.type.oneWay)
                {
                    return "Nicht an Autobahnen";
                }
                // Each arm must be at least 12 m longer than the radius so that splitting at the
                // radius leaves a usable road.
                if (s.length < radius + 12f)
                {
                    return "Eine Zufahrt ist zu kurz für den Kreisverkehr";
                }
            }
            return null;
        }

        /// <summary>
        /// Macht aus einer Kreuzung einen Kreisverkehr: ein kreisrunder Ring, an dem
        /// jede Zufahrt endet. Liefert die Knoten des Rings.
        /// </summary>
        public List<int> MakeRoundabout(int nodeId, RoadTypeDefinition ringType, float radius, out string reason)
        {
            // On failure the returned list is empty and reason is set, with a fallback message
            // when only the ring type is missing.
            var ring = new List<int>();
            reason = CheckRoundabout(nodeId, radius);
            if (reason != null || ringType == null)
            {
                reason ??= "Kein Kreisverkehr-Straßentyp";
                return ring;
            }

            var n = Node(nodeId);
            var center = n.position;
            var touched = new HashSet<int>();
            var arms = new List<int>();

            // Jede Zufahrt wird dort geteilt, wo sie den Radius schneidet.
            foreach (int sid in new List<int>(n.segments))
            {
                var s = Segment(sid);
                var c = CurveOf(s);
                // An arc-length table turns the distance along the arm into a curve parameter,
                // since t alone is not proportional to distance.
                var table = new List<float>();
                c.BuildArcTable(table, 64);
                // Distance of the ring crossing measured from end a. Example: an 80 m arm ending
                // at the node (end b) with radius 15 is split at 65 m.
                float at = s.a == nodeId ? radius : s.length - radius;
                float t = RoadCurve.TAtDistance(table, at);
                // exact limits end snapping to 3 m, so the arm is split at the ring instead of
                // snapping to its end.
                arms.Add(SplitNear(sid, c.PointFlat(t), touched, exact: true));
            }

            // Die Stücke innerhalb des Rings und der alte Knoten verschwinden.
            foreach (int sid in new List<int>(n.segments))
            {
                // After the splits, the node's segments are the stubs inside the ring; they go,
                // and the centre node with its junction view follows.
                RemoveSegmentData(Segment(sid));
            }
            nodes.Remove(n);
            nodeById.Remove(nodeId);
            if (junctions.TryGetValue(nodeId, out var oldView))
            {
                DestroyObject(oldView.gameObject);
                junctions.Remove(nodeId);
            }
            touched.Remove(nodeId);

            // Zufahrten nach ihrem Winkel um die Mitte ordnen.
            arms.Sort((x, y) => Angle(Node(x).position - center).CompareTo(Angle(Node(y).position - center)));

            // Zwischen zwei Zufahrten Hilfsknoten einfügen, sodass kein Ringstück mehr als 90° überspannt.
            var ringNodes = new List<int>();
            // Arms are sorted by Angle, i.e. counterclockwise from +x in the x–z plane, so
            // consecutive entries are neighbours on the ring.
            for (int i = 0; i < arms.Count; i++)
            {
                int a = arms[i];
                int b = arms[(i + 1) % arms.Count];
                ringNodes.Add(a);
                float a1 = Angle(Node(a).position - center);
                // Repeat wraps the difference into [0, 360), so the gap from the last arm back to
                // the first is measured correctly.
                float d = Mathf.Repeat(Angle(Node(b).position - center) - a1, 360f);
                // Helpers split each gap into equal parts of at most 90°. Example: a 200° gap
                // gives ceil(2.22) - 1 = 2 helpers, 66.7° apart.
                int quarters = Mathf.CeilToInt(d / 90f) - 1;
                for (int q = 1; q <= quarters; q++)
                {
                    // Helper nodes sit on the circle at ground level, spaced evenly between the
                    // two arm angles.
                    float ang = (a1 + d * q / (quarters + 1)) * Mathf.Deg2Rad;
                    var node = new RoadNode
                    {
                        id = nextId++,
                        position = center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * radius,
                        elevation = 0f,
                    };
                    nodes.Add(node);
                    nodeById[node.id] = node;
                    ringNodes.Add(node.id);
                }
            }

            // Segmente: der Kontrollpunkt liegt im Schnitt der Kreistangenten an beiden Enden.
            var created = new List<RoadSegment>();
            for (int i = 0; i < ringNodes.Count; i++)
            {
                int a = ringNodes[i];
                int b = ringNodes[(i + 1) % ringNodes.Count];
                var pa = Node(a).position;
                var pb = Node(b).position;
                float half = Mathf.Repeat(Angle(pb - center) - Angle(pa - center), 360f) * 0.5f;
                Vector3 dir = ((pa - center).normalized + (pb - center).normalized).normalized;
                // Tangents at both ends meet on the bisector at radius / cos(half). Example: a 90°
                // span gives half = 45° and a control point at about 1.414 × radius; the 0.2 floor
                // caps it at 5 × radius.
                Vector3 control = center + dir * (radius / Mathf.Max(0.2f, Mathf.Cos(half * Mathf.Deg2Rad)));
                // Each ring segment runs from a node to its counterclockwise neighbour, the last
                // one closing back to the first.
                created.Add(CreateSegment(ringType, a, b, control, 1f));
                touched.Add(a);
                touched.Add(b);
            }

            RebuildAround(touched);
            foreach (var s in created)
            {
                SegmentAdded?.Invoke(s);
            }
            Changed?.Invoke();

            ring.AddRange(ringNodes);
            return ring;
        }

        private static float Angle(Vector3 d)
        {
            // Degrees in the x–z plane, from -180 to 180, measured from +x towards +z.
            return Mathf.Atan2(d.z, d.x) * Mathf.Rad2Deg;
        }

        // ----- Fußgängerstreifen -----

        public Crosswalk AddCrosswalk(int segmentId, float distance)
        {
            // New crosswalks are manual, so RefreshAutoCrosswalks never removes them.
            var c = new Crosswalk { segment = segmentId, distance = distance, manual = true };
            crosswalks.Add(c);
            RebuildSegmentView(Segment(segmentId));
            return c;
        }

        public void MoveCrosswalk(Crosswalk cw, float distance)
        {
            var s = Segment(cw.segment);
            // Kept 1.6 m clear of the trimmed ends. Example: length 60, trims 5 and 7 allow 6.6 to
            // 51.4.
            cw.distance = Mathf.Clamp(distance, s.trimA + 1.6f, s.length - s.trimB - 1.6f);
            cw.manual = true;
            RebuildSegmentView(s);
        }

        public void RemoveCrosswalk(Crosswalk cw)
        {
            // The marker at -1000 is what RefreshAutoCrosswalks checks (below -500); it suppresses
            // automatic crosswalks on the whole segment, and FindCrosswalk skips it because its
            // distance is negative.
            crosswalks.Remove(cw);
            // Von Hand gelöscht: auch der automatische Streifen an dieser Stelle bleibt weg.
            crosswalks.Add(new Crosswalk { segment = cw.segment, distance = -1000f, manual = true });
            RebuildSegmentView(Segment(cw.segment));
        }

        /// <summary>Der nächste Fußgängerstreifen in der Nähe eines Punkts in der Welt.</summary>
        public Crosswalk FindCrosswalk(Vector3 position, float radius)
        {
            // Crosswalk distances are arc lengths, so each one is located through a fresh
            // arc-length table of its segment.
            Crosswalk best = null;
            float bestDist = radius;
            foreach (var c in crosswalks)
            {
                var s = Segment(c.segment);
                if (s == null || c.distance < 0f)
                {
                    continue;
                }
                var curve = CurveOf(s);
                var table = new List<float>();
                curve.BuildArcTable(table, 64);
                var p = curve.PointFlat(RoadCurve.TAtDistance(table, c.distance));
                float d = Vector3.Distance(p, RoadCurve.Flat(position));
                if (d < bestDist)
                {
                    bestDist = d;
                    best = c;
                }
            }
            return best;
        }

        private bool HasCrosswalkNear(RoadSegment s, float distance, float radius)
        {
            // Manual and automatic crosswalks both count; markers at -1000 are never near a real
            // position.
            foreach (var c in crosswalks)
            {
                if (c.segment == s.id && Mathf.Abs(c.distance - distance) < radius)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>An Kreuzungen (ab drei Fahrbahnen) und dort, wo Fußwege an Straßen anschließen,
        /// entstehen automatische Fußgängerstreifen. Ein von Hand gelöschter Streifen bleibt als
        /// Markierung stehen, damit er nicht bei jedem Umbauen der Kreuzung von allein wiederkommt.</summary>
        private void RefreshAutoCrosswalks(RoadNode n)
        {
            // Intersection: three or more car roads. Lot: one or two car roads with at least one
            // footpath also present.
            int cars = CarSegments(n);
            bool intersection = cars >= 3;
            bool lot = !intersection && cars >= 1 && cars < n.segments.Count;
            foreach (int sid in n.segments)
            {
                var s = Segment(sid);
                bool atA = s.a == n.id;
                float trim = atA ? s.trimA : s.trimB;
                float d = lot
                    // Wo ein Fußweg anschließt: direkt am Rand des Knotens.
                    ? (atA ? trim : s.length - trim)
                    // Sonst 1,8 m hinter dem Rand der Kreuzung.
                    : (atA ? trim + 1.8f : s.length - trim - 1.8f);
                // Automatische Streifen auf dieser Hälfte der Straße werden neu gesetzt.
                crosswalks.RemoveAll(c => c.segment == sid && !c.manual && (atA ? c.distance < s.length * 0.5f : c.distance >= s.length * 0.5f));
                // Automatic crosswalks go only on ordinary roads, not highways, roundabout rings
                // or footpaths, and only if the road extends more than 6 m past the trim.
                bool road = s.type != null && !s.type.isHighway && !s.type.roundabout && !s.type.footpath;
                if ((intersection || lot) && road && s.length > trim + 6f)
                {
                    // At footpath junctions any crosswalk within 1 m blocks a new one, elsewhere
                    // within 6 m. Example: trim 7 at end a of an intersection puts the crosswalk
                    // at 8.8 m.
                    if (!HasCrosswalkNear(s, d, lot ? 1f : 6f)
                        && !crosswalks.Exists(c => c.segment == sid && c.manual && c.distance < -500f))
                    {
                        crosswalks.Add(new Crosswalk { segment = sid, distance = d, manual = false });
                    }
                }
            }
        }

        // ----- Aufbau -----

        public int NextId => nextId;

        public void Import(List<RoadNode> newNodes, List<RoadSegment> newSegments, List<Crosswalk> newCrosswalks, int newNextId)
        {
            // The lists are adopted as given; RebuildAll derives node segment lists, lookups,
            // lengths and views from them.
            nodes = newNodes;
            segments = newSegments;
            crosswalks = newCrosswalks;
            nextId = newNextId;
            RebuildAll();
        }

        public void ClearAll()
        {
            nodes.Clear();
            segments.Clear();
            crosswalks.Clear();
            // With the lists empty, RebuildAll leaves only an empty view root.
            nextId = 1;
            RebuildAll();
        }

        public void RebuildAll()
        {
            nodeById.Clear();
            segmentById.Clear();
            junctions.Clear();
            foreach (var n in nodes)
            {
                // Node segment lists are not serialized, so they are recreated here from the
                // segments' end ids; ends that name no known node are skipped.
                n.segments = new List<int>();
                nodeById[n.id] = n;
            }
            foreach (var s in segments)
            {
                segmentById[s.id] = s;
                Node(s.a)?.segments.Add(s.id);
                Node(s.b)?.segments.Add(s.id);
            }
            foreach (var s in segments)
            {
                s.length = CurveOf(s).ApproxLength(24);
                // All views are thrown away with the root below, so each segment gets a fresh view
                // in RebuildAround.
                s.view = null;
            }
            if (viewRoot != null)
            {
                DestroyObject(viewRoot.gameObject);
            }
            // A child with the root's name is removed as well, even when viewRoot is not set.
            var oldRoot = transform.Find("Strassen-Ansicht");
            if (oldRoot != null)
            {
                DestroyObject(oldRoot.gameObject);
            }
            viewRoot = new GameObject("Strassen-Ansicht").transform;
            viewRoot.SetParent(transform, false);
            // Outside play mode DontSave keeps generated views out of the saved scene; the views
            // created later copy these flags.
            if (!Application.isPlaying)
            {
                viewRoot.gameObject.hideFlags = HideFlags.DontSave;
            }

            // Passing every node id makes RebuildAround recompute all trims, crosswalks, segments
            // and junctions.
            var all = new HashSet<int>();
            foreach (var n in nodes)
            {
                all.Add(n.id);
            }
            RebuildAround(all);
            Changed?.Invoke();
        }

        /// <summary>Von außen gemeldete Änderung (z. B. Eingabe-Werkzeuge): nur die Ansicht neu bauen.</summary>
        public void RebuildViewsAround(HashSet<int> nodeIds)
        {
            RebuildAround(nodeIds);
            Changed?.Invoke();
        }

        private void RebuildAround(HashSet<int> nodeIds)
        {
            // Order matters: trims must exist before crosswalks are placed relative to them, both
            // before segment meshes are built, and junction meshes come last.
            graphVersion++;
            var affected = new HashSet<RoadSegment>();
            foreach (int id in nodeIds)
            {
                var n = Node(id);
                if (n != null)
                {
                    foreach (int sid in n.segments)
                    {
                        // Segments shared by two listed nodes are collected once; both of their
                        // ends get new trims.
                        affected.Add(Segment(sid));
                    }
                }
            }

            foreach (var s in affected)
            {
                s.trimA = NodeTrim(Node(s.a), s);
                s.trimB = NodeTrim(Node(s.b), s);
            }
            foreach (int id in nodeIds)
            {
                var n = Node(id);
                if (n != null)
                {
                    RefreshAutoCrosswalks(n);
                }
            }
            foreach (var s in affected)
            {
                RebuildSegmentView(s);
            }
            foreach (int id in nodeIds)
            {
                var n = Node(id);
                if (n != null)
                {
                    RebuildJunction(n);
                }
            }
        }

        /// <summary>Wie weit die Fahrbahn am Knoten zurückweichen muss: an Schnittpunkten der Fahrbahnränder.</summary>
        private float NodeTrim(RoadNode n, RoadSegment s)
        {
            // Returns how far the paved road is cut back from the node so that it meets the
            // junction surface instead of overlapping other roads.
            int cars = CarSegments(n);
            bool foot = IsFootpath(s);
            // Ein Fußweg endet am Rand der breitesten Fahrbahn.
            if (foot && cars > 0)
            {
                // Example: a footpath at a node with car roads of widths 8 and 12 stops 6 m from
                // the node.
                float solo = 0f;
                foreach (int sid in n.segments)
                {
                    if (!IsFootpath(Segment(sid)))
                    {
                        solo = Mathf.Max(solo, Width(Segment(sid)) * 0.5f);
                    }
                }
                return solo;
            }
            // For footpaths every segment counts (the node then has no car roads); for car roads
            // only car roads count.
            int fahrbahnen = foot ? n.segments.Count : cars;
            // Dead ends and single car roads keep their full length, as do merge nodes below.
            if (fahrbahnen <= 1)
            {
                return 0f;
            }
            if (IsMergeNode(n, out _))
            {
                return 0f;
            }
            float maxWidth = 0f;
            foreach (int sid in n.segments)
            {
                // Car roads take the widest car road; footpaths take the widest segment of any
                // kind.
                if (foot || !IsFootpath(Segment(sid)))
                {
                    maxWidth = Mathf.Max(maxWidth, Width(Segment(sid)));
                }
            }
            var outS = OutDirection(s, n.id);
            // Ab drei Fahrbahnen weicht jede mindestens um die halbe größte Breite zurück.
            // Zwei gleich breite, fast gerade fortlaufende Straßen bleiben ungekürzt.
            float trim = fahrbahnen == 2 ? 0f : maxWidth * 0.5f + 1.5f;
            foreach (int sid in n.segments)
            {
                if (sid == s.id)
                {
                    continue;
                }
                var o = Segment(sid);
                if (!foot && IsFootpath(o))
                {
                    continue;
                }
                // The angle between out directions is 180 for a straight continuation and small
                // for roads leaving side by side.
                float angle = Vector3.Angle(outS, OutDirection(o, n.id));
                if (fahrbahnen == 2 && angle > 160f && Mathf.Approximately(Width(s), Width(o)))
                {
                    return 0f;
                }
                // Distance along the road where the edges of the two roads meet. Example: widths 8
                // and 12 at 90° give (5 + 0.6) / tan 45° = 5.6; at 30° it is about 20.9. The clamp
                // keeps tan away from 0.
                float v = ((Width(s) + Width(o)) * 0.25f + 0.6f)
                    / Mathf.Tan(Mathf.Clamp(angle, 12f, 179f) * 0.5f * Mathf.Deg2Rad);
                // Mit Einbahnen wird weniger weit zurückgesetzt.
                bool oneWay = (s.type != null && s.type.oneWay) || (o.type != null && o.type.oneWay);
                // The result is capped at 1.2 times the widest road when a one-way road is
                // involved, 4 times otherwise.
                trim = Mathf.Max(trim, Mathf.Min(v, maxWidth * (oneWay ? 1.2f : 4f)));
            }
            // Bei zwei Fahrbahnen bleibt ein Mindestabstand.
            return Mathf.Max(trim, fahrbahnen == 2 ? maxWidth * 0.45f : 0f);
        }

        public static float Width(RoadSegment s)
        {
            // Untyped segments count as 8 m wide, the same default used elsewhere in this class.
            return s.type != null ? s.type.width : 8f;
        }

        public static bool IsFootpath(RoadSegment s)
        {
            // Null-safe, so lookups of unknown ids count as car roads in CarSegments.
            return s != null && s.type != null && s.type.footpath;
        }

        /// <summary>Zahl der Straßen mit Fahrbahn am Knoten (Fußwege zählen nicht).</summary>
        public int CarSegments(RoadNode n)
        {
            int count = 0;
            foreach (int sid in n.segments)
            {
                if (!IsFootpath(Segment(sid)))
                {
                    count++;
                }
            }
            return count;
        }

        public bool IsPathNode(RoadNode n)
        {
            // Nodes with no segments are not path nodes.
            return n.segments.Count > 0 && CarSegments(n) == 0;
        }

        /// <summary>Die zweispurige Hauptfahrbahn einer Autobahn (einbahnige Rampen zählen nicht).</summary>
        private static bool IsMainline(RoadSegment s)
        {
            return s != null && s.type != null && s.type.isHighway && !s.type.oneWay;
        }

        private static bool IsRamp(RoadSegment s)
        {
            return s != null && s.type != null && s.type.isHighway && s.type.oneWay;
        }

        /// <summary>Ein Knoten, an dem Rampen flach in eine durchgehende Autobahn einfädeln.</summary>
        public bool IsMergeNode(RoadNode n, out RoadSegment main)
        {
            // Results are cached per node until graphVersion changes; a cached null means the node
            // is no merge node.
            main = null;
            if (n == null || n.segments.Count < 3)
            {
                return false;
            }
            if (mergeCacheVersion != graphVersion)
            {
                mergeCache.Clear();
                mergeCacheVersion = graphVersion;
            }
            if (mergeCache.TryGetValue(n.id, out main))
            {
                return main != null;
            }
            bool result = ComputeMergeNode(n, out main);
            mergeCache[n.id] = result ? main : null;
            return result;
        }

        private bool ComputeMergeNode(RoadNode n, out RoadSegment main)
        {
            // A merge node has exactly two mainline segments and otherwise only ramps; any other
            // road rules it out.
            main = null;
            RoadSegment hauptA = null;
            RoadSegment hauptB = null;
            foreach (int sid in n.segments)
            {
                var s = Segment(sid);
                if (IsMainline(s))
                {
                    if (hauptA == null)
                    {
                        hauptA = s;
                    }
                    else if (hauptB == null)
                    {
                        hauptB = s;
                    }
                    else
                    {
                        return false;
                    }
                }
                else if (!IsRamp(s))
                {
                    return false;
                }
            }
            if (hauptA == null || hauptB == null)
            {
                return false;
            }
            var outA = OutDirection(hauptA, n.id);
            var outB = OutDirection(hauptB, n.id);
            // The two mainline pieces must continue almost straight, at least 160° apart.
            if (Vector3.Angle(outA, outB) < 160f)
            {
                return false;
            }
            foreach (int sid in n.segments)
            {
                var s = Segment(sid);
                if (!IsRamp(s))
                {
                    continue;
                }
                var o = OutDirection(s, n.id);
                // Every ramp must leave within 35° of one of the mainline directions.
                if (Mathf.Min(Vector3.Angle(o, outA), Vector3.Angle(o, outB)) > 35f)
                {
                    return false;
                }
            }
            // The first mainline found is reported; either would give the same frame in
            // MergeShape.
            main = hauptA;
            return true;
        }

        /// <summary>Über wie viel Abschnitt die verbreiterte Spur an den Hauptstrang rückt.</summary>
        public const float MergeTaper = 110f;
        /// <summary>
        /// Beyond this distance from a merge node a ramp point is left unchanged.
        /// </summary>
        private const float MergeReach = 320f;

        /// <summary>
        /// Ort der Rampenmitte und der Spurkante im Verzug zum Hauptstrang.
        /// Liefert false außerhalb des Verzugs (dort gilt der ganz normale Offset).
        /// </summary>
        public bool MergeShape(RoadSegment s, float distanceFromA, Vector3 raw,
            out Vector3 center, out float widthFactor, out Vector3 lane)
        {
            // For points outside the reach, or on non-ramps, center and lane stay equal to raw and
            // the width factor stays 1.
            lane = center = raw;
            widthFactor = 1f;
            if (!IsRamp(s))
            {
                return false;
            }
            bool blended = false;
            foreach (int which in new[] { s.a, s.b })
            {
                var n = Node(which);
                if (n == null || !IsMergeNode(n, out var hauptstrang))
                {
                    continue;
                }
                // Gap is the distance along the ramp from the merge node at this end.
                float gap = (which == s.a ? distanceFromA : s.length - distanceFromA);
                if (gap > MergeReach)
                {
                    continue;
                }
                var p = n.position;
                var hOut = OutDirection(hauptstrang, which);
                // side is the horizontal unit vector perpendicular to the mainline; along and
                // seite are the point's coordinates in that frame around the node.
                var sideVector = Vector3.Cross(Vector3.up, hOut);
                var side = sideVector.normalized;
                var rel = RoadCurve.Flat(raw);
                float along = Vector3.Dot(rel - p, hOut);
                float seite = Vector3.Dot(rel - p, side);
                float s0 = Mathf.Sign(seite);
                // A point exactly on the mainline axis takes its side from the ramp's far node,
                // and +1 if that is also on the axis.
                if (s0 == 0f)
                {
                    var sachgasse = Node(which == s.a ? s.b : s.a);
                    s0 = sachgasse != null ? Mathf.Sign(Vector3.Dot(sachgasse.position - p, side)) : 1f;
                    if (s0 == 0f)
                    {
                        s0 = 1f;
                    }
                }
                float dz = Width(hauptstrang) * 0.5f;
                float dm = Width(s);
                // innen is the lateral offset at which the ramp lies just beside the mainline
                // edge: half the mainline width plus half the ramp width plus 0.05.
                float innen = dz + dm * 0.5f + 0.05f;
                float w = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(gap / MergeTaper));
                float radiusM;
                float radiusL;
                // Within the taper the ramp widens from 0 at the node to full width at 110 m.
                // Example: gap 55 gives w = 0.5; mainline 20 and ramp 6 give center 11.5 and lane
                // lerp(4, 13.05, 0.5) ≈ 8.5.
                if (gap < MergeTaper)
                {
                    // Knapp am Einstieg: die verbreiterte Spur setzt aus der Breite der Rampe an.
                    widthFactor = w;
                    radiusM = dz + dm * w * 0.5f;
                    radiusL = Mathf.Lerp(Width(hauptstrang) * 0.2f, innen, w);
                }
                else
                {
                    // Davor: das Ende der Spur im Bogen an die Kante der Hauptfahrbahn herangeführt.
                    float join = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(MergeReach, MergeTaper, gap));
                    // The formula is a smoothed maximum of the current offset and innen, rounded
                    // over r = 9 m and never below either of them.
                    float an = Mathf.Abs(seite);
                    const float r = 9f;
                    float curve = (an + innen + Mathf.Sqrt((an - innen) * (an - innen) + r * r)) * 0.5f;
                    curve = Mathf.Lerp(curve, Mathf.Max(curve - r * 0.5f, innen),
                        Mathf.InverseLerp(192f, MergeTaper, gap));
                    // join is 0 at 320 m and 1 at 110 m, so the offset blends from the raw offset
                    // to the curved one while approaching the taper.
                    radiusM = radiusL = Mathf.Lerp(an, curve, join);
                }
                // The along-coordinate is kept and only the lateral offset changes; height comes
                // from the raw point.
                center = p + hOut * along + side * s0 * radiusM;
                lane = p + hOut * along + side * s0 * radiusL;
                center.y = raw.y;
                lane.y = raw.y;
                blended = true;
            }
            return blended;
        }

        private void RebuildSegmentView(RoadSegment s)
        {
            // Does nothing before RebuildAll has created the view root.
            if (s == null || viewRoot == null)
            {
                return;
            }
            if (s.view == null)
            {
                var go = new GameObject("Strasse " + s.id);
                go.transform.SetParent(viewRoot, false);
                go.hideFlags = viewRoot.gameObject.hideFlags;
                s.view = go.AddComponent<RoadSegmentView>();
                s.view.SegmentId = s.id;
            }
            // Mesh building is done by RoadMeshBuilder from the segment data, including the trims
            // and crosswalks set just before.
            RoadMeshBuilder.BuildSegment(this, s, s.view.gameObject, false, null);
            s.view.RefreshTint(s.condition);
        }

        private void RebuildJunction(RoadNode n)
        {
            // At pure footpath nodes all segments count; elsewhere only car roads.
            int cars = IsPathNode(n) ? n.segments.Count : CarSegments(n);
            RoadSegment basis = null;
            foreach (int sid in n.segments)
            {
                if (cars == n.segments.Count || !IsFootpath(Segment(sid)))
                {
                    basis = Segment(sid);
                    break;
                }
            }
            // Ab drei Straßen, oder bei zwei Straßen mit zurückgesetzter Fahrbahn, braucht es eine Kreuzungsfläche.
            bool needsJunction = cars >= 3 || (cars == 2 && basis != null && NodeTrim(n, basis) > 0f);
            // When no junction surface is needed, an existing view is removed so that it does not
            // remain after a node has lost roads.
            junctions.TryGetValue(n.id, out var view);
            if (!needsJunction)
            {
                if (view != null)
                {
                    DestroyObject(view.gameObject);
                    junctions.Remove(n.id);
                }
                return;
            }
            if (view == null)
            {
                var go = new GameObject("Kreuzung " + n.id);
                go.transform.SetParent(viewRoot, false);
                go.hideFlags = viewRoot.gameObject.hideFlags;
                view = go.AddComponent<JunctionView>();
                view.NodeId = n.id;
                junctions[n.id] = view;
            }
            RoadMeshBuilder.BuildJunction(this, n, view);
            view.RefreshTint(this);
        }

        public JunctionView JunctionAt(int nodeId)
        {
            return junctions.TryGetValue(nodeId, out var v) ? v : null;
        }

        private static void DestroyObject(GameObject go)
        {
            // Destroy is used only in play mode; in the editor DestroyImmediate removes the object
            // at once.
            if (Application.isPlaying)
            {
                Destroy(go);
            }
            else
            {
                DestroyImmediate(go);
            }
        }

        // ----- Funktionstüchtigkeit & Instandhaltung -----

        /// <summary>Monatliche Abnutzung. Mit voll finanzierter Instandhaltung verbessert sich der
        /// Zustand leicht; unterfinanziert verfällt er.</summary>
        public void ApplyMaintenance(float funding)
        {
            // A null CityServices instance skips the location-dependent wear and repair.
            var services = CityServices.Instance;

            foreach (var s in segments)
            {
                float delta;
                // Full funding or more gains condition. Example: funding 1.2 gives 0.25 × 0.2 +
                // 0.005 = 0.055 per month.
                if (funding >= 1f)
                {
                    const float gain = 0.25f;
                    delta = gain * (funding - 1f) + 0.005f; // leichte Pflege
                }
                else
                {
                    // Example: funding 0.5 gives -(0.06 + 0.015) scaled by 0.6 to 1.4, i.e.
                    // between -0.045 and -0.105.
                    float shortfall = 1f - funding;
                    const float wear = 0.12f;
                    delta = -(wear * shortfall + 0.015f) * Random.Range(0.6f, 1.4f);
                }
                if (services != null)
                {
                    // Services are sampled at the curve point t = 0.5; only losses are scaled by
                    // the wear factor, while repair is added in either case.
                    var mid = CurveOf(s).PointFlat(0.5f);
                    // Die Abnutzung hängt vom Ort ab; Reparaturdienste bessern aus.
                    if (delta < 0f)
                    {
                        delta *= services.RoadWearFactor(mid);
                    }
                    delta += services.RoadRepair(mid);
                }
                // Condition stays within 0 to 1; views are retinted at once, junctions after the
                // loop.
                s.condition = Mathf.Clamp01(s.condition + delta);
                if (s.view != null)
                {
                    s.view.RefreshTint(s.condition);
                }
            }
            foreach (var jv in junctions.Values)
            {
                if (jv != null)
                {
                    jv.RefreshTint(this);
                }
            }
        }

        /// <summary>Ordnet jedem Knoten die Nummer seiner Zusammenhangskomponente zu.</summary>
        public Dictionary<int, int> Components()
        {
            // Iterative depth-first search with an explicit stack; component numbers start at 0 in
            // the order nodes appear in the list, and a node without roads forms its own
            // component.
            var result = new Dictionary<int, int>();
            int next = 0;
            var stack = new Stack<int>();
            foreach (var n in nodes)
            {
                if (result.ContainsKey(n.id))
                {
                    continue;
                }
                stack.Push(n.id);
                result[n.id] = next;
                while (stack.Count > 0)
                {
                    var c = Node(stack.Pop());
                    foreach (int sid in c.segments)
                    {
                        var s = Segment(sid);
                        // Every segment is followed in both directions, including one-way roads
                        // and footpaths.
                        int other = s.a == c.id ? s.b : s.a;
                        if (!result.ContainsKey(other))
                        {
                            result[other] = next;
                            stack.Push(other);
                        }
                    }
                }
                next++;
            }
            return result;
        }

        /// <summary>Kürzester Weg zwischen zwei Knoten (A*, Luftlinie als Schätzung).</summary>
        public bool FindPath(int from, int to, List<(RoadSegment, bool aToB)> path)
        {
            // Returns false with an empty path for identical ends or unknown nodes; on success the
            // path lists segments from start to goal with the direction of travel.
            path.Clear();
            if (from == to || Node(from) == null || Node(to) == null)
            {
                return false;
            }
            pathCost.Clear();
            pathCame.Clear();
            pathOpen.Clear();
            pathCost[from] = 0f;
            var goal = Node(to).position;
            pathOpen.Push(from, Vector3.Distance(Node(from).position, goal));
            int steps = 0;
            // At most 20000 pops; a search that runs out of steps reports no path.
            while (pathOpen.Count > 0 && steps++ < 20000)
            {
                int cur = pathOpen.Pop(out float pr);
                float g = pathCost[cur];
                // Heap entries are never updated in place; an entry whose priority exceeds the
                // node's current best cost plus heuristic is out of date and skipped.
                if (pr > g + Vector3.Distance(Node(cur).position, goal) + 0.01f)
                {
                    continue;
                }
                if (cur == to)
                {
                    // Walks the predecessor records back from the goal, then reverses them into
                    // travel order.
                    int n = to;
                    while (n != from)
                    {
                        path.Add((pathCame[n].seg, pathCame[n].aToB));
                        n = pathCame[n].prev;
                    }
                    path.Reverse();
                    return true;
                }
                foreach (int sid in Node(cur).segments)
                {
                    var s = Segment(sid);
                    bool aToB = s.a == cur;
                    // Einbahn in die andere Richtung nicht benutzen.
                    if (s.type != null && s.type.oneWay && !aToB)
                    {
                        continue;
                    }
                    if (IsFootpath(s))
                    {
                        continue;
                    }
                    int other = aToB ? s.b : s.a;
                    // Highway metres cost half as much, so routes prefer highways when the detour
                    // is not too long.
                    float speed = s.type != null && s.type.isHighway ? 0.5f : 1f;
                    float cost = g + s.length * speed;
                    // A neighbour is only re-queued when the new cost is strictly lower.
                    if (pathCost.TryGetValue(other, out var old) && old <= cost)
                    {
                        continue;
                    }
                    pathCost[other] = cost;
                    pathCame[other] = (cur, s, aToB);
                    pathOpen.Push(other, cost + Vector3.Distance(Node(other).position, goal));
                }
            }
            return false;
        }

        // Wiederverwendete Hilfsspeicher für Wege- und Verschmelzungssuche (keine Speicherlast im Sekundentakt).
        private readonly Dictionary<int, float> pathCost = new();
        /// <summary>
        /// Shared by all FindPath calls and cleared at the start of each one.
        /// </summary>
        private readonly Dictionary<int, (int prev, RoadSegment seg, bool aToB)> pathCame = new();
        private readonly MinHeap pathOpen = new();
        private readonly Dictionary<int, RoadSegment> mergeCache = new();
        /// <summary>
        /// -1 differs from any graphVersion, so the first IsMergeNode call clears the cache.
        /// </summary>
        private int mergeCacheVersion = -1;

        /// <summary>Minimalheap für die offene Liste der Wegsuche: liefert immer den Eintrag mit der kleinsten Priorität.</summary>
        private sealed class MinHeap
        {
            /// <summary>
            /// Binary heap stored in a list: the parent of i is (i - 1) / 2 and its children are 2i
            /// + 1 and 2i + 2.
            /// </summary>
            private readonly List<(int id, float prio)> items = new();
            public int Count => items.Count;

            public void Clear()
            {
                items.Clear();
            }

            public void Push(int id, float priority)
            {
                // The new entry is sifted up by moving larger parents down into the hole and
                // writing it once at the end.
                items.Add((id, priority));
                int i = items.Count - 1;
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    if (items[parent].prio <= priority)
                    {
                        break;
                    }
                    items[i] = items[parent];
                    i = parent;
                }
                items[i] = (id, priority);
            }

            public int Pop(out float priority)
            {
                // Count must be positive; Pop reads the first entry without checking.
                var top = items[0];
                var last = items[items.Count - 1];
                items.RemoveAt(items.Count - 1);
                if (items.Count > 0)
                {
                    int i = 0;
                    while (true)
                    {
                        int l = i * 2 + 1;
                        int r = l + 1;
                        int smallest = i;
                        // The last entry is sifted down from the root: the smaller child moves up
                        // while it is smaller than that entry.
                        float bestPrio = last.prio;
                        if (l < items.Count && items[l].prio < bestPrio)
                        {
                            smallest = l;
                            bestPrio = items[l].prio;
                        }
                        if (r < items.Count && items[r].prio < bestPrio)
                        {
                            smallest = r;
                        }
                        if (smallest == i)
                        {
                            break;
                        }
                        items[i] = items[smallest];
                        i = smallest;
                    }
                    items[i] = last;
                }
                priority = top.prio;
                return top.id;
            }
        }
    }
}
