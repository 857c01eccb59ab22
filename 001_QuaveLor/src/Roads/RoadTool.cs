/*
 * While a road type is selected, this component runs a per-frame state machine that turns mouse
 * and keyboard input into road previews and, on click, into new segments in the road graph. Update
 * brackets each frame with overlay Begin/End and calls Tick. Tick handles leaving the tool, mode
 * keys and the ground raycast, then takes one of three paths: hovering existing segments for
 * conversion, the block-grid path, or the Start→Control→End stages for single pieces. Snap chooses
 * the anchor, and Validate plus ValidateJunctions set BlockReason and fill the shared clearList of
 * grown buildings and trees to remove. A successful build charges the economy, pushes an undo
 * action that removes the new segments and refunds the price, and chains the next piece from the
 * end point.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Cameras;
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Roads
{
    /// <summary>Builds roads: straight, curved, fluid, as a block grid, or by converting existing roads. Shift frees the direction, the measurement shows angle and length, Bild↑/↓ raises the new piece into a bridge.</summary>
    public class RoadTool : MonoBehaviour
    {
        /// <summary>
        /// Optional; Tick leaves the tool as soon as the view mode is not Build, and a null
        /// reference skips that check.
        /// </summary>
        [SerializeField]
        private ViewModeManager viewModes;
        /// <summary>
        /// Checked for affordability before building and charged or credited after a build,
        /// conversion or undo; it is used without a null check.
        /// </summary>
        [SerializeField]
        private CityEconomy economy;
        /// <summary>
        /// Road network that every snap, validation, build and undo step queries or changes.
        /// </summary>
        [SerializeField]
        private RoadGraph graph;
        /// <summary>
        /// Used to turn the mouse position into a ground ray; Awake falls back to Camera.main when
        /// nothing is assigned.
        /// </summary>
        [SerializeField]
        private Camera worldCamera;
        /// <summary>
        /// Preview material used when the checked curve or grid line passes validation.
        /// </summary>
        [SerializeField]
        private Material ghostValid;
        /// <summary>
        /// Preview material used when validation fails, so the ghost shows the block visually while
        /// BlockReason explains it.
        /// </summary>
        [SerializeField]
        private Material ghostInvalid;
        /// <summary>
        /// Search radius in metres for snapping to nodes; a dead end is also accepted within 1.8
        /// times this, e.g. 7 → 12.6 m.
        /// </summary>
        [SerializeField]
        private float nodeSnap = 7f;
        /// <summary>
        /// Search radius in metres for snapping onto the middle of an existing segment.
        /// </summary>
        [SerializeField]
        private float segmentSnap = 5f;
        /// <summary>
        /// Height change per Bild↑/↓ press; with the defaults, six presses reach the 24 m limit.
        /// </summary>
        [SerializeField]
        private float elevationStep = 4f;
        /// <summary>
        /// Upper clamp for Elevation; the lower clamp is 0 in Tick.
        /// </summary>
        [SerializeField]
        private float maxElevation = 24f;
        /// <summary>
        /// Degrees; below this a new piece counts as too sharp against an existing road (TooSharp),
        /// and in Validate angles above it (and below 155°) count as a crossing rather than a
        /// parallel overlap.
        /// </summary>
        private const float MinJunctionAngle = 25f;
        /// <summary>
        /// Single preview object for straight, curved and fluid pieces; it is reused every frame
        /// and hidden rather than destroyed.
        /// </summary>
        private GameObject ghost;
        /// <summary>
        /// Reused result buffer for Physics.OverlapBoxNonAlloc, so each obstacle sample sees at
        /// most 32 colliders.
        /// </summary>
        private readonly Collider[] overlapBuffer = new Collider[32];
        /// <summary>
        /// Filled by Validate with the grown buildings and tree objects in the way; Validate clears
        /// it first, so it only holds the obstacles of the curve checked last, which are destroyed
        /// after a successful build.
        /// </summary>
        private readonly HashSet<GameObject> clearList = new HashSet<GameObject>();
        /// <summary>
        /// Current step of drawing a piece; see the Stage enum.
        /// </summary>
        private RoadTool.Stage stage;
        /// <summary>
        /// First point of the piece being drawn; after each build it is moved to the end point so
        /// drawing continues from there.
        /// </summary>
        private RoadAnchor start;
        /// <summary>
        /// Handle point picked by the second click in Kurve mode.
        /// </summary>
        private Vector3 control;
        /// <summary>
        /// Recreated in Update if missing, so drawing calls never see a null overlay while active.
        /// </summary>
        private RoadToolOverlay overlay;

        // Raster-Modus
        private static readonly float[] BlockSizes = new float[]
        {
            40f,
            48f,
            56f,
            64f,
            72f,
            80f,
            96f
        };
        /// <summary>
        /// Index into BlockSizes; 3 selects 64 m at start, and UpdateGrid clamps it to the array
        /// bounds.
        /// </summary>
        private int blockIndex = 3;
        private const float ZoneCell = 8f;
        /// <summary>
        /// Reset before every snap and set by SnapDirection; DrawGuides draws the dashed aiming
        /// line only while it is true.
        /// </summary>
        private bool directionSnapped;
        /// <summary>
        /// Extra grid rotation in degrees, added on top of the start road's direction; R steps it
        /// by 15° and Mathf.Repeat keeps it in 0–75°.
        /// </summary>
        private float gridTurn;
        /// <summary>
        /// Segment view currently highlighted in Umwidmen mode; HoverSegment keeps at most one
        /// highlighted.
        /// </summary>
        private RoadSegmentView hovered;
        /// <summary>
        /// Reused list of (t, u) parameter pairs from RoadCurve.Intersections: t on the new curve,
        /// u on the existing one.
        /// </summary>
        private readonly List<ValueTuple<float, float>> hitBuffer = new List<ValueTuple<float, float>>();
        /// <summary>
        /// Pool of grid preview objects, grown to the number of grid lines and hidden instead of
        /// destroyed.
        /// </summary>
        private readonly List<GameObject> gridGhosts = new List<GameObject>();

        /// <summary>Fires when the selected type or mode changes, or the tool is left.</summary>
        public event Action Changed;

        /// <summary>The road type being built; null while the tool is inactive.</summary>
        public RoadTypeDefinition Current { get; private set; }
        /// <summary>
        /// Changing it through SetMode, or through U or T in and out of Raster, sends the stage
        /// back to Start.
        /// </summary>
        public DrawMode Mode { get; private set; }
        /// <summary>
        /// Only Kurve mode uses the Control stage for a hand-placed handle.
        /// </summary>
        public bool CurveMode => Mode == DrawMode.Kurve;
        /// <summary>Describes what the cursor snapped to.</summary>
        public string SnapHint { get; private set; }
        /// <summary>Working height for everything built now – Bild↑/↓.</summary>
        public float Elevation { get; private set; }
        /// <summary>
        /// The tool is active exactly while a road type is set; Cancel clears Current to leave it.
        /// </summary>
        public bool IsActive => Current != null;
        /// <summary>Short status line for the toolbar.</summary>
        public string Status { get; private set; }
        /// <summary>Why the current preview cannot be built.</summary>
        public string BlockReason { get; private set; }
        /// <summary>Live measurement next to the cursor (while drawing).</summary>
        public string MeasureText { get; private set; }
        /// <summary>
        /// World point where MeasureText is shown: the curve's midpoint, or the centre of the grid
        /// rectangle.
        /// </summary>
        public Vector3 MeasureAnchor { get; private set; }

        /// <summary>True while the pointer hovers a panel.</summary>
        public Func<bool> IsPointerOverUI { get; set; }

        /// <summary>
        /// Creates the hidden preview object and the overlay once, before any frame runs.
        /// </summary>
        private void Awake()
        {
            if (worldCamera == null)
            {
                worldCamera = Camera.main;
            }
            ghost = new GameObject("Strassen-Vorschau");
            ghost.SetActive(false);
            overlay = new RoadToolOverlay();
        }

        /// <summary>
        /// Selecting a type, even the same one again, drops any half-drawn piece because the stage
        /// goes back to Start.
        /// </summary>
        public void Select(RoadTypeDefinition type)
        {
            Current = type;
            stage = Stage.Start;
            Changed?.Invoke();
        }

        /// <summary>
        /// Switching mode discards the started piece and hides both kinds of preview before
        /// notifying listeners.
        /// </summary>
        public void SetMode(DrawMode mode)
        {
            Mode = mode;
            stage = Stage.Start;
            ghost.SetActive(false);
            HideGridGhosts();
            Changed?.Invoke();
        }

        /// <summary>Leave the tool – Esc, right click at the start, switching the view away.</summary>
        public void Cancel()
        {
            // Leaving an inactive tool does nothing and does not raise Changed.
            if (!IsActive)
            {
                return;
            }
            Current = null;
            stage = Stage.Start;
            ghost.SetActive(false);
            HideGridGhosts();
            overlay?.Hide();
            // Restores the highlighted segment's condition colour before the reference is dropped.
            HoverSegment(null);
            // Cleared so the toolbar and cursor show no leftover text once the tool is gone.
            BlockReason = Status = MeasureText = null;
            Changed?.Invoke();
        }

        /// <summary>
        /// Runs only while active; MeasureText is cleared before Tick so it appears only in frames
        /// where a drawing branch sets it again.
        /// </summary>
        private void Update()
        {
            if (!IsActive)
            {
                return;
            }
            if (overlay == null)
            {
                overlay = new RoadToolOverlay();
            }
            overlay.Begin();
            MeasureText = null;
            Tick();
            // Tick may have called Cancel (view change, Esc, right click at Start); the overlay is
            // then hidden instead of ended.
            if (IsActive)
            {
                overlay.End();
            }
            else
            {
                overlay.Hide();
            }
        }

        /// <summary>
        /// The order matters: view and device checks, then Esc and right click (which can end the
        /// frame or the tool), then mode and height keys, then status, raycast and the
        /// mode-specific path.
        /// </summary>
        private void Tick()
        {
            if (viewModes != null && viewModes.Mode != ViewMode.Build)
            {
                Cancel();
                return;
            }
            // Without a mouse or keyboard the frame does nothing, and the preview state stays as
            // it was.
            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            if (mouse == null || keyboard == null)
            {
                return;
            }
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                EscapeKey.Consume();
                Cancel();
                return;
            }
            // Right click steps back one level: it leaves the tool at Start, and otherwise only
            // discards the started piece.
            if (BuildCameraController.RightClick)
            {
                if (stage == Stage.Start)
                {
                    Cancel();
                }
                else
                {
                    stage = Stage.Start;
                    ghost.SetActive(false);
                    HideGridGhosts();
                }
                return;
            }
            // Letter keys are ignored while typing in a text field; U toggles between Umwidmen and
            // Gerade, so from any other mode it enters Umwidmen.
            if (!UiFocus.IsTyping && keyboard.uKey.wasPressedThisFrame)
            {
                Mode = Mode == DrawMode.Umwidmen ? DrawMode.Gerade : DrawMode.Umwidmen;
                stage = Stage.Start;
                HideGridGhosts();
            }
            if (!UiFocus.IsTyping && keyboard.tKey.wasPressedThisFrame)
            {
                bool wasRaster = Mode == DrawMode.Raster;
                // T cycles Gerade → Kurve → Fliessend → Raster → Gerade; from Umwidmen it falls
                // through to Gerade.
                Mode = Mode == DrawMode.Gerade ? DrawMode.Kurve : Mode == DrawMode.Kurve ? DrawMode.Fliessend : Mode == DrawMode.Fliessend ? DrawMode.Raster : DrawMode.Gerade;
                // Raster uses start differently, so entering or leaving it drops the piece.
                // Between line modes the piece is kept: Kurve → Fliessend moves Control to End,
                // and Gerade → Kurve moves End to Control so a handle can still be placed.
                if (wasRaster || Mode == DrawMode.Raster)
                {
                    stage = Stage.Start;
                    HideGridGhosts();
                    ghost.SetActive(false);
                }
                else if (stage == Stage.Control)
                {
                    stage = Stage.End;
                }
                else if (stage == Stage.End && CurveMode)
                {
                    stage = Stage.Control;
                }
            }
            if (keyboard.pageUpKey.wasPressedThisFrame)
            {
                // Example with step 4 and max 24: 20 → 24, and a further press stays at 24.
                Elevation = Mathf.Min(maxElevation, Elevation + elevationStep);
            }
            if (keyboard.pageDownKey.wasPressedThisFrame)
            {
                Elevation = Mathf.Max(0f, Elevation - elevationStep);
            }
            // Reset each frame; the validation steps below set it again if anything blocks the
            // preview.
            BlockReason = null;
            string modeName = Mode == DrawMode.Fliessend ? "Fließend" : Mode.ToString();
            // Status is rebuilt each frame for the mode; the End stage appends the snap hint to
            // it.
            Status = Mode == DrawMode.Umwidmen ? (Current.displayName + " · Umwidmen (U/T): bestehende Straße anklicken") : Mode == DrawMode.Raster ? string.Format("{0} · Raster (T) · Blöcke {1:0} m (+/−) · R dreht", Current.displayName, BlockSizes[blockIndex]) : string.Format("{0} · {1} (T) · Höhe {2:0} m (Bild↑/↓) · U: umwidmen", Current.displayName, modeName, Elevation);
            // The UI check is optional; without a delegate the pointer counts as over the world.
            bool overUi = IsPointerOverUI != null && IsPointerOverUI();
            Ray ray = worldCamera.ScreenPointToRay(mouse.position.ReadValue());
            // Over a panel or off the ground, previews and hover are hidden, but the stage and
            // start point are kept.
            if (overUi || !BuildGrid.RaycastGround(ray, out Vector3 point))
            {
                ghost.SetActive(false);
                HoverSegment(null);
                return;
            }
            if (Mode == DrawMode.Umwidmen)
            {
                ghost.SetActive(false);
                UpdateUpgrade(point, mouse);
                return;
            }
            HoverSegment(null);
            bool shift = keyboard.shiftKey.isPressed;
            directionSnapped = false;
            // After the first grid click the raw flattened cursor is used with no snapping; in
            // every other case Snap applies, and Shift makes it free.
            RoadAnchor snapped = Mode == DrawMode.Raster && stage != Stage.Start ? RoadAnchor.Free(RoadCurve.Flat(point), 0f) : Snap(point, shift);
            DrawConnectionPoints(point, snapped);
            if (Mode == DrawMode.Raster)
            {
                UpdateGrid(snapped, mouse, keyboard);
            }
            else if (stage == Stage.Start)
            {
                ghost.SetActive(false);
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    this.start = snapped;
                    stage = CurveMode ? Stage.Control : Stage.End;
                }
            }
            else if (stage == Stage.Control)
            {
                // Until the handle is placed, a straight preview with a midpoint handle is shown.
                RoadCurve straightPreview = new RoadCurve(start.Position, (start.Position + snapped.Position) * 0.5f, snapped.Position, start.Elevation, snapped.Elevation);
                ShowGhost(straightPreview, true);
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    control = snapped.Position;
                    stage = Stage.End;
                }
            }
            else
            {
                // Handle choice: Kurve uses the placed control, Fliessend always bends out of a
                // dead end via SmoothControl, and Gerade does so only when NeedsSmoothing finds a
                // 20°–100° turn; otherwise the midpoint keeps the piece straight.
                bool smooth = Mode == DrawMode.Gerade && NeedsSmoothing(snapped.Position);
                Vector3 handle = CurveMode ? control : (Mode == DrawMode.Fliessend || smooth ? SmoothControl(snapped.Position) : (start.Position + snapped.Position) * 0.5f);
                if (smooth)
                {
                    // Overrides the snap hint so the status says the piece was joined smoothly.
                    SnapHint = "weich angeschlossen";
                }
                // Passed to AddRoad. It is true for plain straight Gerade pieces, or whenever the
                // handle ends within 0.5 m of the chord midpoint, for example when SmoothControl
                // fell back to the midpoint.
                bool snapT = (Mode == DrawMode.Gerade && !smooth) || Vector3.Distance(handle, (start.Position + snapped.Position) * 0.5f) < 0.5f;
                RoadCurve curve = new RoadCurve(start.Position, handle, snapped.Position, start.Elevation, snapped.Elevation);
                float length = curve.ApproxLength();
                // Example: 100 m at 12 per metre → 1200.
                int cost = Mathf.RoundToInt(length * Current.costPerMeter);
                // Because of the short-circuit, the junction rules run only once Validate has
                // passed.
                bool valid = Validate(curve, length, cost) && ValidateJunctions(curve, snapped);
                if (SnapHint != null)
                {
                    Status += " · " + SnapHint;
                }
                ShowGhost(curve, valid);
                DrawGuides(curve, snapped);
                int crossings = DrawCrossings(curve, length);
                string angle = AngleText(curve);
                // Example output: "120 m · 35°", then the price and, for two crossings, "2 neue
                // Kreuzungen"; a single crossing drops the plural ending.
                MeasureText = string.Format("{0:0} m", length) + ((angle != null) ? ("  ·  " + angle) : "") + "\n" + GameSettings.Money(cost) + ((crossings > 0) ? string.Format("  ·  {0} neue Kreuzung{1}", crossings, (crossings > 1) ? "en" : "") : "");
                MeasureAnchor = curve.Point(0.5f);
                // A build needs a valid preview, a click in this frame and enough money.
                if (valid && mouse.leftButton.wasPressedThisFrame && economy.CanAfford(cost))
                {
                    List<RoadSegment> made = graph.AddRoad(Current, start, handle, snapped, snapT);
                    // If the graph creates nothing, nothing is charged, nothing is cleared and the
                    // stage stays at End.
                    if (made == null || made.Count == 0)
                    {
                        BlockReason = "Hier entsteht keine neue Straße";
                        return;
                    }
                    // Charges the price, then destroys the obstacles that this frame's Validate
                    // collected for this curve.
                    economy.TrySpend(cost);
                    foreach (GameObject go in clearList)
                    {
                        if (go != null)
                        {
                            UnityEngine.Object.Destroy(go);
                        }
                    }
                    PlayBuildEffect(made, start.Position);
                    // The undo step finds segments by id, skips any already gone and refunds the
                    // full price only if at least one was removed.
                    List<int> ids = new List<int>();
                    foreach (RoadSegment s in made)
                    {
                        ids.Add(s.id);
                    }
                    BuildHistory.Push(Current.displayName + " gebaut", () =>
                    {
                        bool removed = false;
                        foreach (int id in ids)
                        {
                            if (graph.Segment(id) != null)
                            {
                                graph.RemoveSegment(id);
                                removed = true;
                            }
                        }
                        if (removed)
                        {
                            economy.Add(cost);
                        }
                        return removed;
                    });
                    // The next piece starts at the node within 0.8 m of the end, so it is
                    // connected; otherwise it starts at a free point. The stage stays past Start,
                    // so drawing continues.
                    int onto = graph.FindNode(snapped.Position, 0.8f);
                    start = ((onto >= 0) ? new RoadAnchor
                    {
                        Position = graph.Node(onto).position,
                        Elevation = graph.Node(onto).elevation,
                        Node = onto,
                        Segment = -1
                    } : RoadAnchor.Free(snapped.Position, snapped.Elevation));
                    stage = (CurveMode ? Stage.Control : Stage.End);
                }
            }
        }

        /// <summary>Shows every spot a road can still connect to – free road ends and junctions near the cursor.</summary>
        private void DrawConnectionPoints(Vector3 cursor, RoadAnchor anchor)
        {
            // Draws at most 61 markers (the check happens before each increment) for nodes within
            // 140 m flat distance: dead ends get a large ring and junctions with three or more
            // roads a small one, while plain two-road nodes are skipped.
            int shown = 0;
            foreach (RoadNode node in graph.Nodes)
            {
                if (shown > 60)
                {
                    break;
                }
                if ((RoadCurve.Flat(node.position) - RoadCurve.Flat(cursor)).sqrMagnitude > 140f * 140f)
                {
                    continue;
                }
                bool roadEnd = node.segments.Count == 1;
                bool junction = node.segments.Count >= 3;
                if (!roadEnd && !junction)
                {
                    continue;
                }
                float y = graph.NodeHeight(node);
                if (roadEnd)
                {
                    overlay.Ring(node.position, y, 2.6f, 0.45f, RoadToolOverlay.EndColor);
                }
                else
                {
                    overlay.Ring(node.position, y, 1.8f, 0.3f, RoadToolOverlay.JunctionColor);
                }
                shown++;
            }
            // The snapped anchor is highlighted only when it lies on a node or a segment, not on a
            // free point.
            if (anchor.Node >= 0 || anchor.Segment >= 0)
            {
                float y = RoadCurve.Ground(anchor.Position) + anchor.Elevation;
                overlay.Ring(anchor.Position, y, 4.2f, 0.6f, RoadToolOverlay.SnapColor);
                overlay.Dot(anchor.Position, y, 0.9f, RoadToolOverlay.SnapColor);
            }
            // Once the first point is set, its position stays marked.
            if (stage != Stage.Start)
            {
                float y = RoadCurve.Ground(start.Position) + start.Elevation;
                overlay.Ring(start.Position, y, 3.0f, 0.5f, RoadToolOverlay.SnapColor);
            }
        }

        /// <summary>When the direction snapped: the line you are aiming with, and the angle to the reference line (45°/90°/…).</summary>
        private void DrawGuides(RoadCurve curve, RoadAnchor end)
        {
            // The direction runs from the start to the cursor end; under 1 m apart, no guides are
            // drawn.
            Vector3 direction = RoadCurve.Flat(end.Position - start.Position);
            float length = direction.magnitude;
            if (length < 1f)
            {
                return;
            }
            direction /= length;
            // The dashed aiming line runs 45 m past the cursor and appears only if SnapDirection
            // snapped to a reference or a neighbouring road.
            if (directionSnapped)
            {
                overlay.Dashes(
                    start.Position,
                    start.Position + direction * (length + 45f),
                    Elevation,
                    RoadToolOverlay.GuideColor,
                    0.35f,
                    2f,
                    1.4f);
            }
            // The arc spans from the reference direction nearest to the start tangent; its radius
            // is 0.9 × road width clamped to 6–14, e.g. width 10 → 9, width 20 → 14.
            List<Vector3> reference = ReferenceDirections();
            if (reference.Count == 0)
            {
                return;
            }
            Vector3 mine = curve.TangentFlat(0f);
            Vector3 nearest = reference[0];
            foreach (Vector3 candidate in reference)
            {
                if (Vector3.Angle(candidate, mine) < Vector3.Angle(nearest, mine))
                {
                    nearest = candidate;
                }
            }
            float y = RoadCurve.Ground(start.Position) + start.Elevation;
            overlay.Arc(
                start.Position,
                y,
                nearest,
                mine,
                Mathf.Clamp(Current.width * 0.9f, 6f, 14f),
                RoadToolOverlay.GuideColor);
        }

        /// <summary>
        /// Returns the smallest angle between the start tangent and any road at the start, from 0
        /// to 180°, or null when the start is a free point.
        /// </summary>
        private string AngleText(RoadCurve curve)
        {
            List<Vector3> reference = ReferenceDirections();
            if (reference.Count == 0)
            {
                return null;
            }
            Vector3 mine = curve.TangentFlat(0f);
            float best = 180f;
            foreach (Vector3 r in reference)
            {
                best = Mathf.Min(best, Vector3.Angle(r, mine));
            }
            return string.Format("{0:0}°", best);
        }

        /// <summary>
        /// Counts existing segments the new curve would cross at grade. Segments at the start node
        /// are skipped, and a bounding box with 2 m margin filters candidates. Hits within 4 m of
        /// either end are the connections themselves, a height gap over 3 m counts as a bridge, and
        /// each segment adds at most one marker.
        /// </summary>
        private int DrawCrossings(RoadCurve curve, float length)
        {
            int count = 0;
            Bounds bounds = curve.FlatBounds(2f);
            foreach (RoadSegment s in graph.Segments)
            {
                if (s.a == start.Node || s.b == start.Node)
                {
                    continue;
                }
                RoadCurve other = graph.CurveOf(s);
                if (!other.FlatBounds().Intersects(bounds))
                {
                    continue;
                }
                RoadCurve.Intersections(curve, other, this.hitBuffer, 40);
                foreach (ValueTuple<float, float> hit in this.hitBuffer)
                {
                    float t = hit.Item1;
                    float u = hit.Item2;
                    if (t * length < 4f || (1f - t) * length < 4f)
                    {
                        continue;
                    }
                    if (Mathf.Abs(curve.Point(t).y - other.Point(u).y) > 3f)
                    {
                        continue;
                    }
                    Vector3 p = curve.Point(t);
                    overlay.Ring(p, p.y, 3.2f, 0.5f, RoadToolOverlay.CrossColor);
                    count++;
                    break;
                }
            }
            return count;
        }

        /// <summary>
        /// Each new segment is animated from the end nearer to the build origin. The last argument
        /// is the distance divided by 140, e.g. 70 m → 0.5, so farther pieces get a larger value.
        /// </summary>
        private void PlayBuildEffect(List<RoadSegment> created, Vector3 from)
        {
            foreach (RoadSegment s in created)
            {
                Vector3 a = graph.Node(s.a).position;
                Vector3 b = graph.Node(s.b).position;
                bool reversed = (RoadCurve.Flat(b - from)).sqrMagnitude < (RoadCurve.Flat(a - from)).sqrMagnitude;
                float dist = Mathf.Sqrt(Mathf.Min((RoadCurve.Flat(a - from)).sqrMagnitude, (RoadCurve.Flat(b - from)).sqrMagnitude));
                RoadBuildEffect.Play(s, graph.CurveOf(s), reversed, dist / 140f);
            }
        }

        /// <summary>
        /// Raster mode: +/− steps the block size within the array bounds and R turns the grid in
        /// 15° steps; both are ignored while typing.
        /// </summary>
        private void UpdateGrid(RoadAnchor anchor, Mouse mouse, Keyboard keyboard)
        {
            if (!UiFocus.IsTyping)
            {
                if (keyboard.equalsKey.wasPressedThisFrame || keyboard.numpadPlusKey.wasPressedThisFrame)
                {
                    blockIndex = Mathf.Min(BlockSizes.Length - 1, blockIndex + 1);
                }
                if (keyboard.minusKey.wasPressedThisFrame || keyboard.numpadMinusKey.wasPressedThisFrame)
                {
                    blockIndex = Mathf.Max(0, blockIndex - 1);
                }
                if (keyboard.rKey.wasPressedThisFrame)
                {
                    gridTurn = Mathf.Repeat(gridTurn + 15f, 90f);
                }
            }
            // The first click fixes one grid corner; the cursor then defines the opposite corner.
            if (stage == Stage.Start)
            {
                HideGridGhosts();
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    start = anchor;
                    stage = Stage.End;
                }
                return;
            }
            // The grid aligns with the first road leaving the start, plus gridTurn; 57.29578
            // converts radians to degrees and 0.017453292 converts back.
            float turn = 0f;
            List<Vector3> reference = ReferenceDirections();
            if (reference.Count > 0)
            {
                turn = Mathf.Atan2(reference[0].z, reference[0].x) * 57.29578f;
            }
            float radians = (turn + gridTurn) * 0.017453292f;
            Vector3 dirX = new Vector3(Mathf.Cos(radians), 0f, Mathf.Sin(radians));
            // dirZ is dirX turned by 90° in the ground plane.
            Vector3 dirZ = new Vector3(-dirX.z, 0f, dirX.x);
            float size = BlockSizes[blockIndex];
            Vector3 delta = RoadCurve.Flat(anchor.Position - start.Position);
            float ax = Vector3.Dot(delta, dirX);
            float az = Vector3.Dot(delta, dirZ);
            // Blocks per side round the cursor offset, with at least one. Example with 64 m
            // blocks: 150 m → 2.34 → 2, and 20 m → 0 → 1; the step sign follows the side the
            // cursor is on.
            int countX = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(ax) / size));
            int countZ = Mathf.Max(1, Mathf.RoundToInt(Mathf.Abs(az) / size));
            Vector3 stepX = dirX * ((ax < 0f) ? (0f - size) : size);
            Vector3 stepZ = dirZ * ((az < 0f) ? (0f - size) : size);
            Vector3 origin = RoadCurve.Flat(start.Position);
            List<ValueTuple<Vector3, Vector3>> lines = new List<ValueTuple<Vector3, Vector3>>();
            // countZ+1 lines run along X and countX+1 along Z, each as one straight piece across
            // the whole rectangle; e.g. 2 × 1 blocks → 2 + 3 = 5 lines.
            for (int j = 0; j <= countZ; j++)
            {
                lines.Add(new ValueTuple<Vector3, Vector3>(origin + stepZ * (float)j, origin + stepZ * (float)j + stepX * (float)countX));
            }
            for (int i = 0; i <= countX; i++)
            {
                lines.Add(new ValueTuple<Vector3, Vector3>(origin + stepX * (float)i, origin + stepX * (float)i + stepZ * (float)countZ));
            }
            float total = 0f;
            bool allValid = true;
            HashSet<GameObject> clear = new HashSet<GameObject>();
            // Vorhandene Blöcke wiederverwenden statt jedes
            // Frame neu anzulegen und zu zerstören.
            while (gridGhosts.Count < lines.Count)
            {
                GameObject fresh = new GameObject("Raster-Vorschau");
                fresh.SetActive(false);
                gridGhosts.Add(fresh);
            }
            for (int i = 0; i < gridGhosts.Count; i++)
            {
                if (i >= lines.Count)
                {
                    gridGhosts[i].SetActive(false);
                    continue;
                }
                float length2;
                (Vector3 from, Vector3 to) = lines[i];
                // Grid lines are straight and at ground level (elevation 0 at both ends).
                RoadCurve line = new RoadCurve(from, (from + to) * 0.5f, to, 0f, 0f);
                length2 = line.ApproxLength();
                total += length2;
                // Checked with cost 0 because the money check is done once for the total below.
                // Validate refills clearList for each line, so its contents are gathered into
                // clear after every call.
                bool valid = Validate(line, length2, 0);
                // Line ends are matched to existing nodes or segments so the highway-kind rule can
                // be applied at both ends.
                RoadAnchor a = AnchorAt(from);
                RoadAnchor b = AnchorAt(to);
                if (valid && (!HighwayEndAllowed(a.Node, a.Segment) || !HighwayEndAllowed(b.Node, b.Segment)))
                {
                    valid = false;
                    BlockReason = "Das Raster würde direkt an die Autobahn anschließen – dafür gibt es Auf-/Abfahrten";
                }
                foreach (GameObject go in this.clearList)
                {
                    clear.Add(go);
                }
                // One failing line blocks the whole grid; BlockReason keeps the message of the
                // last check that set it.
                allValid &= valid;
                gridGhosts[i].SetActive(true);
                RoadMeshBuilder.BuildPreview(line, Current, gridGhosts[i], valid ? this.ghostValid : this.ghostInvalid);
            }
            ghost.SetActive(false);
            // The price comes from the summed line lengths, rounded once for the whole grid.
            int cost = Mathf.RoundToInt(total * Current.costPerMeter);
            if (allValid && !economy.CanAfford(cost))
            {
                allValid = false;
                BlockReason = "Zu wenig Geld";
            }
            MeasureText = string.Format("{0} × {1} Blöcke à {2:0} m  ·  {3:0} m Straße\n{4}", countX, countZ, size, total, GameSettings.Money(cost));
            MeasureAnchor = origin + (stepX * (float)countX + stepZ * (float)countZ) * 0.5f;
            // Marks both ends of every line on the ground so the block corners are visible.
            foreach (var (a, b) in lines)
            {
                overlay.Ring(a, RoadCurve.Ground(a), 1.6f, 0.3f, RoadToolOverlay.GuideColor);
                overlay.Ring(b, RoadCurve.Ground(b), 1.6f, 0.3f, RoadToolOverlay.GuideColor);
            }
            bool pressed = mouse.leftButton.wasPressedThisFrame;
            // Building needs every line valid, enough money and a click in this frame.
            if (!allValid || !pressed)
            {
                return;
            }
            List<RoadSegment> created = new List<RoadSegment>();
            foreach (var (a, b) in lines)
            {
                // Each line is added separately with snapT set; null results are skipped, so
                // partly created grids still count.
                List<RoadSegment> more = graph.AddRoad(Current, AnchorAt(a), (a + b) * 0.5f, AnchorAt(b), true);
                if (more != null)
                {
                    created.AddRange(more);
                }
            }
            // If no line produced a segment, nothing is charged and the corner stays set.
            if (created.Count == 0)
            {
                BlockReason = "Hier entsteht keine neue Straße";
                return;
            }
            economy.TrySpend(cost);
            foreach (GameObject go in clear)
            {
                if (go != null)
                {
                    UnityEngine.Object.Destroy(go);
                }
            }
            // The build effect spreads out from the first corner.
            PlayBuildEffect(created, origin);
            List<int> ids = new List<int>();
            foreach (RoadSegment s in created)
            {
                ids.Add(s.id);
            }
            string name = Current.displayName;
            // The whole grid is a single undo entry that removes every created segment and refunds
            // the total.
            BuildHistory.Push("Raster aus " + name + " gebaut", () =>
            {
                bool removed = false;
                foreach (int id in ids)
                {
                    if (graph.Segment(id) != null)
                    {
                        graph.RemoveSegment(id);
                        removed = true;
                    }
                }
                if (removed)
                {
                    economy.Add(cost);
                }
                return removed;
            });
            // Unlike single pieces, a grid does not chain; the next grid starts with a new first
            // click.
            stage = Stage.Start;
            HideGridGhosts();
        }

        /// <summary>
        /// Looks for a node within 1 m, then a segment within 1.5 m, which gives a flat point on it
        /// with Elevation left unset; otherwise it returns a free point at height 0.
        /// </summary>
        private RoadAnchor AnchorAt(Vector3 p)
        {
            int node = graph.FindNode(p, 1f);
            if (node >= 0)
            {
                return new RoadAnchor
                {
                    Position = graph.Node(node).position,
                    Elevation = graph.Node(node).elevation,
                    Node = node,
                    Segment = -1
                };
            }
                int existing = graph.FindSegment(p, 1.5f, out float foundT, out float _);
                if (existing >= 0)
                {
                    return new RoadAnchor
                    {
                        Position = graph.CurveOf(graph.Segment(existing)).PointFlat(foundT),
                        Node = -1,
                        Segment = existing,
                        T = foundT
                    };
                }
                return RoadAnchor.Free(p, 0f);

        }

        /// <summary>
        /// Grid previews are deactivated, not destroyed, so the pool can reuse them.
        /// </summary>
        private void HideGridGhosts()
        {
            foreach (GameObject go in gridGhosts)
            {
                if (go != null)
                {
                    go.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Moves the highlight from the old view to the new one. The old view goes back to its
        /// segment's condition value, or 1 if that segment no longer exists, and the same view
        /// twice is a no-op.
        /// </summary>
        private void HoverSegment(RoadSegmentView view)
        {
            if (hovered == view)
            {
                return;
            }
            if (hovered != null)
            {
                hovered.Highlight(on: false, graph.Segment(hovered.SegmentId)?.condition ?? 1f);
            }
            hovered = view;
            if (hovered != null)
            {
                hovered.Highlight(on: true, 1f);
            }
        }

        /// <summary>
        /// Umwidmen: picks the segment within 6 m of the cursor and shows its conversion price,
        /// then checks the rules before building.
        /// </summary>
        private void UpdateUpgrade(Vector3 point, Mouse mouse)
        {
            int id = graph.FindSegment(point, 6f, out var _, out var _);
            RoadSegment segment = ((id >= 0) ? graph.Segment(id) : null);
            HoverSegment((segment != null) ? segment.view : null);
            if (segment == null)
            {
                return;
            }
            // rise = (new − old price per metre) × length, with an untyped segment at 0 per metre.
            // Upgrade example: 10 → 15 per metre over 40 m gives rise 200 and cost 200 + 2 × 40 =
            // 280. Downgrade example: 15 → 5 over 40 m gives rise −400 and a refund of 200.
            float rise = (Current.costPerMeter - ((segment.type != null) ? segment.type.costPerMeter : 0f)) * segment.length;
            int cost = ((rise > 0f) ? Mathf.RoundToInt(rise + segment.length * 2f) : 0);
            int refund = ((rise < 0f) ? Mathf.RoundToInt((0f - rise) * 0.5f) : 0);
            // The price shows even when a check below then blocks the conversion.
            Status = string.Format("{0} → {1} ({2:0} m) · ", segment.type?.displayName, Current.displayName, segment.length) + ((cost > 0) ? GameSettings.Money(cost) : ("+" + GameSettings.Money(refund)));
            // Checks run in this order: same type, Autobahn versus city road, width check in the
            // graph, then money.
            if (segment.type == Current)
            {
                BlockReason = "Ist schon eine " + Current.displayName;
                return;
            }
            if (segment.type != null && segment.type.isHighway != Current.isHighway)
            {
                BlockReason = "Autobahn und Stadtstraßen lassen sich nicht ineinander umwandeln";
                return;
            }
            if (!graph.CheckWidth(segment, Current, null, out var reason))
            {
                BlockReason = reason;
                return;
            }
            if (!economy.CanAfford(cost))
            {
                BlockReason = "Zu wenig Geld";
                return;
            }
            if (mouse.leftButton.wasPressedThisFrame)
            {
                RoadTypeDefinition oldType = segment.type;
                // The graph may still refuse the change; nothing is then charged.
                if (!graph.ChangeType(id, Current, out var denied))
                {
                    BlockReason = denied;
                    return;
                }
                if (cost > 0)
                {
                    economy.TrySpend(cost);
                }
                else
                {
                    economy.Add(refund);
                }
                HoverSegment(null);
                // Undo restores the old type and reverses the money, and reports failure if the
                // segment is gone or the graph refuses the old type.
                BuildHistory.Push(oldType?.displayName + " → " + Current.displayName, () =>
                {
                    if (graph.Segment(id) == null || !graph.ChangeType(id, oldType, out var stillDenied))
                    {
                        return false;
                    }
                    if (cost > 0)
                    {
                        economy.Add(cost);
                    }
                    else
                    {
                        economy.TrySpend(refund);
                    }
                    return true;
                });
            }
        }

        /// <summary>Clicking snaps to road ends, then to roads, then to free 5° directions.</summary>
        private RoadAnchor Snap(Vector3 point, bool free)
        {
            // With Shift held, the cursor becomes a free point at the working height with no node,
            // segment or direction snapping.
            SnapHint = null;
            if (free)
            {
                return RoadAnchor.Free(RoadCurve.Flat(point), Elevation);
            }
            // Nodes within nodeSnap come first; failing that, a node within 1.8 × nodeSnap is
            // taken only if it is a dead end.
            int node = graph.FindNode(point, nodeSnap);
            if (node < 0)
            {
                // Enden haben einen größeren Radius als
                // Zwischenpunkte – zielen ist am Ende schwieriger.
                int end = graph.FindNode(point, nodeSnap * 1.8f);
                if (end >= 0 && graph.Node(end).segments.Count == 1)
                {
                    node = end;
                }
            }
            // Once a start is set, its own node is not a valid end, so a piece cannot begin and
            // end at the same node.
            if (node >= 0 && (stage == Stage.Start || node != start.Node))
            {
                RoadNode n = graph.Node(node);
                SnapHint = ((n.segments.Count == 1) ? "an Straßenende angeschlossen" : "an Kreuzung angeschlossen");
                return new RoadAnchor
                {
                    Position = n.position,
                    Elevation = n.elevation,
                    Node = node,
                    Segment = -1
                };
            }
            // A segment hit counts only if its height there is within 1.5 m of the working height,
            // so bridges and ground roads at other levels are passed over.
            int hit = graph.FindSegment(point, segmentSnap, out float foundT, out var _);
            if (hit >= 0)
            {
                RoadSegment s = graph.Segment(hit);
                RoadCurve curve = graph.CurveOf(s);
                if (Mathf.Abs(curve.Elevation(foundT) - Elevation) < 1.5f)
                {
                    Vector3 near = curve.PointFlat(foundT);
                    // A hit within max(12, 1.2 × width) of either end node snaps to that node
                    // instead of making a new junction next to it; e.g. width 8 → 9.6 → 12 m.
                    foreach (int end in new[] { s.a, s.b })
                    {
                        RoadNode endNode = graph.Node(end);
                        if (Vector3.Distance(endNode.position, near) < Mathf.Max(12f, Current.width * 1.2f))
                        {
                            SnapHint = "an Kreuzung angeschlossen";
                            return new RoadAnchor
                            {
                                Position = endNode.position,
                                Elevation = endNode.elevation,
                                Node = end,
                                Segment = -1
                            };
                        }
                    }
                    // Once a start exists, the point may slide along the road to give a square
                    // branch.
                    if (stage != Stage.Start)
                    {
                        near = SquareOnto(curve, foundT, near);
                    }
                    else
                    {
                        SnapHint = "neue Kreuzung";
                    }
                    // The point is projected back onto the curve so position, height and T
                    // describe the same spot.
                    float tHit = curve.ClosestT(near, out var _);
                    return new RoadAnchor
                    {
                        Position = curve.PointFlat(tHit),
                        Elevation = curve.Elevation(tHit),
                        Node = -1,
                        Segment = hit,
                        T = tHit
                    };
                }
            }
            // Direction snapping applies only when a start exists to measure from.
            if (stage != Stage.Start)
            {
                point = SnapDirection(point);
            }
            return RoadAnchor.Free(RoadCurve.Flat(point), Elevation);
        }

        /// <summary>Moves a point on a road so the new piece branches off at 90° when the start lies nearly square to it.</summary>
        private Vector3 SquareOnto(RoadCurve curve, float t, Vector3 p)
        {
            // along is the start's offset along the road from the hit point, and across its
            // distance from the road. If along is under max(6, 12% of across), the point slides to
            // the foot of the perpendicular; e.g. across 100 → limit 12, so along 10 snaps and
            // along 15 does not.
            Vector3 tangent = curve.TangentFlat(t);
            Vector3 side = new Vector3(0f - tangent.z, 0f, tangent.x);
            Vector3 anchor = start.Position;
            float along = Vector3.Dot(anchor - p, tangent);
            float across = Mathf.Abs(Vector3.Dot(anchor - p, side));
            if (Mathf.Abs(along) < Mathf.Max(6f, across * 0.12f))
            {
                SnapHint = "90° Abzweig";
                return p + tangent * along;
            }
            SnapHint = "neue Kreuzung";
            return p;
        }

        /// <summary>All directions a new road can be a continuation of – every road meeting the start node, or the road the start lies on.</summary>
        private List<Vector3> ReferenceDirections()
        {
            // The list is empty when the start is a free point, which turns off angle text, guides
            // and reference snapping.
            List<Vector3> result = new List<Vector3>();
            if (start.Node >= 0)
            {
                RoadNode node = graph.Node(start.Node);
                if (node != null)
                {
                    foreach (int sId in node.segments)
                    {
                        RoadSegment s = graph.Segment(sId);
                        if (s != null)
                        {
                            result.Add(graph.OutDirection(s, start.Node));
                        }
                    }
                }
            }
            else if (start.Segment >= 0 && graph.Segment(start.Segment) != null)
            {
                result.Add(graph.CurveOf(graph.Segment(start.Segment)).TangentFlat(start.T));
            }
            return result;
        }

        /// <summary>Bends the cursor onto the 5° grid like in CAD. Square angles and parallels to existing roads win, even against a plain 5° reading.</summary>
        private Vector3 SnapDirection(Vector3 point)
        {
            // Within 0.5 m of the start the cursor is left as it is.
            Vector3 toCursor = RoadCurve.Flat(point - start.Position);
            float length = toCursor.magnitude;
            if (length < 0.5f)
            {
                return point;
            }
            float satAngle = Mathf.Atan2(toCursor.z, toCursor.x) * 57.29578f;
            float bestDeg = float.MaxValue;
            // Default: the heading rounds to the nearest 5°; reference candidates replace it when
            // close enough.
            float chosen = Mathf.Round(satAngle / 5f) * 5f;
            string chosenHint = null;
            foreach (Vector3 reference in ReferenceDirections())
            {
                float baseAngle = Mathf.Atan2(reference.z, reference.x) * 57.29578f;
                // Offsets from each start road: straight on and ±90° within 6°, ±45° and ±135°
                // within 3.5°; the closest one wins. Offset 0 would turn back onto the road itself
                // and is not listed.
                float[] candidates = new float[7] { 180f, 90f, 0f - 90f, 45f, 0f - 45f, 135f, 0f - 135f };
                foreach (float offset in candidates)
                {
                    float angle = baseAngle + offset;
                    float diff = Mathf.Abs(Mathf.DeltaAngle(satAngle, angle));
                    float tol = ((Mathf.Abs(offset) == 45f || Mathf.Abs(offset) == 135f) ? 3.5f : 6f);
                    if (diff < tol && diff < bestDeg)
                    {
                        bestDeg = diff;
                        chosen = angle;
                        chosenHint = ((offset == 180f) ? "geradeaus weiter" : ((Mathf.Abs(offset) == 90f) ? "90° zur Straße" : "45° zur Straße"));
                    }
                }
            }
            // Neighbouring roads are tried only if no start road matched. A road counts when its
            // padded bounding box contains the midpoint of the aim and it lies within 120 m; its
            // middle tangent then offers parallel or square headings within 4°.
            if (chosenHint == null)
            {
                Vector3 mid = start.Position + toCursor * 0.5f;
                foreach (RoadSegment s in graph.Segments)
                {
                    RoadCurve full = graph.CurveOf(s);
                    if (!full.FlatBounds(length * 0.5f + 80f).Contains(mid))
                    {
                        continue;
                    }
                    full.ClosestT(mid, out var nearDist);
                    if (nearDist > 120f)
                    {
                        continue;
                    }
                    Vector3 tanN = full.TangentFlat(0.5f);
                    float baseAngle = Mathf.Atan2(tanN.z, tanN.x) * 57.29578f;
                    float[] candidates = new float[4] { 0f, 180f, 90f, 0f - 90f };
                    foreach (float offset in candidates)
                    {
                        float diff = Mathf.Abs(Mathf.DeltaAngle(satAngle, baseAngle + offset));
                        if (diff < 4f && diff < bestDeg)
                        {
                            bestDeg = diff;
                            chosen = baseAngle + offset;
                            chosenHint = ((offset == 0f || offset == 180f) ? "parallel zur Nachbarstraße" : "rechtwinklig zur Nachbarstraße");
                        }
                    }
                }
            }
            // Length snaps to a multiple of 8 m when within 1.6 m of it, otherwise to whole
            // metres; e.g. 47.0 → 48 and 43.3 → 43.
            float steppedLength = Mathf.Round(length / 8f) * 8f;
            length = ((steppedLength > 0f && Mathf.Abs(steppedLength - length) < 1.6f) ? steppedLength : Mathf.Round(length));
            SnapHint = chosenHint;
            // With plain 5° rounding the hint stays null, so the status and dashed guide treat it
            // as not snapped.
            directionSnapped = chosenHint != null;
            float angleRad = chosen * 0.017453292f;
            return start.Position + new Vector3(Mathf.Cos(angleRad), 0f, Mathf.Sin(angleRad)) * length;
        }

        /// <summary>True if the start is a road end and the new piece bends away from that road's continuation by 20° to 100°.</summary>
        private bool NeedsSmoothing(Vector3 end)
        {
            // Applies only when the start is a dead end. backAlong is the straight continuation
            // past that end; a new piece turning 20°–100° away from it is bent smoothly, e.g. 45°
            // yes, 0° or 120° no.
            if (start.Node < 0)
            {
                return false;
            }
            RoadNode node = graph.Node(start.Node);
            if (node == null || node.segments.Count != 1)
            {
                return false;
            }
            RoadSegment existing = graph.Segment(node.segments[0]);
            if (existing == null)
            {
                return false;
            }
            Vector3 backAlong = -graph.OutDirection(existing, start.Node);
            Vector3 toEnd = RoadCurve.Flat(end - start.Position);
            if (toEnd.sqrMagnitude < 1f)
            {
                return false;
            }
            float between = Vector3.Angle(backAlong, toEnd);
            return between > 20f && between < 100f;
        }

        /// <summary>The handle sits on the straight continuation of an existing road, so the new piece joins it like a drawn curve – in Fließend mode every turn looks like that.</summary>
        private Vector3 SmoothControl(Vector3 end)
        {
            // Places the handle on the continuation of the dead-end road at 0.55 × min(reach,
            // distance to end); e.g. reach 40 and distance 50 → 22 m ahead. If the end is not
            // ahead (reach ≤ 1), or the start is no dead end, the chord midpoint keeps the piece
            // straight.
            Vector3 chord = (start.Position + end) * 0.5f;
            if (start.Node < 0)
            {
                return chord;
            }
            RoadNode node = graph.Node(start.Node);
            if (node == null || node.segments.Count != 1)
            {
                return chord;
            }
            RoadSegment existing = graph.Segment(node.segments[0]);
            if (existing == null)
            {
                return chord;
            }
            Vector3 backAlong = -graph.OutDirection(existing, start.Node);
            Vector3 toEnd = RoadCurve.Flat(end - start.Position);
            float reach = Vector3.Dot(toEnd, backAlong);
            return (reach <= 1f) ? chord : (start.Position + backAlong * Mathf.Min(reach, toEnd.magnitude) * 0.55f);
        }

        /// <summary>Junction rules: enough opening angle where roads meet, no sharp kink where ends meet, and no second road between the same two nodes.</summary>
        private bool ValidateJunctions(RoadCurve curve, RoadAnchor end)
        {
            // A reason already set in this frame counts as failure.
            if (BlockReason != null)
            {
                return false;
            }
            if (!HighwayEndAllowed(start.Node, start.Segment) || !HighwayEndAllowed(end.Node, end.Segment))
            {
                BlockReason = (Current.isHighway
                    ? "Autobahnen nicht direkt an Stadtstraßen anschließen – dafür gibt es Auf-/Abfahrten"
                    : "Stadtstraßen nicht direkt an die Autobahn anschließen – dafür gibt es Auf-/Abfahrten");
                return false;
            }
            Vector3 tangent0 = curve.TangentFlat(0f);
            // The end tangent is negated so that both directions point from the node into the new
            // piece, matching the graph's outgoing directions.
            Vector3 tangent1 = -curve.TangentFlat(1f);
            // One-way Autobahn pieces skip both angle rules.
            bool channel = Current.isHighway && Current.oneWay;
            if (!channel && (TooSharp(start.Node, start.Segment, start.T, tangent0) || TooSharp(end.Node, end.Segment, end.T, tangent1)))
            {
                BlockReason = "Zu spitzer Winkel an der Kreuzung (mind. 25°)";
                return false;
            }
            // One-way Autobahns skip the kink rule.
            if (!channel && (Corner(start.Node, tangent0) || Corner(end.Node, tangent1)))
            {
                BlockReason = "Zu scharfer Knick – weiter vom Ende weg ansetzen oder Kurve (T) verwenden";
                return false;
            }
            // Any segment at the start node whose other end is the end node makes the piece a
            // duplicate.
            if (start.Node >= 0 && end.Node >= 0)
            {
                RoadNode node = graph.Node(start.Node);
                foreach (int other in node.segments)
                {
                    RoadSegment s = graph.Segment(other);
                    if (s != null && (s.a == end.Node || s.b == end.Node))
                    {
                        BlockReason = "Hier liegt schon eine Straße";
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// On a node, collects the outgoing direction of every road there; on a segment, both
        /// directions along it. The new direction is too sharp if it comes within 25° of any of
        /// them; e.g. branching off a road at 20° is refused.
        /// </summary>
        private bool TooSharp(int nodeId, int segmentId, float t, Vector3 dir)
        {
            List<Vector3> existing = new List<Vector3>();
            if (nodeId >= 0)
            {
                RoadNode node = graph.Node(nodeId);
                if (node != null)
                {
                    foreach (int sId in node.segments)
                    {
                        RoadSegment s = graph.Segment(sId);
                        if (s != null)
                        {
                            existing.Add(graph.OutDirection(s, nodeId));
                        }
                    }
                }
            }
            else if (segmentId >= 0 && graph.Segment(segmentId) != null)
            {
                Vector3 tan = graph.CurveOf(graph.Segment(segmentId)).TangentFlat(t);
                existing.Add(tan);
                existing.Add(-tan);
            }
            foreach (Vector3 e in existing)
            {
                if (Vector3.Angle(e, dir) < MinJunctionAngle)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only dead ends are checked, and two one-way types may meet freely. The angle is measured
        /// against the existing road's outgoing direction, so a straight continuation is 180° and
        /// an 80° turn gives 100° &lt; 110° and is blocked.
        /// </summary>
        private bool Corner(int nodeId, Vector3 dir)
        {
            if (nodeId < 0)
            {
                return false;
            }
            RoadNode node = graph.Node(nodeId);
            if (node == null || node.segments.Count != 1)
            {
                return false;
            }
            RoadSegment existing = graph.Segment(node.segments[0]);
            if (existing != null && existing.type != null && existing.type.oneWay && Current.oneWay)
            {
                return false;
            }
            if (existing == null)
            {
                return false;
            }
            return Vector3.Angle(graph.OutDirection(existing, nodeId), dir) < 110f;
        }

        /// <summary>Checks length, slope, money, curve radius, overlaps, crossings and obstacles – no mesh is built here.</summary>
        private bool Validate(RoadCurve curve, float length, int cost)
        {
            // Checks run in order and the first failure sets BlockReason and returns; clearing
            // first keeps clearList limited to this curve.
            this.clearList.Clear();
            if (length < 6f)
            {
                BlockReason = "Zu kurz";
                return false;
            }
            // Slope is end height difference over length; e.g. 7 m over 40 m = 17.5% fails the 15%
            // limit.
            if (Mathf.Abs(curve.Point(1f).y - curve.Point(0f).y) / length > 0.15f)
            {
                BlockReason = "Zu steil (max. 15 %)";
                return false;
            }
            if (!economy.CanAfford(cost))
            {
                BlockReason = "Zu wenig Geld";
                return false;
            }
            float radius = MinRadius(curve);
            // Required radius is at least 8 m: 1.3 × width for city roads and 4 × width for
            // Autobahns, e.g. width 10 → 13 m, width 12 Autobahn → 48 m.
            float needed = Mathf.Max(8f, Current.width * (Current.isHighway ? 4f : 1.3f));
            if (radius < needed)
            {
                BlockReason = string.Format("Kurve zu eng (Radius {0:0} m, mind. {1:0} m)", radius, needed);
                return false;
            }
            int touching = 0;
            // Samples every 3 m, leaving out 6 m at each end. A sample is close when the nearest
            // segment is hit away from its ends, the carriageways overlap (distance ≤ half the
            // summed widths − 0.5) and heights differ by at most 3 m. Three close, roughly
            // parallel samples in a row (about 6 m of run) block the piece; a crossing angle
            // resets the run.
            for (float d = 6f; d <= length - 6f; d += 3f)
            {
                float t = d / length;
                Vector3 p = curve.PointFlat(t);
                int hit = graph.FindSegment(p, Current.width * 0.5f + 12f, out float foundT, out float distance);
                RoadSegment other = ((hit >= 0) ? graph.Segment(hit) : null);
                bool close = other != null && !(foundT < 0.01f) && !(foundT > 0.99f) && distance <= (Current.width + RoadGraph.Width(other)) * 0.5f - 0.5f && !(Mathf.Abs(curve.Point(t).y - graph.CurveOf(other).Point(foundT).y) > 3f);
                if (!close)
                {
                    touching = 0;
                    continue;
                }
                float angle = Vector3.Angle(curve.TangentFlat(t), graph.CurveOf(other).TangentFlat(foundT));
                bool isJunctionCrossing = angle > MinJunctionAngle && angle < 155f;
                touching = (isJunctionCrossing ? 0 : (touching + 1));
                if (touching >= 3)
                {
                    BlockReason = "Zu nah an einer bestehenden Straße – die Fahrbahnen würden sich überlappen";
                    return false;
                }
            }
            // Crossing a road of the other kind at grade (within 3 m height) is refused; only a
            // raised piece may pass.
            Bounds bounds = curve.FlatBounds();
            foreach (RoadSegment s in graph.Segments)
            {
                if (!HighwayConflict(s))
                {
                    continue;
                }
                RoadCurve other = graph.CurveOf(s);
                Bounds ob = other.FlatBounds();
                if (!ob.Intersects(bounds))
                {
                    continue;
                }
                RoadCurve.Intersections(curve, other, this.hitBuffer, 40);
                foreach (ValueTuple<float, float> hit in this.hitBuffer)
                {
                    float t2 = hit.Item1;
                    float u = hit.Item2;
                    if (Mathf.Abs(curve.Point(t2).y - other.Point(u).y) <= 3f)
                    {
                        BlockReason = (Current.isHighway
                            ? "Die Autobahn würde eine Straße ebenerdig kreuzen – eine von beiden als Brücke bauen (Bild↑)"
                            : "Autobahnen lassen sich nur mit einer Brücke kreuzen – mit Bild↑ anheben");
                        return false;
                    }
                }
            }
            // Obstacle boxes are half the road width minus 0.3 m wide, sampled about every 3 m
            // with at least 2 sections (3 samples). Points below 0.8 m count as water, and points
            // more than 6 m above ground skip the obstacle check as bridges. Grown buildings and
            // objects under a parent named Baum are queued for clearing, while unfinished
            // buildings block.
            float box = Current.width * 0.5f - 0.3f;
            // Section checks near the ground: grown buildings and
            // trees in the way are cleared, unfinished buildings block.
            int sections = Mathf.Max(2, Mathf.CeilToInt(length / 3f));
            for (int i = 0; i <= sections; i++)
            {
                float t = (float)i / (float)sections;
                Vector3 p = curve.Point(t);
                if (p.y < 0.8f)
                {
                    BlockReason = "Über Wasser nur als Brücke – mit Bild↑ anheben";
                    return false;
                }
                if (p.y - RoadCurve.Ground(p) > 6f)
                {
                    continue;
                }
                Quaternion orientation = Quaternion.LookRotation(curve.TangentFlat(t));
                // The box centre is 2 m up and it is turned along the road; all layers are tested
                // and triggers ignored.
                int count = Physics.OverlapBoxNonAlloc(p + Vector3.up * 2f, new Vector3(box, 1.8f, 1.6f), this.overlapBuffer, orientation, -1, QueryTriggerInteraction.Ignore);
                for (int j = 0; j < count; j++)
                {
                    Collider overlap = this.overlapBuffer[j];
                    PlacedBuilding building = overlap.GetComponentInParent<PlacedBuilding>();
                    if (building != null)
                    {
                        if (!building.Grown)
                        {
                            BlockReason = (building.Definition?.displayName ?? "Gebäude") + " im Weg";
                            return false;
                        }
                        this.clearList.Add(building.gameObject);
                    }
                    else
                    {
                        Transform parent = overlap.transform.parent;
                        if (parent != null && parent.name == "Baum")
                        {
                            this.clearList.Add(parent.gameObject);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>True if the other road is of the other kind – Autobahn against city road.</summary>
        private bool HighwayConflict(RoadSegment other)
        {
            // Null or untyped segments never conflict.
            return other?.type != null && (other.type.isHighway != Current.isHighway);
        }

        /// <summary>Whether a new road may end at this node or on this road segment. At a node, roads of the other kind are only allowed if one of the two is a one-way Autobahn.</summary>
        private bool HighwayEndAllowed(int nodeId, int segmentId)
        {
            // Ending on a segment of the other kind is refused with no one-way exception; a free
            // point is allowed. At a node, each road of the other kind blocks unless the new type
            // or that road is a one-way Autobahn.
            bool channel = Current.isHighway && Current.oneWay;
            if (segmentId >= 0 && nodeId < 0)
            {
                return !HighwayConflict(graph.Segment(segmentId));
            }
            RoadNode node = nodeId >= 0 ? graph.Node(nodeId) : null;
            if (node == null)
            {
                return true;
            }
            foreach (int id in node.segments)
            {
                RoadSegment s = graph.Segment(id);
                if (s?.type == null || !HighwayConflict(s))
                {
                    continue;
                }
                bool othersChannel = s.type.isHighway && s.type.oneWay;
                if (!channel && !othersChannel)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Smallest horizontal circumradius over three neighbouring samples of the curve.</summary>
        private static float MinRadius(RoadCurve curve)
        {
            // Circumradius of each triple of neighbouring samples at t steps of 1/24 is abc /
            // (2·|cross|), since |cross| is twice the triangle's area. Nearly collinear triples
            // are skipped, so a straight piece returns float.MaxValue and passes any required
            // radius; points on a 20 m circle give about 20.
            float best = float.MaxValue;
            for (int i = 1; i < 24; i++)
            {
                Vector3 a = curve.PointFlat(((float)i - 1f) / 24f);
                Vector3 b = curve.PointFlat((float)i / 24f);
                Vector3 c = curve.PointFlat(((float)i + 1f) / 24f);
                float ab = Vector3.Distance(a, b);
                float bc = Vector3.Distance(b, c);
                float ca = Vector3.Distance(c, a);
                float cross = Vector3.Cross(b - a, c - a).magnitude;
                if (cross >= 0.0001f)
                {
                    best = Mathf.Min(best, ab * bc * ca / (2f * cross));
                }
            }
            return best;
        }

        /// <summary>
        /// Rebuilds the preview mesh every call, with the material showing validity.
        /// </summary>
        private void ShowGhost(RoadCurve curve, bool valid)
        {
            ghost.SetActive(true);
            RoadMeshBuilder.BuildPreview(curve, Current, ghost, valid ? ghostValid : ghostInvalid);
        }

        /// <summary>
        /// Start waits for the first click, Control (Kurve only) for the handle, and End previews
        /// the piece and builds on click.
        /// </summary>
        private enum Stage
        {
            Start,
            Control,
            End
        }

        /// <summary>
        /// Raster is pinned to 4; the T key cycle works by name, not by value.
        /// </summary>
        public enum DrawMode
        {
            /// <summary>
            /// Straight pieces; out of a dead end they bend smoothly when NeedsSmoothing finds a
            /// 20°–100° turn.
            /// </summary>
            Gerade,
            /// <summary>
            /// Three clicks: start, handle, end; after a build the next handle is asked for again.
            /// </summary>
            Kurve,
            /// <summary>One open string – every click starts from the last point.</summary>
            Fliessend,
            /// <summary>Turn an existing road into the chosen type – it keeps its shape.</summary>
            Umwidmen,
            /// <summary>Block grid – a rectangle of equal blocks with sides of the chosen type.</summary>
            Raster = 4
        }
    }
}
