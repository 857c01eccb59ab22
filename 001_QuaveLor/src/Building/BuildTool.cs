using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using QuaveLor.World;
using QuaveLor.Zoning;
using QuaveLor.Cameras;

namespace QuaveLor.Building
{
    /// <summary>Builds and demolishes. Placement aligns to road segments when one
    /// is close, so buildings have genuine road frontage for the services and zones; otherwise
    /// it falls back to grid-snap. Blocks on water, steep slopes and overlaps.</summary>
    public class BuildTool : MonoBehaviour
    {
        [SerializeField] private ViewModeManager viewModes;
        [SerializeField] private CityEconomy economy;
        [SerializeField] private ZoningRules rules;
        [SerializeField] private RoadGraph graph;
        [SerializeField] private Camera worldCamera;
        [SerializeField] private Transform buildingsRoot;
        [SerializeField] private Material ghostValid, ghostInvalid;
        [SerializeField] private float refundFactor = 0.5f;
        private const float NeighbourGap = 0.6f;

        /// <summary>A building within this distance of a just-placed building pulls exactly
        /// next to it, so facades line up instead of reading as floating objects.</summary>
        private const float SnapRange = 4f;

        /// <summary>How far beyond its footprint a building may stand from a road and still count as connected.</summary>
        private const float AccessRange = 14f;

        public BuildingDefinition Current { get; private set; }
        public bool Demolishing { get; private set; }
        public bool IsActive => Current != null || Demolishing;

        public event Action Changed;
        public event Action<string> Message;

        // placement state
        public string BlockReason { get; private set; }
        /// <summary>What the cursor shows while building — cost, count on a drag, demolish refund.</summary>
        public string CursorInfo { get; private set; }
        public bool CursorInfoOk { get; private set; }

        /// <summary>Where a building would stand right now — the ground preview.</summary>
        public Vector3? PreviewCenter { get; private set; }

        /// <summary>Set by the HUD: gameplay should not react to clicks that land on HUD panels.</summary>
        public Func<bool> IsPointerOverUI { get; set; }

        // demolish
        private readonly Collider[] overlapBuffer = new Collider[64];
        private readonly List<GameObject> clearList = new();
        private MaterialPropertyBlock highlight;
        private PlacedBuilding hoveredBuilding;
        private RoadSegmentView hoveredRoad;

        // ghosts
        private readonly List<GameObject> ghosts = new();
        private readonly List<Renderer[]> ghostRenderers = new();
        private float yaw;
        private int roadTurn;   // 90° steps from facing away from the road

        // drive a street out at once: drag to repeat the pose along one road
        private bool dragging;
        private int dragSegment = -1;   // fixed for the whole drag
        private float dragStartAlong;   // metres along the road where the drag began
        private Vector3 dragOutward;    // which side the row runs on
        private readonly List<Pose> row = new();

        void Awake()
        {
            if (worldCamera == null) worldCamera = Camera.main;
            highlight = new MaterialPropertyBlock();
        }

        public void Select(BuildingDefinition def)
        {
            Clear();
            Current = def;
            Changed?.Invoke();
        }

        public void SelectDemolish()
        {
            Clear();
            Demolishing = true;
            Changed?.Invoke();
        }

        public void Cancel()
        {
            if (!IsActive) return;
            Clear();
            Changed?.Invoke();
        }

        private void Clear()
        {
            Current = null;
            Demolishing = false;
            BlockReason = null;
            CursorInfo = null;
            dragging = false;
            armed = null;
            SetHovered(null, null);
            foreach (var g in ghosts) if (g != null) Destroy(g);
            ghosts.Clear(); ghostRenderers.Clear();
        }

        void Update()
        {
            if (!IsActive) return;
            // the player switched to a city map mode while building — stop instead of
            // staying armed on a mode where it cannot be used (and cannot be cancelled)
            if (viewModes != null && viewModes.Mode != ViewMode.Build) { Cancel(); return; }
            var mouse = Mouse.current;
            var keyboard = Keyboard.current;
            if (mouse == null) return;

            if ((keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                || BuildCameraController.RightClick)
            {
                // Esc only: consume it so the pause menu does not also open
                if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
                    EscapeKey.Consume();
                // cancelling while dragging a street strip just cancels the strip
                if (dragging) { dragging = false; return; }
                Cancel();
                return;
            }

            bool precise = keyboard != null && keyboard.shiftKey.isPressed;
            if (keyboard != null && !UiFocus.IsTyping && keyboard.rKey.wasPressedThisFrame)
            {
                // Yaw rotates the grid-snapped pose, and Shift gives 15° steps. roadTurn advances
                // on every press, so both stay in step regardless of which mode is showing.
                yaw = (yaw + (precise ? 15f : 90f)) % 360f;
                // along a road, R turns the building in 90° steps
                roadTurn = (roadTurn + 1) % 4;
            }

            bool overUI = IsPointerOverUI != null && IsPointerOverUI();
            Ray ray = worldCamera.ScreenPointToRay(mouse.position.ReadValue());
            BlockReason = null;
            CursorInfo = null;
            PreviewCenter = null;

            if (Demolishing) { UpdateDemolish(ray, mouse, overUI); return; }

            if ((overUI && !dragging) || !BuildGrid.RaycastGround(ray, out var point))
            {
                ShowGhosts(0);
                return;
            }

            var cursor = Solve(point, precise);

            // a strip only continues along the road it started on
            row.Clear();
            // Leaving the drag segment previews a single pose only; returning to the segment
            // resumes the strip.
            if (dragging && dragSegment >= 0 && cursor.Segment == dragSegment)
                BuildRow(cursor);
            else
                row.Add(Validate(cursor));

            int spend = 0, count = 0;
            // Only valid pieces are charged, and the affordability check applies to the whole row
            // together.
            foreach (var p in row) if (p.Valid) { count++; spend += Current.cost; }
            bool affordable = economy.CanAfford(spend);

            ShowGhosts(row.Count);
            for (int i = 0; i < row.Count; i++)
                PoseGhost(i, row[i], row[i].Valid && affordable);

            var pose = row[0];
            PreviewCenter = pose.Center;
            BlockReason = !pose.Valid ? pose.Reason
                        : !affordable ? "Zu wenig Geld" : null;

            string what = row.Count > 1
                ? $"{count} × {Current.displayName} · {GameSettings.Money(spend)}"
                : $"{Current.displayName} · {GameSettings.Money(Current.cost)}";
            CursorInfoOk = BlockReason == null;
            // clearList reflects whichever Validate ran last. In a drag row that is the final
            // piece, not the whole strip.
            CursorInfo = what + (BlockReason != null ? "\n✖ " + BlockReason :
                clearList.Count > 0 ? "\nBäume werden gerodet" : "");

            if (mouse.leftButton.wasPressedThisFrame && !overUI)
            {
                // A click on a road-aligned pose starts a drag and places on release. A
                // grid-snapped pose places at once.
                dragging = pose.Segment >= 0;
                dragSegment = pose.Segment;
                dragOutward = pose.Rotation * Quaternion.Euler(0f, -roadTurn * 90f, 0f) * Vector3.forward;
                dragStartAlong = AlongRoad(pose.Segment, pose.Center);
                if (!dragging) PlaceRow();
            }
            if (dragging && mouse.leftButton.wasReleasedThisFrame)
            {
                dragging = false;
                PlaceRow();
            }
        }

        /// <summary>The building placed last.</summary>
        public PlacedBuilding LastPlaced { get; private set; }

        /// <summary>Place this definition at an exact spot; with <paramref name="free"/> it
        /// skips road alignment and grid-snap. Returns null when it was placed, or the reason
        /// it was not.</summary>
        public string TryPlaceAt(BuildingDefinition def, Vector3 point, bool free = false)
        {
            // Current is borrowed for this call and reset afterwards, so the tool is left inactive
            // whatever the outcome.
            LastPlaced = null;
            Current = def;
            var pose = Validate(Solve(point, free));
            row.Clear();
            row.Add(pose);
            if (!pose.Valid) { Current = null; return pose.Reason; }
            if (!economy.CanAfford(def.cost)) { Current = null; return "Zu wenig Geld"; }
            PlaceRow();
            Current = null;
            return null;
        }

        /// <summary>Snapped pose under the cursor. Buildings stand along the road facing
        /// away from it, and neighbours pull flush to each other.</summary>
        private Pose Solve(Vector3 point, bool free)
        {
            var pose = new Pose { Segment = -1 };
            var fp = Current.FootprintMeters;
            // An odd turn lies the building sideways to the road, so the footprint's width and
            // depth swap.
            bool rotated = roadTurn % 2 == 1;
            float depth = rotated ? fp.x : fp.y;
            float width = rotated ? fp.y : fp.x;
            float toRoad = 0f; int segment = -1;
            // Road alignment applies only to Building and Farm kinds; every other kind always
            // grid-snaps.
            if (graph != null && !free && (Current.kind == BuildingKind.Building || Current.kind == BuildingKind.Farm))
            {
                segment = graph.FindSegment(point, depth + 10f, out toRoad, out _);
            }

            if (segment >= 0)
            {
                var seg = graph.Segment(segment);
                var curve = graph.CurveOf(seg);
                Vector3 onRoad = curve.PointFlat(toRoad);
                Vector3 along = curve.TangentFlat(toRoad).normalized;
                Vector3 outward = Vector3.Cross(Vector3.up, along).normalized;
                // The building goes on whichever side of the road the cursor is on.
                if (Vector3.Dot(RoadCurve.Flat(point) - onRoad, outward) < 0) outward = -outward;
                // During a drag the side is frozen so the strip does not flip across the road as
                // the cursor wanders.
                if (dragging && dragSegment == segment) outward = dragOutward;

                // Offset from the road centreline is half the road width, a 0.4 m margin, then
                // half the building depth. For example, an 8 m road and 10 m depth give 4 + 0.4 +
                // 5 = 9.4 m.
                pose.Center = onRoad + outward
                    * (RoadGraph.Width(seg) * 0.5f + 0.4f + depth * 0.5f);
                pose.Rotation = Quaternion.LookRotation(outward)
                              * Quaternion.Euler(0f, roadTurn * 90f, 0f);
                pose.Segment = segment;

                pose.Center = SnapToNeighbours(pose.Center, along, segment, width);
            }
            else
            {
                pose.Center = free ? point : BuildGrid.SnapCenter(point, Current.footprint);
                pose.Rotation = Quaternion.Euler(0f, yaw, 0f);
            }
            pose.Center.y = RoadCurve.Ground(pose.Center);
            return pose;
        }

        /// <summary>Pulls a slightly-off placement flush against buildings already standing
        /// beside the same road, as long as one is close and the facades genuinely overlap.</summary>
        private Vector3 SnapToNeighbours(Vector3 center, Vector3 tangent, int segment, float width)
        {
            float best = float.MaxValue;
            Vector3 packed = center;
            foreach (var other in CityStats.Buildings)
            {
                if (other == null || other.Definition == null) continue;
                if (other.RoadSegmentId != segment) continue;

                Vector3 between = other.transform.position - center; between.y = 0;
                // Only buildings within 6 m across the road line count, so buildings on the
                // opposite side or set further back are ignored.
                if (Mathf.Abs(Vector3.Dot(between, Vector3.Cross(Vector3.up, tangent))) > 6f) continue;

                // facade extent along the road, from the other building's own orientation
                float along = Vector3.Dot(between, tangent);
                // Chooses which half-size of the neighbour lies along this road, depending on
                // whether that building is turned 90° relative to the tangent.
                float otherHalfAlong = Mathf.Abs(Vector3.Dot(other.transform.right, tangent)) > 0.5f
                    ? other.LocalHalfSize.x : other.LocalHalfSize.y;
                float beside = width * 0.5f + otherHalfAlong + NeighbourGap;
                float gap = Mathf.Abs(along) - beside;

                // A positive gap means a space between facades; a negative gap down to -beside
                // means they already overlap. Only gaps within SnapRange are pulled in, and the
                // nearest one wins.
                if (gap > SnapRange || gap < -beside) continue; // too far to care, or overlapping
                float error = Mathf.Abs(gap);
                if (error >= best) continue;
                best = error;

                // target sits on the same side as the neighbour at exactly the touching distance.
                // For example, with along = 12 and beside = 10, the centre shifts 2 m toward the
                // neighbour.
                float target = Mathf.Sign(along) * beside;
                packed = center + tangent * (along - target);
            }
            return packed;
        }

        /// <summary>Distance in metres along a segment for a point, 0 without a road.</summary>
        private float AlongRoad(int segment, Vector3 position)
        {
            if (segment < 0) return 0f;
            var seg = graph.Segment(segment);
            var curve = graph.CurveOf(seg);
            return curve.ClosestT(position, out _) * seg.length;
        }

        /// <summary>Holding the button drives a row of identical buildings along one road —
        /// a street goes up in a gesture instead of a dozen separate picks. The strip only
        /// continues along the road it started on.</summary>
        private void BuildRow(Pose cursor)
        {
            var seg = graph.Segment(dragSegment);
            var curve = graph.CurveOf(seg);
            bool rotated = roadTurn % 2 == 1;
            var fp = Current.FootprintMeters;
            float slot = (rotated ? fp.y : fp.x) + NeighbourGap;
            float from = dragStartAlong;
            float toward = AlongRoad(dragSegment, cursor.Center);
            // Number of pieces covers the dragged distance in slots of width plus gap, always at
            // least one and at most 40. For example, a 10 m wide building gives a 10.6 m slot, and
            // a 32 m drag gives floor(32 / 10.6) + 1 = 4 pieces.
            int n = Mathf.Clamp(Mathf.FloorToInt(Mathf.Abs(toward - from) / slot) + 1, 1, 40);
            float sign = Mathf.Sign(toward - from);

            for (int i = 0; i < n; i++)
            {
                // Pieces past either end of the segment are clamped onto its end point rather than
                // dropped. Clamping to at least 1 m guards the division against very short or
                // zero-length segments.
                float t = Mathf.Clamp(from + sign * i * slot, 0, seg.length) / Mathf.Max(1f, seg.length);
                Vector3 onRoad = curve.PointFlat(t);
                Vector3 outward = Vector3.Cross(Vector3.up, curve.TangentFlat(t)).normalized;
                // Each piece keeps the side chosen at drag start, even where the curve's tangent
                // turns.
                if (Vector3.Dot(dragOutward, outward) < 0) outward = -outward;

                var p = new Pose
                {
                    Center = onRoad + outward
                        * (RoadGraph.Width(seg) * 0.5f + 0.4f + (rotated ? fp.x : fp.y) * 0.5f),
                    Rotation = Quaternion.LookRotation(outward) * Quaternion.Euler(0f, roadTurn * 90f, 0f),
                    Segment = dragSegment
                };
                p.Center.y = RoadCurve.Ground(p.Center);

                var pose = Validate(p);
                if (pose.Valid)
                {
                    // a piece landing on top of an earlier piece of the strip is marked invalid
                    foreach (var done in row)
                    {
                        if (!done.Valid) continue;
                        Vector3 d = done.Center - pose.Center;
                        // Pieces closer than 90 % of one slot width to an earlier valid piece
                        // count as overlapping, which catches pieces clamped onto the same segment
                        // end.
                        if (d.magnitude < (rotated ? fp.y : fp.x) * 0.9f)
                        {
                            pose.Valid = false;
                            pose.Reason = "Überlappt";
                        }
                    }
                }
                row.Add(pose);
            }
        }

        /// <summary>True where land is within reach of water.</summary>
        private static bool NearWater(Vector3 p, float radius)
        {
            // Samples rings every 8 m out to radius, 16 directions per ring. A radius below 8
            // never samples and returns false.
            for (float r = 8; r <= radius; r += 8)
                for (int i = 0; i < 16; i++)
                {
                    float a = i / 16f * Mathf.PI * 2;
                    if (WaterSurface.IsWater(p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * r, -0.2f))
                        return true;
                }
            return false;
        }

        private Pose Validate(Pose pose)
        {
            pose.Valid = true;
            var fp = Current.FootprintMeters * 0.5f;
            var corners = new[]
            {
                new Vector3(-fp.x, 0, -fp.y), new Vector3(fp.x, 0, -fp.y),
                new Vector3(fp.x, 0, fp.y),   new Vector3(-fp.x, 0, fp.y)
            };

            // one sample per corner and one at the centre
            var terrain = Terrain.activeTerrain;
            float lowest = RoadCurve.Ground(pose.Center), highest = lowest, average = lowest;
            foreach (var c in corners)
            {
                Vector3 w = pose.Center + pose.Rotation * c;

                if (terrain != null)
                {
                    var pos = terrain.transform.position;
                    var size = terrain.terrainData.size;
                    // Any corner outside the active terrain's rectangle rejects the pose. Without
                    // a terrain this check is skipped.
                    if (w.x < pos.x || w.z < pos.z || w.x > pos.x + size.x || w.z > pos.z + size.z)
                        return Fail(pose, "Außerhalb der Karte");
                }
                if (WaterSurface.IsWater(w, 0.3f))
                {
                    // harbours may reach over shallow water
                    if (!HarborSystem.IsHarbor(Current.Role) || RoadCurve.Ground(w) <= -3f)
                        return Fail(pose, "Im Wasser kann man nicht bauen");
                }

                float h = RoadCurve.Ground(w);
                lowest = Mathf.Min(lowest, h);
                highest = Mathf.Max(highest, h);
                average += h;
            }
            // The centre gets its own water test with a different threshold from the corners.
            if (WaterSurface.IsWater(pose.Center, NeighbourGap))
                return Fail(pose, "Im Wasser kann man nicht bauen");

            // a harbour needs water right behind it, or nothing is close enough to moor at
            if (HarborSystem.IsHarbor(Current.Role)
                && !HarborSystem.HasWaterBehind(pose.Center, pose.Rotation, Current.FootprintMeters, Current.Role))
                return Fail(pose, "Ein Hafen braucht hinter sich offenes Wasser "
                                  + "(Rückseite zum Meer oder See – R dreht; Containerhafen 100 m, Fähre 70 m, Fischerei 30 m)");

            // a sewage outlet must stand by the water
            if (Current.Role == BuildingRole.Abwasserauslass && !NearWater(pose.Center, 45f))
                return Fail(pose, "Ein Abwasserauslass muss am Wasser stehen (Fluss, See oder Meer)");

            // allowed height difference: 3 m, or 35 % of the larger half-extent
            float slopeLimit = Mathf.Max(3f, Mathf.Max(fp.x, fp.y) * 0.35f);
            if (highest - lowest > slopeLimit)
                return Fail(pose, $"Zu steil ({highest - lowest:0.0} m Höhenunterschied)");
            // The centre sample seeds the sum, so dividing by corners.Length + 1 averages five
            // heights. For example, centre 10 m with corners 9, 10, 11 and 12 m gives 52 / 5 =
            // 10.4 m pad height.
            pose.PadHeight = average / (corners.Length + 1);
            pose.Center.y = pose.PadHeight;

            // trees on the plot are cleared; buildings, roads and other obstacles block
            clearList.Clear();
            // The box is shrunk 0.2 m per side and lifted 0.4 m above the pad, so touching
            // neighbours and the ground surface are not reported as obstacles.
            var half = new Vector3(fp.x - 0.2f, 3f, fp.y - 0.2f);
            int n = Physics.OverlapBoxNonAlloc(pose.Center + Vector3.up * (half.y + 0.4f),
                half, overlapBuffer, pose.Rotation, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var col = overlapBuffer[i];
                if (col is TerrainCollider || col is CharacterController) continue;
                var root = col.transform.parent;
                // Trees are recognised only by a parent named "Baum"; they are queued for clearing
                // instead of blocking.
                if (root != null && root.name == "Baum") { clearList.Add(root.gameObject); continue; }
                var other = col.GetComponentInParent<PlacedBuilding>();
                if (other != null) return Fail(pose, $"{other.Definition?.displayName ?? "Gebäude"} im Weg");
                if (col.GetComponentInParent<RoadSegmentView>() != null
                    || col.GetComponentInParent<JunctionView>() != null)
                    return Fail(pose, "Straße im Weg");
                // Colliders with a rigidbody attached do not block placement; static colliders do.
                if (col.attachedRigidbody == null) return Fail(pose, "Hindernis im Weg");
            }

            // services only run to buildings that front a road
            if (Current.kind != BuildingKind.Road)
            {
                // parks need no road access
                bool frontsRoad = Current.category == BuildCategory.Parks || pose.Segment >= 0
                    || (graph != null && graph.FindSegment(pose.Center,
                        Mathf.Max(fp.x, fp.y) + AccessRange, out _, out _) >= 0);
                if (!frontsRoad) return Fail(pose, "Kein Straßenanschluss – näher an eine Straße bauen");
            }

            if (rules != null && !rules.CheckBuilding(Current, pose.Center, pose.Rotation, out var reason))
                return Fail(pose, reason);

            return pose;
        }

        private static Pose Fail(Pose pose, string reason)
        {
            pose.Valid = false;
            pose.Reason = reason;
            return pose;
        }

        private void PlaceRow()
        {
            var valid = new List<Pose>();
            foreach (var p in row) if (p.Valid) valid.Add(p);
            if (valid.Count == 0) return;

            int total = valid.Count * Current.cost;
            if (!economy.TrySpend(total))
            {
                Message?.Invoke("Zu wenig Geld");
                return;
            }
            var placed = new List<PlacedBuilding>();
            foreach (var p in valid)
            {
                // The returned pose is discarded. This call exists only so clearList holds the
                // trees for this piece before they are destroyed, because the last preview
                // Validate left the list for a different spot.
                Validate(p);   // refresh the clear list for this spot
                foreach (var tree in clearList) if (tree != null) Destroy(tree);
                placed.Add(Place(p));
            }
            var def = Current;
            string label = valid.Count > 1 ? $"{valid.Count} × {def.displayName}" : def.displayName;
            Audio.UiSound.Play(Audio.Synth.Build);
            BuildHistory.Push(label + " gebaut", () =>
            {
                int refund = 0;
                // Each surviving building returns its full cost, not the reduced demolish refund.
                foreach (var b in placed) if (b != null) { refund += def.cost; Destroy(b.gameObject); }
                // Returning false tells the history that nothing was undone, because every placed
                // building is already gone.
                if (refund == 0) return false;
                economy.Add(refund);
                return true;
            });
        }

        private PlacedBuilding Place(Pose pose)
        {
            var fp = Current.FootprintMeters;
            TerrainSculptor.FlattenPad(Terrain.activeTerrain, pose.Center,
                pose.Rotation, fp * 0.5f + Vector2.one * 0.5f, pose.PadHeight);

            var go = BuildingFactory.Create(Current, buildingsRoot);
            go.transform.SetPositionAndRotation(pose.Center, pose.Rotation);
            var placed = go.GetComponent<PlacedBuilding>();

            // services and zones need the owning segment — the one the building was laid
            // against, otherwise the nearest road
            placed.RoadSegmentId = pose.Segment >= 0 ? pose.Segment
                : graph != null ? graph.FindSegment(pose.Center, fp.magnitude * 0.5f + AccessRange, out _, out _) : -1;

            // the colliders must exist before Bind looks for them
            Physics.SyncTransforms();
            placed.Bind();
            ConstructionSite.Begin(placed);
            LastPlaced = placed;
            return placed;
        }

        // ------------------------------------------------------------- demolish

        /// <summary>A building worth this much needs a confirming second click — a misread
        /// double click must not silently delete a stadium or a station.</summary>
        private const int ConfirmCost = 40000;
        private const float ArmTimeoutSeconds = 4f;
        private UnityEngine.Object armed;
        private float armedUntil;

        private void UpdateDemolish(Ray ray, Mouse mouse, bool overUI)
        {
            PlacedBuilding building = null;
            RoadSegmentView road = null;
            if (!overUI)
            {
                var hits = Physics.RaycastAll(ray, 5000f, ~0, QueryTriggerInteraction.Ignore);
                // RaycastAll returns hits in no set order; sorting makes the nearest hit decide. A
                // terrain hit stops the search so things beneath the ground are not picked.
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
                foreach (var h in hits)
                {
                    building = h.collider.GetComponentInParent<PlacedBuilding>();
                    if (building != null) break;
                    road = h.collider.GetComponentInParent<RoadSegmentView>();
                    if (road != null || h.collider is TerrainCollider) break;
                }
            }
            SetHovered(building, road);

            // a pending confirmation expires if the mouse moved away or time ran out
            if (armed != null && (Time.unscaledTime > armedUntil
                || (armed != building && armed != road)))
                armed = null;

            if (building != null)
            {
                int refund = Refund(building);
                bool costly = building.Definition != null && building.Definition.cost >= ConfirmCost;
                CursorInfoOk = true;
                CursorInfo = $"{building.Definition?.displayName} abreißen"
                    + (refund > 0 ? $" · +{GameSettings.Money(refund)}"
                       : building.Grown ? " · keine Erstattung (gewachsen)" : "")
                    + (costly && armed != building ? "\nWichtiges Gebäude – zum Bestätigen erneut klicken" : "");
                if (!mouse.leftButton.wasPressedThisFrame) return;
                // The first click on a costly building only arms it, and a second click within the
                // timeout on the same building demolishes it.
                if (costly && armed != building)
                {
                    armed = building;
                    armedUntil = Time.unscaledTime + ArmTimeoutSeconds;
                    return;
                }
                Demolish(building, refund);
            }
            else if (road != null)
            {
                var seg = graph.Segment(road.SegmentId);
                // Road refund is length times cost per metre times refundFactor. For example, 50 m
                // at 20 per metre with factor 0.5 gives 500.
                int refund = seg != null && seg.type != null ? Mathf.RoundToInt(seg.length * seg.type.costPerMeter * refundFactor) : 0;
                CursorInfoOk = true;
                CursorInfo = $"{seg?.type?.displayName ?? "Straße"} ({seg?.length ?? 0:0} m) abreißen · +{GameSettings.Money(refund)}";
                if (!mouse.leftButton.wasPressedThisFrame) return;
                economy.Add(refund);
                SetHovered(null, null);
                graph.RemoveSegment(road.SegmentId);
                Message?.Invoke($"Straße abgerissen (+{GameSettings.Money(refund)})");
            }
        }

        private int Refund(PlacedBuilding b)
        {
            if (b.Definition == null || b.Grown) return 0;
            if (!b.IsComplete)
            {
                var site = b.GetComponent<ConstructionSite>();
                float progress = site != null ? site.Progress : 0f;
                // Refund falls from the full cost at progress 0 to refundFactor at completion. For
                // example, cost 1000, factor 0.5 and progress 0.4 give 800.
                return Mathf.RoundToInt(b.Definition.cost * Mathf.Lerp(1f, refundFactor, progress));
            }
            return Mathf.RoundToInt(b.Definition.cost * refundFactor);
        }

        private void Demolish(PlacedBuilding building, int refund)
        {
            // These values are captured before Destroy so the undo closure can rebuild the
            // building after the object is gone.
            var def = building.Definition;
            var pos = building.transform.position;
            var rot = building.transform.rotation;
            int segmentId = building.RoadSegmentId;
            bool grown = building.Grown;

            if (refund > 0) economy.Add(refund);
            SetHovered(null, null);
            armed = null;
            Destroy(building.gameObject);
            Message?.Invoke($"{def?.displayName} abgerissen"
                            + (refund > 0 ? $" (+{GameSettings.Money(refund)})" : ""));

            // grown buildings and buildings without a definition get no undo
            if (def == null || grown) return;
            Audio.UiSound.Play(Audio.Synth.Demolish);
            BuildHistory.Push("Abriss von " + def.displayName, () =>
            {
                // bringing it back costs the refund that was paid out
                if (!economy.TrySpend(refund)) return false;
                var go = BuildingFactory.Create(def, buildingsRoot);
                go.transform.SetPositionAndRotation(pos, rot);
                var placed = go.GetComponent<PlacedBuilding>();
                placed.RoadSegmentId = segmentId;
                Physics.SyncTransforms();
                placed.Bind();
                // A restored building is marked complete straight away instead of starting a new
                // construction site.
                placed.IsComplete = true;
                return true;
            });
        }

        // ------------------------------------------------------------- ghosts

        private void ShowGhosts(int count)
        {
            while (ghosts.Count < count)
            {
                var go = BuildingFactory.Create(Current, null, asGhost: true);
                ghosts.Add(go);
                ghostRenderers.Add(go.GetComponentsInChildren<Renderer>());
            }
            for (int i = 0; i < ghosts.Count; i++)
                if (ghosts[i] != null && ghosts[i].activeSelf != i < count) ghosts[i].SetActive(i < count);
        }

        private void PoseGhost(int index, Pose p, bool valid)
        {
            // The small lift keeps the ghost from flickering against the ground it stands on.
            ghosts[index].transform.SetPositionAndRotation(p.Center + Vector3.up * 0.02f, p.Rotation);
            var material = valid ? ghostValid : ghostInvalid;
            foreach (var renderer in ghostRenderers[index])
            {
                // Renderers whose first slot already holds the target material are skipped, so
                // materials are not reassigned every frame.
                if (renderer == null || renderer.sharedMaterial == material) continue;
                // keep the material count intact (mesh submeshes) — swap every slot
                var mats = new Material[renderer.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++) mats[i] = material;
                renderer.sharedMaterials = mats;
            }
        }

        private void SetHovered(PlacedBuilding building, RoadSegmentView road)
        {
            if (hoveredBuilding != building)
            {
                if (hoveredBuilding != null) Tint(hoveredBuilding, false);
                hoveredBuilding = building;
                if (building != null) Tint(building, true);
            }
            if (hoveredRoad != road)
            {
                // Un-highlighting passes the segment's condition, falling back to 1 when the
                // segment no longer exists.
                if (hoveredRoad != null) hoveredRoad.Highlight(false, graph.Segment(hoveredRoad.SegmentId)?.condition ?? 1f);
                hoveredRoad = road;
                if (road != null) road.Highlight(true, 1f);
            }
        }

        private void Tint(PlacedBuilding building, bool on)
        {
            // The block is shared by every building, so it is cleared before each use.
            highlight.Clear();
            if (on)
            {
                highlight.SetColor("_BaseColor", new Color(1f, 0.35f, 0.3f));
                highlight.SetColor("_Color", new Color(1f, 0.35f, 0.3f));
            }
            foreach (var r in building.GetComponentsInChildren<Renderer>())
                r.SetPropertyBlock(on ? highlight : null);
        }

        private struct Pose
        {
            public Vector3 Center;
            public Quaternion Rotation;
            public int Segment;
            public float PadHeight;
            public bool Valid;
            public string Reason;
        }
    }
}
