/*
 * Lets the player paint zone types onto ZoneMap cells, or erase them, while the view mode is
 * Build. Each frame Update reads keys and the mouse, raycasts to the ground, gathers candidate
 * cells through Select according to the mode, checks each one with Verdict and draws the result
 * into a preview mesh. Verdicts are cached per cell id until stats, rules or the map change. Apply
 * writes accepted cells every frame for the brush, or once on release for the other modes, and
 * records each cell's prior zone in strokeBefore, so RememberStroke can push one undo step per
 * stroke. Zones packs zone kind and density into one ZoneType value and derives names, tags and
 * colours from it.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Cameras;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Zoning
{
    // Flächige Ausweisung von Baugebieten. Der Spieler zieht eine Fläche auf, ganze Straßenzüge entlang oder
    // malt mit dem Pinsel.
    public class ZoneTool : MonoBehaviour
    {
        /// <summary>
        /// Cycled by the T key in this order: rectangle, brush, along a road.
        /// </summary>
        public enum ZoneMode { Rechteck, Pinsel, Strasse }

        [SerializeField] private ViewModeManager viewModes;
        [SerializeField] private ZoneMap zoneMap;
        [SerializeField] private ZoningRules rules;
        [SerializeField] private Camera worldCamera;

        public ZoneMode Mode { get; private set; } = ZoneMode.Rechteck;
        public string Status { get; private set; }
        /// <summary>
        /// Number of cell rows a selection keeps, from 1 to 4; Select drops cells whose Row is at
        /// or above it.
        /// </summary>
        public int Depth { get; private set; } = 4;
        public float BrushRadius { get; private set; } = 14f;

        public ZoneType Current { get; private set; }
        public bool Erasing { get; private set; }
        /// <summary>
        /// Input is only handled while a zone type or erasing is selected; Clear resets both, which
        /// switches the tool off.
        /// </summary>
        public bool IsActive => Current != ZoneType.Keine || Erasing;

        public string BlockReason { get; private set; }
        public Func<bool> IsPointerOverUI { get; set; }
        public event Action Changed;

        private GameObject previewObject;
        private Mesh previewMesh;

        private Vector3 dragStart;
        private bool dragging;

        private readonly List<ZoneCell> selection = new List<ZoneCell>();
        private readonly List<ZoneCell> accepted = new List<ZoneCell>();
        private readonly List<(Vector3, Vector3, Vector3, int)> preview = new List<(Vector3, Vector3, Vector3, int)>();
        /// <summary>
        /// Blocking reason per cell id for the current zone type, with null stored for cells that
        /// passed, so accepted cells are not rechecked either.
        /// </summary>
        private readonly Dictionary<long, string> verdicts = new Dictionary<long, string>();
        /// <summary>
        /// First zone seen for each cell during the current drag, which is the state before the
        /// stroke, used for undo.
        /// </summary>
        private readonly Dictionary<ZoneCell, ZoneType> strokeBefore = new Dictionary<ZoneCell, ZoneType>();

        private void Awake()
        {
            if (worldCamera == null) worldCamera = Camera.main;

            previewObject = new GameObject("Zonen-Vorschau");
            // 32-bit indices let large brush or road selections exceed 65535 vertices in one mesh.
            previewMesh = new Mesh { name = "Zonen-Vorschau", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            previewObject.AddComponent<MeshFilter>().sharedMesh = previewMesh;
            var renderer = previewObject.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = zoneMap.OverlayMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            previewObject.SetActive(false);
        }

        private void OnEnable()
        {
            CityStats.Changed += ForgetVerdicts;
            if (rules != null) rules.Changed += ForgetVerdicts;
        }

        private void OnDisable()
        {
            CityStats.Changed -= ForgetVerdicts;
            if (rules != null) rules.Changed -= ForgetVerdicts;
        }

        public void Select(ZoneType zone)
        {
            // Clear runs first so a new zone type starts with an empty verdict cache; cached
            // verdicts were computed for the previous Current.
            Clear();
            Current = zone;
            zoneMap.ShowGrid = true;
            Changed?.Invoke();
        }

        public void SelectErase()
        {
            Clear();
            Erasing = true;
            zoneMap.ShowGrid = true;
            Changed?.Invoke();
        }

        public void Cancel()
        {
            if (!IsActive) return;
            Clear();
            Changed?.Invoke();
        }

        /// <summary>
        /// Also ends any drag without applying or recording it.
        /// </summary>
        private void Clear()
        {
            Current = ZoneType.Keine;
            Erasing = false;
            dragging = false;
            BlockReason = null;
            ForgetVerdicts();
            if (zoneMap != null) zoneMap.ShowGrid = false;
            if (previewObject != null) previewObject.SetActive(false);
        }

        private void ForgetVerdicts() => verdicts.Clear();

        private void Update()
        {
            if (!IsActive) return;

            // Solange ein anderer Baumodus aktiv ist, ist die Ausweisung weg: beide wollen dieselbe Eingabe.
            if (viewModes != null && viewModes.Mode != ViewMode.Build) { Cancel(); return; }

            var mouse = Mouse.current;
            var keyboard = Keyboard.current;
            if (mouse == null) return;

            // A right-click, as reported by the camera controller, cancels the same way Escape
            // does.
            if ((keyboard != null && keyboard.escapeKey.wasPressedThisFrame) || BuildCameraController.RightClick)
            {
                // Escape wird verbraucht, nicht nur gesehen.
                if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) EscapeKey.Consume();
                Cancel();
                return;
            }

            if (keyboard != null && !UiFocus.IsTyping)
            {
                // The mode only changes while not dragging, so a running stroke keeps the
                // selection logic it started with; (int)Mode + 1 mod 3 wraps Strasse back to
                // Rechteck.
                if (keyboard.tKey.wasPressedThisFrame && !dragging)
                    Mode = (ZoneMode)(((int)Mode + 1) % 3);

                if (keyboard.pageUpKey.wasPressedThisFrame)   Depth = Mathf.Min(4, Depth + 1);
                if (keyboard.pageDownKey.wasPressedThisFrame) Depth = Mathf.Max(1, Depth - 1);

                // Keys step the brush by 4 m and Ctrl+wheel steps it by 3 m, both held within 6 to
                // 60 m; for example 14 goes to 18, and 58 goes to 60 rather than 62.
                if (keyboard.numpadPlusKey.wasPressedThisFrame || keyboard.equalsKey.wasPressedThisFrame)
                    BrushRadius = Mathf.Min(60f, BrushRadius + 4f);
                if (keyboard.numpadMinusKey.wasPressedThisFrame || keyboard.minusKey.wasPressedThisFrame)
                    BrushRadius = Mathf.Max(6f, BrushRadius - 4f);
                if (keyboard.ctrlKey.isPressed && Mode == ZoneMode.Pinsel)
                {
                    float scroll = mouse.scroll.ReadValue().y;
                    if (scroll != 0f)
                        BrushRadius = Mathf.Clamp(BrushRadius + Mathf.Sign(scroll) * 3f, 6f, 60f);
                }
            }

            string modeName = Mode == ZoneMode.Strasse ? "Entlang Straße" : Mode.ToString();
            Status = (Erasing ? "Zone aufheben" : Zones.Name(Current))
                   + $" · {modeName} (T) · Tiefe {Depth} {(Depth == 1 ? "Reihe" : "Reihen")} (Bild↑/↓)"
                   + (Mode == ZoneMode.Pinsel ? $" · Pinsel {BrushRadius:0} m (Strg+Mausrad)" : "");

            // Over UI the preview hides unless a drag is already running, so a stroke can continue
            // across a panel; a ray that misses the ground always hides it.
            bool overUI = IsPointerOverUI != null && IsPointerOverUI();
            var ray = worldCamera.ScreenPointToRay(mouse.position.ReadValue());
            if ((overUI && !dragging) || !BuildGrid.RaycastGround(ray, out var point))
            {
                previewObject.SetActive(false);
                // A release off the ground still ends the stroke: rectangle and road modes apply
                // nothing then, while cells the brush already wrote are kept and recorded for
                // undo.
                if (dragging && mouse.leftButton.wasReleasedThisFrame)
                {
                    dragging = false;
                    RememberStroke();
                    ForgetVerdicts();
                }
                return;
            }

            // A new stroke starts with an empty before-map, so its undo step covers exactly this
            // drag.
            if (!dragging && mouse.leftButton.wasPressedThisFrame)
            {
                dragging = true;
                dragStart = point;
                strokeBefore.Clear();
            }

            // Shift restricts road mode to one side of the street; the other modes ignore the
            // flag.
            Select(point, keyboard != null && keyboard.shiftKey.isPressed);

            preview.Clear(); accepted.Clear(); BlockReason = null;
            foreach (var cell in selection)
            {
                // Erasing bypasses Verdict: every zoned cell in the selection is accepted and
                // previewed in the blocked colour, and unzoned cells are left out.
                if (Erasing)
                {
                    if (cell.Zone == ZoneType.Keine) continue;
                    preview.Add((cell.Center, cell.Along, cell.Out, Zones.BlockedPaletteIndex));
                    accepted.Add(cell);
                    continue;
                }

                string reason = Verdict(cell);
                // Accepted cells use the ZoneType value itself as palette index; BlockReason keeps
                // only the reason of the first blocked cell in selection order.
                preview.Add((cell.Center, cell.Along, cell.Out, reason == null ? (int)Current : Zones.BlockedPaletteIndex));
                if (reason == null) accepted.Add(cell);
                else if (BlockReason == null) BlockReason = reason;
            }
            ZoneMap.BuildQuads(previewMesh, preview, 0.25f);
            previewObject.SetActive(true);
            Status += $" · {accepted.Count} {(accepted.Count == 1 ? "Zelle" : "Zellen")}";

            // Pinsel zeichnet beim Ziehen laufend, die anderen Modi erst beim Loslassen.
            if (dragging && Mode == ZoneMode.Pinsel && accepted.Count > 0) Apply(accepted);
            if (dragging && mouse.leftButton.wasReleasedThisFrame)
            {
                dragging = false;
                if (Mode != ZoneMode.Pinsel && accepted.Count > 0) Apply(accepted);
                RememberStroke();
                // New zones can change distance-rule outcomes for nearby cells, so cached verdicts
                // are dropped once the stroke is done.
                ForgetVerdicts();
            }
        }

        private void Select(Vector3 point, bool oneSide)
        {
            selection.Clear();
            switch (Mode)
            {
                case ZoneMode.Rechteck:
                    // Before a drag starts the rectangle spans from the hovered point to itself,
                    // so hovering previews just that spot.
                    zoneMap.CellsInRect(dragging ? dragStart : point, point, selection);
                    break;

                case ZoneMode.Pinsel:
                    foreach (var cell in zoneMap.CellsNear(point, BrushRadius)) selection.Add(cell);
                    break;

                case ZoneMode.Strasse:
                {
                    var graph = RoadGraph.Instance;
                    // Looks for a segment within 30 m of the cursor; without a road graph or a hit
                    // the selection stays empty.
                    int segment = graph != null ? graph.FindSegment(point, 30f, out _, out _) : -1;
                    if (segment >= 0)
                    {
                        // The side comes from the segment's cell nearest to the cursor in the flat
                        // plane, among cells within 40 m; if none is found it stays 0.
                        int side = 0;
                        float best = float.MaxValue;
                        foreach (var cell in zoneMap.CellsNear(point, 40f))
                        {
                            if (cell.Segment != segment) continue;
                            float d = (RoadCurve.Flat(cell.Center) - RoadCurve.Flat(point)).sqrMagnitude;
                            if (d < best) { best = d; side = cell.Side; }
                        }
                        foreach (var cell in zoneMap.CellsOfSegment(segment))
                            if (!oneSide || cell.Side == side) selection.Add(cell);
                    }
                    break;
                }
            }

            // Depth 2, for example, keeps only cells with Row below 2.
            selection.RemoveAll(c => c.Row >= Depth);
        }

        private void Apply(List<ZoneCell> cells)
        {
            var type = Erasing ? ZoneType.Keine : Current;

            var changed = new List<ZoneCell>(cells.Count);
            foreach (var cell in cells)
            {
                if (cell.Zone == type) continue;
                // Only the first value per cell is stored, so a brush crossing a cell several
                // times still restores the state from before the stroke.
                if (!strokeBefore.ContainsKey(cell)) strokeBefore[cell] = cell.Zone;
                changed.Add(cell);
            }
            // All changed cells go to the map in a single Set call.
            if (changed.Count > 0) zoneMap.Set(changed, type);
        }

        private void RememberStroke()
        {
            if (strokeBefore.Count == 0) return;
            // Copied before clearing so the undo closure owns its own snapshot; the map and the
            // label are captured at release time as well.
            var before = new Dictionary<ZoneCell, ZoneType>(strokeBefore);
            strokeBefore.Clear();

            var map = zoneMap;
            string label = Erasing ? "Zone aufgehoben" : $"{Zones.Name(Current)} ausgewiesen";

            // Ist auf der Zone inzwischen gebaut worden, hob das Zurücknehmen die Farbe unter dem Haus auf –
            // und damit die Regeln, die es mitgebracht hatte. Bebaute Flächen bleiben aus dem Rückgängigmachen.
            BuildHistory.Push(label, () =>
            {
                // Reports whether anything was restored; false when every cell of the stroke has
                // been built on since.
                bool any = false;
                foreach (var kv in before)
                {
                    if (kv.Key.Occupant != null) continue;
                    map.Set(new[] { kv.Key }, kv.Value);
                    any = true;
                }
                return any;
            });
        }

        /// <summary>
        /// Samples the ground at the four corners ±3.6 m along Along and Out from the cell center;
        /// a height spread above 3.5 m counts as steep. For example, corners at 10, 11, 12 and 14 m
        /// give a spread of 4 m.
        /// </summary>
        private static bool Steep(ZoneCell cell)
        {
            float low = float.MaxValue, high = float.MinValue;
            for (int i = -1; i <= 1; i += 2)
            {
                for (int j = -1; j <= 1; j += 2)
                {
                    float gy = RoadCurve.Ground(cell.Center + cell.Along * (i * 3.6f) + cell.Out * (j * 3.6f));
                    low = Mathf.Min(low, gy);
                    high = Mathf.Max(high, gy);
                }
            }
            return high - low > 3.5f;
        }

        // Bebautes, Wasser, zu steiles Gelände und die Abstände aus den Einstellungen.
        private string Verdict(ZoneCell cell)
        {
            // TryGetValue also finds stored nulls, so passed cells are served from the cache just
            // like blocked ones.
            if (verdicts.TryGetValue(cell.Id, out var hit)) return hit;

            // Checks run in order and the first failing one gives the reason; the rules check
            // fills reason itself through its out parameter.
            string reason = null;
            if (cell.Occupant != null) reason = "Fläche ist bebaut";
            else if (WaterSurface.IsWater(cell.Center, 0.4f)) reason = "Im Wasser kann man keine Zone ausweisen";
            else if (Steep(cell)) reason = "Zu steil für eine Bebauung";
            else if (rules != null && !rules.CheckZone(Current, cell.Center, out reason)) { /* Abstand */ }

            verdicts[cell.Id] = reason;
            return reason;
        }
    }

    /// <summary>
    /// Make packs a kind and a density as (kind − 1) · 3 + density. Kind value 2 with density value
    /// 2 gives 5; then Kind(5) = 4 / 3 + 1 = 2 and DensityOf(5) = 4 % 3 + 1 = 2, recovering both.
    /// </summary>
    public static class Zones
    {
        /// <summary>
        /// Palette slot the preview uses for blocked cells and for cells being erased.
        /// </summary>
        public const int BlockedPaletteIndex = 15;
        public const int GridPaletteIndex = 14;

        public static ZoneKind Kind(ZoneType z) => z == ZoneType.Keine ? ZoneKind.Keine : (ZoneKind)(((byte)z - 1) / 3 + 1);
        public static Building.Density DensityOf(ZoneType z) => z == ZoneType.Keine ? Building.Density.Keine : (Building.Density)(((byte)z - 1) % 3 + 1);
        public static ZoneType Make(ZoneKind kind, Building.Density density)
            => kind == ZoneKind.Keine || density == Building.Density.Keine ? ZoneType.Keine
               : (ZoneType)((((int)kind - 1) * 3) + (int)density);

        public static string Name(ZoneType z)
        {
            string kind = Kind(z) switch
            {
                ZoneKind.Wohnen => "Wohngebiet",
                ZoneKind.Gewerbe => "Gewerbegebiet",
                ZoneKind.Industrie => "Industriegebiet",
                _ => "Keine Zone",
            };
            // ZoneType.Keine gives only "Keine Zone"; other values append the lower-case density
            // name.
            return z == ZoneType.Keine ? kind : $"{kind} {DensityOf(z).ToString().ToLowerInvariant()}";
        }

        public static ZoneKind KindOf(Building.BuildCategory c) => c switch
        {
            Building.BuildCategory.Wohnen => ZoneKind.Wohnen,
            Building.BuildCategory.Gewerbe => ZoneKind.Gewerbe,
            Building.BuildCategory.Industrie => ZoneKind.Industrie,
            _ => ZoneKind.Keine,
        };

        /// <summary>
        /// Only strong industry also carries Schwerindustrie, which the distance rules handle
        /// separately from plain Industrie.
        /// </summary>
        public static Building.BuildingTag Tags(ZoneType z) => Kind(z) switch
        {
            ZoneKind.Wohnen => Building.BuildingTag.Wohnen,
            ZoneKind.Gewerbe => Building.BuildingTag.Gewerbe,
            ZoneKind.Industrie => DensityOf(z) == Building.Density.Stark
                ? Building.BuildingTag.Industrie | Building.BuildingTag.Schwerindustrie
                : Building.BuildingTag.Industrie,
            _ => Building.BuildingTag.None,
        };

        /// <summary>
        /// Light density and unzoned return 0, meaning no population is required.
        /// </summary>
        public static int UnlockPopulation(Building.Density d) => d switch
        {
            Building.Density.Mittel => 150,
            Building.Density.Stark => 600,
            _ => 0,
        };

        /// <summary>
        /// Any value without its own case, including Keine, falls back to red.
        /// </summary>
        public static Color ColorOf(ZoneType z) => z switch
        {
            ZoneType.WohnenLeicht => new Color(0.55f, 0.9f, 0.5f),
            ZoneType.WohnenMittel => new Color(0.3f, 0.75f, 0.3f),
            ZoneType.WohnenStark => new Color(0.1f, 0.55f, 0.15f),
            ZoneType.GewerbeLeicht => new Color(0.55f, 0.75f, 1f),
            ZoneType.GewerbeMittel => new Color(0.3f, 0.55f, 0.95f),
            ZoneType.GewerbeStark => new Color(0.15f, 0.35f, 0.85f),
            ZoneType.IndustrieLeicht => new Color(1f, 0.9f, 0.5f),
            ZoneType.IndustrieMittel => new Color(0.95f, 0.75f, 0.25f),
            ZoneType.IndustrieStark => new Color(0.85f, 0.55f, 0.1f),
            _ => new Color(0.9f, 0.25f, 0.2f),
        };
    }
}
