/*
 * Builds a grid of 8 × 8 m zoning cells on both sides of each eligible road segment and keeps
 * every cell indexed three ways: by packed id, by 16 m spatial bucket and by owning segment. Road
 * graph events drive the grid. An added segment is queued for generation in LateUpdate and
 * immediately clears cells it runs over, while a removed segment drops its own cells. Zone
 * assignments survive rebuilds, removals, imports and serialization by passing through the pending
 * list, where each entry is matched back to a new cell by position. Any change sets a dirty flag,
 * and LateUpdate then redraws one overlay mesh of coloured quads for the free cells.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using QuaveLor.Building;
using QuaveLor.Roads;
using QuaveLor.World;

namespace QuaveLor.Zoning
{
    /// <summary>
    /// Ein 8×8-FELD entlang eines Strassenrands. Felder bilden hinter der
    /// Strasse ein Raster — die Strasse wird nicht "gecuttet", nur die Zonen-
    /// ebene daneben geplant.
    /// </summary>
    public class ZoneCell
    {
        /// <summary>
        /// Packed key built by MakeId from Segment, Side, Index and Row, and used as the key in the
        /// cells dictionary.
        /// </summary>
        public long Id;
        /// <summary>
        /// Side is -1 or 1, Index counts cells along the road, and Row counts depth from the road
        /// edge, from 0 to Depth-1.
        /// </summary>
        public int Segment, Side, Index, Row;
        /// <summary>Mittelpunkt in Weltkoordinaten (Boden).</summary>
        public Vector3 Center;
        /// <summary>Richtung entlang der Strasse (Einheitsvektor, horizontal).</summary>
        public Vector3 Along;
        /// <summary>Richtung von der Strasse weg (Einheitsvektor, horizontal).</summary>
        public Vector3 Out;

        public ZoneType Zone;
        /// <summary>
        /// Building that currently stands on this cell, or null; set and cleared only through
        /// Occupy, Release and RemoveCell.
        /// </summary>
        public PlacedBuilding Occupant;

        /// <summary>
        /// Row takes bits 0–3, which is enough because Depth is 4. Index starts at bit 4 and must
        /// stay below 2^19, or it spills into the side bit at 23. Example: segment 2, side 1, index
        /// 3, row 1 gives 33554432 | 8388608 | 48 | 1 = 41943089.
        /// </summary>
        public static long MakeId(int segment, int side, int index, int row) =>
            ((long)segment << 24) | ((side > 0 ? 1L : 0L) << 23) | ((long)index << 4) | (long)row;
    }

    public class ZoneMap : MonoBehaviour, ISerializationCallbackReceiver
    {
        /// <summary>Ein Feld ist 8×8 Meter gross.</summary>
        public const float CellSize = 8f;
        /// <summary>Felder reichen bis zu dieser Tiefe von der Strasse weg.</summary>
        public const int Depth = 4;
        /// <summary>
        /// Edge length of the square spatial buckets used by CellsNear, which is larger than a cell
        /// so a small query radius touches only the neighbouring buckets.
        /// </summary>
        private const float BucketSize = 16f;

        /// <summary>
        /// Set in Awake; the last ZoneMap to wake wins.
        /// </summary>
        public static ZoneMap Instance { get; private set; }

        [SerializeField] private RoadGraph graph;
        [SerializeField] private Material overlayMaterial;

        /// <summary>
        /// Primary store; buckets and bySegment hold the same ZoneCell objects, so AddCell and
        /// RemoveCell must keep all three in step.
        /// </summary>
        private readonly Dictionary<long, ZoneCell> cells = new Dictionary<long, ZoneCell>();
        private readonly Dictionary<Vector2Int, List<ZoneCell>> buckets = new Dictionary<Vector2Int, List<ZoneCell>>();
        /// <summary>
        /// Present only for segments that actually produced cells; LateUpdate uses a missing key to
        /// decide that a queued segment still needs generating.
        /// </summary>
        private readonly Dictionary<int, List<ZoneCell>> bySegment = new Dictionary<int, List<ZoneCell>>();

        /// <summary>Eingelesene Zonen, die noch ihrem Feld zugeordnet werden.</summary>
        private readonly List<SavedZone> pending = new List<SavedZone>();
        /// <summary>
        /// Filled only in OnBeforeSerialize and copied into pending after deserialization, so
        /// loaded zones reach cells through the same matching path as a rebuild.
        /// </summary>
        [SerializeField, HideInInspector] private List<SavedZone> saved = new List<SavedZone>();

        /// <summary>
        /// Segment ids added since the last LateUpdate; generation is deferred so several additions
        /// in one frame are handled in a single pass.
        /// </summary>
        private readonly HashSet<int> dirtySegments = new HashSet<int>();
        /// <summary>
        /// Reused every overlay rebuild to avoid allocating a new list per frame.
        /// </summary>
        private readonly List<(Vector3 center, Vector3 along, Vector3 outward, int zone)> quadBuffer =
            new List<(Vector3, Vector3, Vector3, int)>();
        /// <summary>
        /// Scratch arc-length table, refilled by each Generate call before any distance lookup.
        /// </summary>
        private readonly List<float> arcTable = new List<float>();

        private Mesh mesh;
        /// <summary>
        /// Starts true so the first LateUpdate draws the overlay.
        /// </summary>
        private bool dirty = true;

        public event Action Changed;
        public IEnumerable<ZoneCell> All => cells.Values;
        public Material OverlayMaterial => overlayMaterial;

        /// <summary>
        /// Toggling the grid only marks the overlay dirty; the mesh is rebuilt on the next
        /// LateUpdate.
        /// </summary>
        public bool ShowGrid
        {
            get => showGrid;
            set { if (showGrid != value) { showGrid = value; dirty = true; } }
        }
        private bool showGrid;

        [Serializable]
        private struct SavedZone
        {
            public Vector3 center;
            public ZoneType zone;
        }

        // -------------------------------------------------------------------

        private void Awake()
        {
            Instance = this;

            var go = new GameObject("Zonen-Overlay");
            // 32-bit indices allow more than 65535 vertices, which is needed because each drawn
            // cell adds four.
            mesh = new Mesh { name = "Zonen", indexFormat = IndexFormat.UInt32 };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = overlayMaterial;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        private void OnEnable()
        {
            // Without a graph the map never hears about road changes.
            if (graph == null) return;
            graph.SegmentAdded += OnSegmentAdded;
            graph.SegmentRemoved += OnSegmentRemoved;
        }

        private void OnDisable()
        {
            if (graph == null) return;
            graph.SegmentAdded -= OnSegmentAdded;
            graph.SegmentRemoved -= OnSegmentRemoved;
        }

        /// <summary>
        /// Runs after all Awake calls, so cells are generated from the graph and saved zones loaded
        /// during deserialization are matched then.
        /// </summary>
        private void Start() => RebuildAllCells();

        // ======================================================================== Feldgenerierung

        /// <summary>
        /// Felder neu aufbauen unter Erhalt der vorhandenen Zonen.
        /// </summary>
        public void RebuildAllCells()
        {
            // Current zones are moved into pending before clearing, so TakePending can give them
            // back to regenerated cells at the same spots.
            foreach (var c in cells.Values)
                if (c.Zone != ZoneType.Keine) pending.Add(new SavedZone { center = c.Center, zone = c.Zone });
            cells.Clear(); buckets.Clear(); bySegment.Clear(); dirtySegments.Clear();
            // When there is no graph, everything stays cleared and neither dirty nor Changed is
            // raised.
            if (graph == null) return;

            foreach (var seg in graph.Segments) Generate(seg);
            dirty = true;
            Changed?.Invoke();
        }

        /// <summary>
        /// Stadt eingelesen: geladene Zonen werden beim Neuaufbau ihren
        /// Feldern zugeordnet.
        /// </summary>
        public void Import(IEnumerable<(Vector3 center, ZoneType zone)> zones)
        {
            // Cells are cleared first, so RebuildAllCells has no old zones to push into pending
            // and only the imported zones remain.
            pending.Clear(); cells.Clear(); buckets.Clear(); bySegment.Clear();
            foreach (var (center, zone) in zones)
                pending.Add(new SavedZone { center = center, zone = zone });
            RebuildAllCells();
        }

        private void OnSegmentAdded(RoadSegment s)
        {
            dirtySegments.Add(s.id);
            // Cells under the new road are cleared at once, but the new road's own cells wait for
            // LateUpdate.
            ClearCellsOverlapping(s);
        }

        private void OnSegmentRemoved(RoadSegment s)
        {
            // A segment added and removed within one frame is therefore never generated.
            dirtySegments.Remove(s.id);
            if (!bySegment.TryGetValue(s.id, out var own)) return;
            // Zonierte Felder bleiben in pending stehen — beim Neuaufbau
            // fallen sie wieder an ihren Platz.
            foreach (var c in own.ToArray())
            { if (c.Zone != ZoneType.Keine) pending.Add(new SavedZone { center = c.Center, zone = c.Zone }); RemoveCell(c); }
            bySegment.Remove(s.id);
            dirty = true;
        }

        private void LateUpdate()
        {
            // Process queued segments once per frame, after the graph has settled.
            if (dirtySegments.Count > 0)
            {
                foreach (var id in dirtySegments)
                {
                    var s = graph.Segment(id);
                    // Skips ids whose segment is gone or that already own cells.
                    if (s != null && !bySegment.ContainsKey(id))
                        Generate(s);
                }
                dirtySegments.Clear();
                dirty = true;
                Changed?.Invoke();
            }

            if (dirty) RebuildOverlay();
        }

        // ---------------------------------------------------------------- Erzeugung

        private void Generate(RoadSegment s)
        {
            // Segments with no type, non-zoneable types or highways get no cells.
            if (s.type == null || !s.type.zoneable || s.type.isHighway) return;

            var curve = graph.CurveOf(s);
            if (curve.IsElevated) return;
            // 64 samples map arc length to curve parameter for TAtDistance below.
            curve.BuildArcTable(arcTable, 64);

            float width = RoadGraph.Width(s);
            float trimA = s.trimA, trimB = s.length - s.trimB;
            // Whole cells only. Example: length 50, trimA 3, trimB 5 gives a usable span from 3 to
            // 45, which is 42 m, so N = 5 with 2 m left over.
            int N = Mathf.FloorToInt((trimB - trimA) / CellSize);
            if (N < 1) return;

            // Den überschießenden Rest zu beiden Enden verteilen
            float start = trimA + (trimB - trimA - N * CellSize) * 0.5f;
            // Registered before the loop, so the segment counts as generated even if every cell is
            // rejected.
            var list = new List<ZoneCell>();
            bySegment[s.id] = list;

            // Side -1 places cells on one side and 1 on the other, because outward is negated.
            foreach (int side in new[] { -1, 1 })
            {
                for (int k = 0; k < N; k++)
                {
                    float arcT = RoadCurve.TAtDistance(arcTable, start + (k + 0.5f) * CellSize);
                    Vector3 on = curve.PointFlat(arcT);       // horizontale Mitte
                    Vector3 tan = curve.TangentFlat(arcT);
                    // Horizontal perpendicular to the road, flipped by side; with the tangent it
                    // forms the cell's local axes.
                    Vector3 outward = Vector3.Cross(Vector3.up, tan).normalized * side;

                    for (int i = 0; i < Depth; i++)
                    {
                        // Row 0 starts right at the road edge. With road width 10, rows 0 and 1
                        // are centred 9 m and 17 m from the centre line.
                        Vector3 center = on + outward * (width * 0.5f + CellSize * (i + 0.5f));
                        center.y = RoadCurve.Ground(center);   // Bodenhöhe
                        if (!IsValid(center, s.id)) break;     // tiefere Reihen würden es ebenso treffen

                        var cell = new ZoneCell
                        {
                            Id = ZoneCell.MakeId(s.id, side, k, i),
                            Segment = s.id, Side = side, Index = k, Row = i,
                            Center = center,
                            Along = side > 0 ? tan : -tan, Out = outward,
                            Zone = TakePending(center),
                        };
                        AddCell(cell);
                        list.Add(cell);
                    }
                }
            }
        }

        /// <summary>
        /// Wo ein Feld liegen darf. Raster, das ein anderer Straßenverlauf schon
        /// besetzt (Kreuzungen, enge Kurven) wird nicht besiedelt.
        /// </summary>
        private bool IsValid(Vector3 center, int ownSegment)
        {
            if (WaterSurface.IsWater(center, 0.8f)) return false;

            // Außerhalb der Terrainkarte kann man auf nichts bauen
            var terrain = Terrain.activeTerrain;
            if (terrain != null)
            {
                Vector3 o = terrain.transform.position, ts = terrain.terrainData.size;
                if (center.x < o.x + CellSize * 0.5f || center.z < o.z + CellSize * 0.5f ||
                    center.x > o.x + ts.x - CellSize * 0.5f || center.z > o.z + ts.z - CellSize * 0.5f)
                    return false;
            }

            // Belegt, wenn dort bereits ein Feld liegt.
            foreach (var _ in CellsNear(center, 6.8f)) return false;

            // Zu nah an einer anderen Strasse liegt kein Feld.
            foreach (var s in graph.Segments)
            {
                if (s.id == ownSegment) continue;
                float w = RoadGraph.Width(s);
                var c = graph.CurveOf(s);
                // A cheap bounds test first, then the exact distance to the curve only for nearby
                // roads.
                if (!c.FlatBounds(w + CellSize).Contains(RoadCurve.Flat(center))) continue;
                c.ClosestT(center, out float d);
                // Rejects centres closer than half the road width plus 3.6 m, which means most of
                // a cell would overlap that road.
                if (d < w * 0.5f + CellSize * 0.45f) return false;
            }
            return true;
        }

        /// <summary>
        /// Felder unter einer gebauten Strasse entfernen (mitsamt den
        /// hinteren Reihen, die sonst allein in der Luft hängen bleiben).
        /// </summary>
        private void ClearCellsOverlapping(RoadSegment s)
        {
            var c = graph.CurveOf(s);
            float w = RoadGraph.Width(s);
            var bounds = c.FlatBounds(w + CellSize);

            var remove = new List<ZoneCell>();
            foreach (var cell in cells.Values)
            {
                if (cell.Segment == s.id) continue;
                if (!bounds.Contains(RoadCurve.Flat(cell.Center))) continue;
                c.ClosestT(cell.Center, out float dist);
                if (dist < w * 0.5f + CellSize * 0.45f) remove.Add(cell);
            }
            // Each hit also removes every deeper row of the same column, found by id lookup. Zones
            // of cells removed here are not copied to pending.
            foreach (var cell in remove)
                for (int i = cell.Row; i < Depth; i++)
                    if (cells.TryGetValue(ZoneCell.MakeId(cell.Segment, cell.Side, cell.Index, i), out var c2))
                        RemoveCell(c2);
            if (remove.Count > 0) dirty = true;
        }

        /// <summary>Gelesene Zonen dem passenden Feld zuordnen (max. 3 m daneben).</summary>
        private ZoneType TakePending(Vector3 center)
        {
            // The first entry within 3 m on the flat plane wins and is removed, so each saved zone
            // fills at most one cell.
            for (int i = 0; i < pending.Count; i++)
                if (Vector3.Distance(RoadCurve.Flat(pending[i].center), RoadCurve.Flat(center)) <= 3f)
                { var z = pending[i].zone; pending.RemoveAt(i); return z; }
            return ZoneType.Keine;
        }

        private void AddCell(ZoneCell c)
        {
            // The indexer overwrites a cell with the same id in the dictionary but still appends
            // to the bucket list.
            cells[c.Id] = c;
            var b = BucketOf(c.Center);
            if (!buckets.TryGetValue(b, out var l)) buckets[b] = l = new List<ZoneCell>();
            l.Add(c);
        }

        private void RemoveCell(ZoneCell c)
        {
            cells.Remove(c.Id);
            // The bucket is found again from Center, so Center must not change while the cell is
            // stored.
            if (buckets.TryGetValue(BucketOf(c.Center), out var b)) b.Remove(c);
            if (bySegment.TryGetValue(c.Segment, out var s)) s.Remove(c);
            // The building also drops the cell, so neither side keeps a reference to it.
            if (c.Occupant != null) c.Occupant.ZoneCells.Remove(c);
        }

        /// <summary>
        /// Floors both axes, so negative coordinates land in the right bucket: (-1, 0, 33) gives
        /// (-1, 2).
        /// </summary>
        private static Vector2Int BucketOf(Vector3 p) =>
            new Vector2Int(Mathf.FloorToInt(p.x / BucketSize), Mathf.FloorToInt(p.z / BucketSize));

        // ======================================================================= Abfrage

        public ZoneCell Get(int segment, int side, int index, int row) =>
            cells.TryGetValue(ZoneCell.MakeId(segment, side, index, row), out var c) ? c : null;

        /// <summary>Alle Felder im Radius.</summary>
        public IEnumerable<ZoneCell> CellsNear(Vector3 center, float radius)
        {
            // radius 6.8 gives reach 1, a 3 × 3 block of buckets, which is then filtered by exact
            // flat distance (strictly less than radius).
            int reach = Mathf.CeilToInt(radius / BucketSize);
            var o = BucketOf(center);
            for (int x = -reach; x <= reach; x++)
                for (int z = -reach; z <= reach; z++)
                {
                    if (!buckets.TryGetValue(new Vector2Int(o.x + x, o.y + z), out var l)) continue;
                    foreach (var c in l)
                        if (Vector3.Distance(RoadCurve.Flat(c.Center), RoadCurve.Flat(center)) < radius) yield return c;
                }
        }

        /// <summary>Die Felder eines Strassensegments.</summary>
        public IReadOnlyList<ZoneCell> CellsOfSegment(int segment) =>
            bySegment.TryGetValue(segment, out var l) ? l : (IReadOnlyList<ZoneCell>)Array.Empty<ZoneCell>();

        /// <summary>Alle Felder im achsenparallelen Rechteck (Spanne um ein halbes Feld nach aussen).</summary>
        public void CellsInRect(Vector3 a, Vector3 b, List<ZoneCell> result)
        {
            result.Clear();
            // The box is widened by half a cell on each side. Example: a.x 0 and b.x 20 accept
            // centres from -4 to 24 inclusive.
            float minX = Mathf.Min(a.x, b.x) - CellSize * 0.5f, maxX = Mathf.Max(a.x, b.x) + CellSize * 0.5f;
            float minZ = Mathf.Min(a.z, b.z) - CellSize * 0.5f, maxZ = Mathf.Max(a.z, b.z) + CellSize * 0.5f;
            foreach (var c in cells.Values)
                if (c.Center.x >= minX && c.Center.x <= maxX && c.Center.z >= minZ && c.Center.z <= maxZ)
                    result.Add(c);
        }

        /// <summary>Felder, über denen ein gedrehtes Gebäuderechteck liegt.</summary>
        public void CellsUnder(Vector3 center, Quaternion rotation, Vector2 half, List<ZoneCell> result)
        {
            result.Clear();
            var inv = Quaternion.Inverse(rotation);
            // The search radius of half the diagonal plus one cell is enough to include every
            // centre inside the rotated rectangle.
            foreach (var c in CellsNear(center, half.magnitude + CellSize))
            {
                var local = inv * (c.Center - center);
                // Centres are tested in the building's frame; half.y bounds the local z axis.
                if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.y) result.Add(c);
            }
        }

        public void Set(IEnumerable<ZoneCell> targets, ZoneType zone)
        {
            // Zones change even on occupied cells, but the overlay shows only free cells.
            foreach (var c in targets) c.Zone = zone;
            dirty = true;
            Changed?.Invoke();
        }

        /// <summary>Ein Gebäude belegt seine Felder — keine Doppelbelegung.</summary>
        public void Occupy(PlacedBuilding building, IEnumerable<ZoneCell> targets)
        {
            foreach (var c in targets)
            {
                // A cell taken from another building is removed from that building's list, so a
                // cell appears in at most one ZoneCells list.
                if (c.Occupant != null && c.Occupant != building) c.Occupant.ZoneCells.Remove(c);
                c.Occupant = building;
                if (!building.ZoneCells.Contains(c)) building.ZoneCells.Add(c);
            }
            dirty = true;
        }

        public void Release(PlacedBuilding building)
        {
            // Only cells still owned by this building are freed; cells another building has since
            // taken keep their occupant.
            foreach (var c in building.ZoneCells)
                if (c.Occupant == building) c.Occupant = null;
            building.ZoneCells.Clear();
            dirty = true;
        }

        // --------------------------------------------------------------- Anzeige

        private void RebuildOverlay()
        {
            // Cleared first, so any later change marks the map dirty again.
            dirty = false;
            if (mesh == null) return;

            // Ein Quad pro freiem Feld, die Zone steckt in der UV-Spalte
            quadBuffer.Clear();
            // Occupied cells get no quad; zoned cells show their zone, and empty ones appear only
            // when the grid is shown.
            foreach (var c in cells.Values)
            {
                if (c.Occupant != null) continue;
                if (c.Zone != ZoneType.Keine)
                    quadBuffer.Add((c.Center, c.Along, c.Out, (int)c.Zone));
                else if (showGrid)
                    quadBuffer.Add((c.Center, c.Along, c.Out, 14)); // Gitter/Reserve
            }
            // The 0.15 m lift keeps the overlay above the ground it was sampled from.
            BuildQuads(mesh, quadBuffer, 0.15f);
        }

        /// <summary>Quads bauen, leicht über den Boden angehoben.</summary>
        public static void BuildQuads(Mesh target, List<(Vector3 center, Vector3 along, Vector3 outward, int zone)> quads, float lift)
        {
            var verts = new List<Vector3>(quads.Count * 4);
            var uvs = new List<Vector2>(quads.Count * 4);
            var tris = new List<int>(quads.Count * 6);
            foreach (var (center, along, outward, zone) in quads)
            {
                Vector3 c = center + Vector3.up * lift;
                // The half-size of 3.65 makes each quad 7.3 m wide, leaving 0.7 m gaps between
                // neighbouring 8 m cells.
                Vector3 half = along * 3.65f, side = outward * 3.65f;
                // Makes side point left of along, so every quad has the same vertex handedness and
                // both of its triangles face the same way, whatever the road side.
                if (Vector3.Dot(Vector3.Cross(Vector3.up, along), outward) < 0) side = -side;
                int i = verts.Count;
                verts.Add(c - half - side); verts.Add(c - half + side);
                verts.Add(c + half + side); verts.Add(c + half - side);
                // The zone selects one of 16 texture columns by its centre. Example: zone 3 gives
                // u = 3.5 / 16 = 0.21875.
                var uv = new Vector2((zone + 0.5f) / 16f, 0.5f);
                uvs.Add(uv); uvs.Add(uv); uvs.Add(uv); uvs.Add(uv);
                // Two triangles share the diagonal from vertex i to vertex i+2.
                tris.Add(i); tris.Add(i + 3); tris.Add(i + 2);
                tris.Add(i); tris.Add(i + 2); tris.Add(i + 1);
            }
            target.Clear();
            target.SetVertices(verts);
            target.SetUVs(0, uvs);
            target.SetTriangles(tris, 0);
            target.RecalculateNormals();
            target.RecalculateBounds();
        }

        // --------------------------------------------------------------- Speichern

        public void OnBeforeSerialize()
        {
            // Unmatched pending entries are appended, so zones waiting for a road that does not
            // exist yet are not lost on save.
            saved.Clear();
            foreach (var c in cells.Values)
                if (c.Zone != ZoneType.Keine) saved.Add(new SavedZone { center = c.Center, zone = c.Zone });
            saved.AddRange(pending);
        }

        public void OnAfterDeserialize()
        {
            pending.Clear();
            // Matching waits until Start calls RebuildAllCells, because the cells do not exist
            // yet.
            pending.AddRange(saved);
        }
    }
}
