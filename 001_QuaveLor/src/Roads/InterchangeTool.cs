/*
 * Builds a motorway interchange: a bridge across a straight, two-way, ground-level highway, a
 * roundabout on each side, feeder stubs, and ramps that join the highway. While the tool is
 * active, Update looks up its dependencies each frame and finds the highway under the cursor. It
 * then runs Plan, Cost and Validate, draws the plan through the overlay, and calls Build on a left
 * click when nothing blocks. BuildAt runs the same chain without a preview or a money check.
 * Validate fills a set of grown buildings and trees, and Build destroys them after adding the
 * roads.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Cameras;
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Roads
{
    /// <summary>Anschlussstelle: Brücke über eine gerade Autobahn, je ein Kreisel beiderseits
    /// und vier Rampen zur Autobahn.</summary>
    public class InterchangeTool : MonoBehaviour
    {
        const float Clearance = 6.5f;      // Höhe der Brücke über der Autobahn
        const float BridgeHalf = 17f;      // halbe Brückenlänge
        /// <summary>
        /// Sideways distance of each roundabout centre from the highway centreline.
        /// </summary>
        const float RingOffset = 120f;
        const float RampReach = 270f;      // Abstand der Rampenenden entlang der Autobahn
        /// <summary>
        /// Distance along the highway of the control points that bend the curved ramps.
        /// </summary>
        const float RampControl = 100f;
        const float Feeder = 60f;          // Stichstraße vom Kreisverkehr nach außen

        RoadGraph graph;
        Camera worldCamera;
        CityEconomy economy;
        RoadToolOverlay overlay;

        RoadTypeDefinition cityType, rampType, ringType;

        public bool IsActive { get; private set; }
        public string Status { get; private set; }
        public string BlockReason { get; private set; }
        public event System.Action Changed;
        public event System.Action<string> Message;
        /// <summary>Zeigt, ob der Cursor auf einem HUD-Panel ist.</summary>
        public System.Func<bool> IsPointerOverUI { get; set; }

        /// <summary>
        /// Ready stays false until all three types are set, and until then Update and BuildAt only
        /// report that road types are missing.
        /// </summary>
        public void Setup(RoadTypeDefinition city, RoadTypeDefinition ramp, RoadTypeDefinition ring)
        {
            cityType = city; rampType = ramp; ringType = ring;
        }

        public bool Ready => cityType != null && rampType != null && ringType != null;

        public void Select()
        {
            IsActive = true;
            Changed?.Invoke();
        }

        public void Cancel()
        {
            if (!IsActive) return;
            IsActive = false;
            overlay?.Hide();
            Status = BlockReason = null;
            Changed?.Invoke();
        }

        void Update()
        {
            if (!IsActive) return;
            if (graph == null) graph = RoadGraph.Instance;
            if (worldCamera == null) worldCamera = Camera.main;
            if (economy == null) economy = FindAnyObjectByType<CityEconomy>();
            // Dependencies are looked up on each active frame until they are found. The view mode
            // manager is searched every frame.
            if (overlay == null) overlay = new RoadToolOverlay();
            var modes = FindAnyObjectByType<ViewModeManager>();
            if (modes != null && modes.Mode != ViewMode.Build) { Cancel(); return; }
            var mouse = Mouse.current;
            var keyboard = Keyboard.current;
            if (mouse == null || keyboard == null || graph == null || worldCamera == null) return;
            if (keyboard.escapeKey.wasPressedThisFrame) { EscapeKey.Consume(); Cancel(); return; }
            // Right click always cancels this tool and never deletes anything.
            if (BuildCameraController.RightClick) { Cancel(); return; }

            overlay.Begin();
            Status = "Anschlussstelle: gerade Autobahn anklicken · Rechtsklick: abbrechen";
            BlockReason = null;
            bool overUI = IsPointerOverUI != null && IsPointerOverUI();
            var ray = worldCamera.ScreenPointToRay(mouse.position.ReadValue());
            // overlay.End must follow every Begin, so both exits after Begin call it.
            if (overUI || !BuildGrid.RaycastGround(ray, out var point))
            { overlay.End(); return; }

            if (!Ready)
                BlockReason = "Straßentypen fehlen";
            else if (!FindMotorway(point, out var p, out var d, out float width))
                BlockReason = "Hier ist keine Autobahn";
            else
            {
                var pieces = Plan(p, d, width);
                var cleared = new HashSet<GameObject>();
                int cost = Cost(pieces);
                // A reason from Validate wins over the money check. The cleared set filled by
                // Validate is passed on, so Build removes what the check found.
                BlockReason = Validate(p, d, pieces, cleared)
                              ?? (economy != null && !economy.CanAfford(cost) ? "Zu wenig Geld" : null);
                Status = "Anschlussstelle · " + GameSettings.Money(cost, false) + " · zwei Kreisel, Brücke und vier Rampen";
                Preview(pieces, p, d, BlockReason == null);
                if (BlockReason == null && mouse.leftButton.wasPressedThisFrame)
                    Build(pieces, p, d, cost, cleared);
            }
            overlay.End();
        }

        bool FindMotorway(Vector3 point, out Vector3 p, out Vector3 d, out float width)
        {
            p = d = Vector3.zero; width = 0f;
            // The cursor may be up to 20 m from the highway. p is the nearest centreline point,
            // not the cursor point.
            int id = graph.FindSegment(point, 20f, out float t, out _);
            var segment = id >= 0 ? graph.Segment(id) : null;
            // One-way highways are rejected, so only a two-way carriageway qualifies.
            if (segment?.type == null || !segment.type.isHighway || segment.type.oneWay) return false;
            width = segment.type.width;
            var curve = graph.CurveOf(segment);
            p = curve.PointFlat(t);
            var tangent = curve.TangentFlat(t);
            d = tangent.normalized;
            // The outputs are filled even for an elevated highway, but the false result tells
            // callers to ignore them.
            return curve.Elevation(t) < 0.5f;
        }

        /// <summary>Brücke, Anschlüsse, Stichstraßen und Rampen; die Kreisel entstehen erst beim Bauen.</summary>
        List<Piece> Plan(Vector3 p, Vector3 d, float motorwayWidth)
        {
            // side is the horizontal perpendicular to d. For d = (1,0,0), Cross(up, d) = (0,0,-1),
            // so n lies 120 m towards -z and s lies 120 m towards +z.
            Vector3 side = Vector3.Cross(Vector3.up, d).normalized;
            Vector3 n = p + side * RingOffset;
            Vector3 s = p - side * RingOffset;
            Vector3 w = p - d * RampReach;
            Vector3 e = p + d * RampReach;
            // Offsets each ramp centreline so the ramp edge sits 0.05 m outside the highway edge.
            // A 20 m highway and a 6 m ramp give 10 + 3 + 0.05 = 13.05 m.
            float lane = motorwayWidth * 0.5f + rampType.width * 0.5f + 0.05f;
            // rn, rs, wn and ws are where straight ramp parts meet curved ones, 160 m before and
            // after p along the highway.
            float link = 160f;
            Vector3 rn = p - d * link + side * lane, wn = p + d * link + side * lane;
            Vector3 rs = p - d * link - side * lane, ws = p + d * link - side * lane;

            // The list holds 13 pieces: the bridge, two connectors, two feeders and eight ramp
            // parts. The bridge is 34 m long at 6.5 m, and each connector climbs from 0 at a
            // roundabout centre to 6.5 m over 120 - 17 = 103 m.
            var result = new List<Piece>();
            // Brücke über die Autobahn
            result.Add(Seg(cityType, p - side * BridgeHalf, p + side * BridgeHalf, Clearance, Clearance));

            // Anschlüsse der Brücke an beide Kreisel
            result.Add(Seg(cityType, n, p + side * BridgeHalf, 0f, Clearance));
            result.Add(Seg(cityType, p - side * BridgeHalf, s, Clearance, 0f));
            // Stichstraßen von den Kreiseln nach außen
            result.Add(Seg(cityType, n, n + side * Feeder, 0f, 0f));
            result.Add(Seg(cityType, s, s - side * Feeder, 0f, 0f));

            // Rampen auf der einen Seite
            result.Add(Seg(rampType, w, rn, 0f, 0f));
            // One side's chain runs w → rn → n → wn → e. It goes straight from the highway to the
            // lane offset, curves into the roundabout centre and out again, then runs straight
            // back. w and e lie on the highway centreline, so AnchorAt attaches them to it.
            result.Add(Bow(rampType, rn, p - d * RampControl + side * lane, n));
            result.Add(Bow(rampType, n, p + d * RampControl + side * lane, wn));
            result.Add(Seg(rampType, wn, e, 0f, 0f));
            // Rampen auf der anderen Seite
            result.Add(Seg(rampType, e, ws, 0f, 0f));
            // Mirrors the first side with -side, running e → ws → s → rs → w.
            result.Add(Bow(rampType, ws, p + d * RampControl - side * lane, s));
            result.Add(Bow(rampType, s, p - d * RampControl - side * lane, rs));
            result.Add(Seg(rampType, rs, w, 0f, 0f));
            return result;
        }

        int Cost(List<Piece> pieces)
        {
            float length = 0f;
            foreach (var piece in pieces) length += piece.Curve.ApproxLength(24) * piece.Type.costPerMeter;
            // Example: 1000 m of road at 50 per metre gives 50000 + 36000 = 86000.
            return Mathf.RoundToInt(length) + 36000; // Grundpreis
        }

        /// <summary>
        /// Returns the first blocking reason, or null. clear collects grown buildings and trees to
        /// remove, and it may be partly filled when a reason is returned.
        /// </summary>
        string Validate(Vector3 p, Vector3 d, List<Piece> pieces, HashSet<GameObject> clear)
        {
            // die Autobahn muss hier gerade und ebenerdig durchlaufen
            for (float t = -285f; t <= 285f; t += 15f)
            {
                // Samples every 15 m for 285 m each way. Each sample needs a two-way highway
                // within 4 m, so any gap or other road type fails.
                int seg = graph.FindSegment(p + d * t, 4f, out float u, out _);
                var line = seg >= 0 ? graph.Segment(seg) : null;
                if (line?.type == null || !line.type.isHighway || line.type.oneWay)
                    return "Die Autobahn muss hier auf 570 m gerade durchlaufen";
                var tangent = graph.CurveOf(line).TangentFlat(u);
                float bend = Vector3.Angle(tangent, d);
                // Angles within 6° of 0° or 180° pass, so the direction in which the segment runs
                // does not matter.
                if (bend > 6f && bend < 174f) return "Die Autobahn ist hier zu kurvig";
                if (graph.CurveOf(line).Elevation(u) > 0.5f) return "Nicht auf einer Autobahnbrücke";
            }
            // im Bauplatz dürfen nur Knoten der Autobahn liegen
            foreach (var node in graph.Nodes)
            {
                var offset = RoadCurve.Flat(node.position - p);
                // The site is a rectangle around p, 560 m along the highway and 380 m across it.
                // Nodes outside it are skipped, and 190 m covers the 120 m ring offset plus the 60
                // m feeder.
                if (Mathf.Abs(Vector3.Dot(offset, d)) > 280f) continue;
                if (Mathf.Abs(Vector3.Cross(d, offset).y) > 190f) continue;
                bool motorwayOnly = true;
                foreach (int sid in node.segments)
                {
                    var segment = graph.Segment(sid);
                    // A node passes only if every attached segment is a two-way highway. A node
                    // with no segments passes.
                    if (segment?.type == null || !segment.type.isHighway || segment.type.oneWay) motorwayOnly = false;
                }
                if (!motorwayOnly) return "Im Bauplatz liegen schon andere Straßen";
            }
            foreach (var piece in pieces)
            {
                var curve = piece.Curve;
                float length = curve.ApproxLength(24);
                foreach (var segment in graph.Segments)
                {
                    // Two-way highways are skipped because the ramps end on them.
                    if (segment.type != null && segment.type.isHighway && !segment.type.oneWay) continue;
                    var other = graph.CurveOf(segment);
                    // A bounding-box test with a 1 m margin runs before the exact intersection
                    // search.
                    if (!other.FlatBounds(1f).Intersects(curve.FlatBounds(1f))) continue;
                    RoadCurve.Intersections(curve, other, hitBuffer, 40);
                    if (hitBuffer.Count > 0) return "Im Bauplatz liegen schon andere Straßen";
                }
                // One sample about every 4 m, with at least 2 steps. A 100 m piece gives 25 steps
                // and 26 samples.
                int steps = Mathf.Max(2, Mathf.CeilToInt(length / 4f));
                float half = piece.Type.width * 0.5f - 0.3f;
                for (int i = 0; i <= steps; i++)
                {
                    float t = (float)i / steps;
                    Vector3 pos = curve.Point(t);
                    // Samples lower than 0.8 m count as water.
                    if (pos.y < 0.8f) return "Kein Platz: Wasser im Weg";
                    // Points more than 4 m above ground, such as the bridge deck, skip the
                    // obstacle test.
                    if (pos.y - RoadCurve.Ground(pos) > 4f) continue;
                    // The box spans 0.2 to 3.8 m above the road point. It is 0.3 m narrower than
                    // the road on each side, 3.2 m long and turned along the piece. At most the 32
                    // buffer entries are examined.
                    int count = Physics.OverlapBoxNonAlloc(pos + Vector3.up * 2f, new Vector3(half, 1.8f, 1.6f),
                        overlapBuffer, Quaternion.LookRotation(curve.TangentFlat(t)), ~0, QueryTriggerInteraction.Ignore);
                    for (int k = 0; k < count; k++)
                    {
                        var collider = overlapBuffer[k];
                        var placed = collider.GetComponentInParent<PlacedBuilding>();
                        if (placed != null)
                        {
                            // A building that has not yet grown blocks the site. Grown buildings
                            // and trees are only recorded for clearing.
                            if (!placed.Grown) return (placed.Definition?.displayName ?? "Gebäude") + " im Weg";
                            clear.Add(placed.gameObject);
                            continue;
                        }
                        var tree = collider.transform.parent;
                        if (tree != null && tree.name == "Baum") clear.Add(tree.gameObject);
                    }
                }
            }
            return null;
        }

        void Preview(List<Piece> pieces, Vector3 p, Vector3 d, bool valid)
        {
            var color = valid ? RoadToolOverlay.GuideColor : RoadToolOverlay.CrossColor;
            foreach (var piece in pieces)
            {
                var curve = piece.Curve;
                Vector3 from = curve.PointFlat(0f);
                // Each piece is drawn as 12 flat dashed chords, ignoring elevation.
                for (int i = 1; i <= 12; i++)
                {
                    Vector3 to = curve.PointFlat(i / 12f);
                    overlay.Dashes(from, to, 0f, color, 0.6f, 2.5f, 1.2f);
                    from = to;
                }
            }
            Vector3 side = Vector3.Cross(Vector3.up, d).normalized;
            // Rings mark the planned roundabouts, and dots mark the two ramp ends on the highway.
            foreach (var ringCenter in new[] { p + side * RingOffset, p - side * RingOffset })
                overlay.Ring(ringCenter, RoadCurve.Ground(ringCenter), 16f, 1.2f, color, 40);
            foreach (var end in new[] { p - d * RampReach, p + d * RampReach })
                overlay.Dot(end, RoadCurve.Ground(end), 1.6f, color, 16);
        }

        /// <summary>Baut ohne Vorschau eine Anschlussstelle an der Stelle; liefert den Grund,
        /// wenn es nicht geht, sonst null.</summary>
        public string BuildAt(Vector3 point)
        {
            // Unlike Update, BuildAt makes no affordability check. Build counts the money as paid
            // only if TrySpend succeeds.
            if (graph == null) graph = RoadGraph.Instance;
            if (economy == null) economy = FindAnyObjectByType<CityEconomy>();
            if (!Ready) return "Straßentypen fehlen";
            if (graph == null || !FindMotorway(point, out var p, out var d, out float width)) return "Hier ist keine Autobahn";
            var pieces = Plan(p, d, width);
            var cleared = new HashSet<GameObject>();
            int cost = Cost(pieces);
            string why = Validate(p, d, pieces, cleared);
            if (why != null) return why;
            Build(pieces, p, d, cost, cleared);
            return null;
        }

        void Build(List<Piece> pieces, Vector3 p, Vector3 d, int cost, HashSet<GameObject> clear)
        {
            // Ids that existed before building. Afterwards, every id not in this set is treated as
            // created by this build, including roundabout segments.
            var before = new HashSet<int>();
            foreach (var segment in graph.Segments) before.Add(segment.id);
            // Erst alle Teilstücke, dann die Kreisel an den beiden Kreiselknoten.
            foreach (var piece in pieces) graph.AddRoad(piece.Type, AnchorAt(piece.A, piece.EA), piece.C,
                AnchorAt(piece.B, piece.EB), piece.Straight);
            Vector3 side = Vector3.Cross(Vector3.up, d).normalized;
            // Roads are added first so that a node exists at each roundabout centre, where
            // connectors, feeders and ramps meet. The 16 matches the preview ring. A failed
            // roundabout only logs a warning, and the rest of the build stays.
            foreach (var center in new[] { p + side * RingOffset, p - side * RingOffset })
            {
                int node = graph.FindNode(center, 1f);
                string why = "kein Knoten";
                if (node < 0 || graph.MakeRoundabout(node, ringType, 16f, out why).Count == 0)
                    Debug.LogWarning("[QuaveLor] Anschlussstelle: Kreisverkehr nicht möglich bei " + center + ": " + why);
            }
            var created = new List<RoadSegment>();
            var ids = new List<int>();
            foreach (var segment in graph.Segments)
                if (!before.Contains(segment.id)) { created.Add(segment); ids.Add(segment.id); }

            // Money is spent after the roads exist, and the undo step refunds what was spent.
            bool paid = economy != null && economy.TrySpend(cost);
            // Objects collected by Validate are removed only now. Entries already destroyed are
            // skipped by the null check.
            foreach (var go in clear) if (go != null) Destroy(go);
            foreach (var segment in created)
            {
                // The delay grows with the distance of the nearer end from p. An end 280 m away
                // gives 280 / 140 = 2, so the effect spreads outward from the bridge.
                float dist = Mathf.Min(Vector3.Distance(graph.Node(segment.a).position, p),
                                       Vector3.Distance(graph.Node(segment.b).position, p));
                RoadBuildEffect.Play(segment, graph.CurveOf(segment), false, dist / 140f);
            }
            BuildHistory.Push("Anschlussstelle gebaut", () =>
            {
                // Undo removes the recorded segments that still exist. It refunds only if
                // something was removed and the money was actually spent, and it returns whether
                // anything was removed.
                bool removed = false;
                foreach (int id in ids) if (graph.Segment(id) != null) { graph.RemoveSegment(id); removed = true; }
                if (removed && paid) economy?.Add(cost);
                return removed;
            });
            Message?.Invoke("Anschlussstelle gebaut – an die Zubringer links und rechts lässt sich die Stadt anschließen.");
            Changed?.Invoke();
        }

        /// <summary>
        /// Scratch buffers reused by every Validate call.
        /// </summary>
        readonly Collider[] overlapBuffer = new Collider[32];
        readonly List<(float, float)> hitBuffer = new List<(float, float)>();

        RoadAnchor AnchorAt(Vector3 p, float elevation)
        {
            // An endpoint within 1 m of a node reuses that node, so pieces sharing a point such as
            // n connect. The node's own position and elevation replace the planned ones.
            int node = graph.FindNode(p, 1f);
            if (node >= 0) return new RoadAnchor { Position = graph.Node(node).position,
                Elevation = graph.Node(node).elevation, Node = node, Segment = -1 };
            // Only ground-level points look for a segment within 3 m, which attaches w and e to
            // the highway. Elevated points such as the bridge ends never do.
            if (elevation < 0.5f)
            {
                int seg = graph.FindSegment(p, 3f, out float t, out _);
                if (seg >= 0) return new RoadAnchor { Position = graph.CurveOf(graph.Segment(seg)).PointFlat(t), Node = -1, Segment = seg, T = t };
            }
            return RoadAnchor.Free(p, elevation);
        }

        /// <summary>
        /// Straight pieces take the given end elevations, while Bow pieces always lie at elevation
        /// 0.
        /// </summary>
        static Piece Seg(RoadTypeDefinition type, Vector3 a, Vector3 b, float ea = 0f, float eb = 0f)
            => new Piece { Type = type, A = a, B = b, EA = ea, EB = eb, Straight = true };
        Piece Bow(RoadTypeDefinition type, Vector3 a, Vector3 c, Vector3 b)
            => new Piece { Type = type, A = a, C = c, B = b, Straight = false };

        struct Piece
        {
            public RoadTypeDefinition Type;
            public Vector3 A, C, B;
            public float EA, EB;
            public bool Straight;
            /// <summary>
            /// A new curve is built on each access. Straight pieces use the midpoint of A and B as
            /// the control point.
            /// </summary>
            public RoadCurve Curve => new RoadCurve(A, Straight ? (A + B) * 0.5f : C, B, EA, EB);
        }
    }
}
