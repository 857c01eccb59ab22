/*
 * Reshapes the terrain heightmap under ground-level roads to a smoothed floor just below them and
 * blends it into the surrounding terrain. Segment ids arriving through the graph's SegmentAdded
 * event are queued and sculpted in the next LateUpdate, after which the graph gets the set of
 * touched end nodes. Awake swaps in a copy of the terrain data for both the terrain and its
 * collider, so every later edit lands on the copy. FlattenPad applies the same kind of falloff to
 * a rotated rectangle at a given height, and FlattenAll sculpts every segment in one pass.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuaveLor.Roads
{
    /// <summary>
    /// Formt die Terrain-Heightmap entlang aller Bodenstrassen.
    ///
    /// Unter der Fahrbahn und einem Bankett wird das Gelaende auf die
    /// (laengs geglaettete) Bodenhoehe knapp unter der Strasse gesetzt,
    /// danach laeuft es ueber einige Meter weich in das Gelaende aus.
    ///
    /// Die Bearbeitung erfolgt auf einer Kopie der TerrainData, das Asset
    /// selbst bleibt unveraendert.
    ///
    /// Auf hochgelegten Strecken (Bruecken) wird nichts bearbeitet.
    /// </summary>
    public class TerrainSculptor : MonoBehaviour
    {
        [SerializeField] RoadGraph graph;
        [SerializeField] Terrain terrain;

        const float Shoulder = 1.2f;   // Bankett ueber das Asphaltende hinaus
        const float Slope    = 10f;    // danach Auslauf in das Terrain

        /// <summary>
        /// A set, so a segment added several times before LateUpdate is sculpted once.
        /// </summary>
        readonly HashSet<int> pending = new HashSet<int>();

        void Awake()
        {
            // With no terrain assigned or active, no copy is made and LateUpdate does nothing.
            if (terrain == null) terrain = Terrain.activeTerrain;
            if (terrain == null) return;
            // Heightmap-Kopie, damit das Asset unveraendert bleibt
            var copy = Instantiate(terrain.terrainData);
            terrain.terrainData = copy;
            var col = terrain.GetComponent<TerrainCollider>();
            // The collider is pointed at the same copy so physics uses the edited heights.
            if (col != null) col.terrainData = copy;
        }

        void OnEnable()
        {
            if (graph != null) graph.SegmentAdded += OnSegmentAdded;
        }

        void OnDisable()
        {
            if (graph != null) graph.SegmentAdded -= OnSegmentAdded;
        }

        void OnSegmentAdded(RoadSegment s) => pending.Add(s.id);

        void LateUpdate()
        {
            if (pending.Count == 0 || graph == null || terrain == null) return;
            var touched = new HashSet<int>();
            foreach (int id in pending)
            {
                // Ids whose segment no longer exists are skipped.
                var s = graph.Segment(id);
                if (s == null) continue;
                Flatten(graph, terrain, s);
                touched.Add(s.a);
                touched.Add(s.b);
            }
            pending.Clear();
            // End node ids of every sculpted segment, without duplicates, are passed once after
            // all edits.
            graph.RebuildViewsAround(touched);
        }

        /// <summary>Alle Bodenstrassen einmal ausformen (z.B. nach dem Erzeugen).</summary>
        public static void FlattenAll(RoadGraph graph, Terrain terrain)
        {
            foreach (var s in graph.Segments) Flatten(graph, terrain, s);
        }

        /// <summary>Ein gedrehtes Rechteck (z.B. Gebaeudeflaeche) auf die angegebene Hoehe
        /// einebnen, mit weichem Auslauf ueber „slope" Meter.</summary>
        public static void FlattenPad(Terrain terrain, Vector3 center, Quaternion rotation,
                                      Vector2 half, float height, float slope = 6f)
        {
            if (terrain == null) return;
            var td = terrain.terrainData;
            Vector3 tp = terrain.transform.position;
            Vector3 size = td.size;
            int res = td.heightmapResolution;
            // Reach covers the rectangle's half-diagonal (1.42 about √2 times the larger half)
            // plus the falloff, e.g. half 5 by 3 with slope 6 gives 13.1 m.
            float reach = Mathf.Max(half.x, half.y) * 1.42f + slope;
            int x0 = Mathf.Clamp(Mathf.FloorToInt((center.x - reach - tp.x) / size.x * (res - 1)), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((center.x + reach - tp.x) / size.x * (res - 1)), 0, res - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt((center.z - reach - tp.z) / size.z * (res - 1)), 0, res - 1);
            int y1 = Mathf.Clamp(Mathf.CeilToInt((center.z + reach - tp.z) / size.z * (res - 1)), 0, res - 1);
            int w = x1 - x0 + 1, h = y1 - y0 + 1;
            if (w <= 0 || h <= 0) return;
            // GetHeights returns [z row, x column] as fractions of the terrain height, hence
            // heights[gy, gx] and the conversion through size.y and tp.y.
            float[,] heights = td.GetHeights(x0, y0, w, h);
            Quaternion inv = Quaternion.Inverse(rotation);
            for (int gy = 0; gy < h; gy++)
                for (int gx = 0; gx < w; gx++)
                {
                    float worldX = tp.x + (x0 + gx) / (float)(res - 1) * size.x;
                    float worldZ = tp.z + (y0 + gy) / (float)(res - 1) * size.z;
                    // Rotating the offset into the pad's frame lets the distance to the rectangle
                    // be measured as if it were axis-aligned.
                    Vector3 local = inv * new Vector3(worldX - center.x, 0f, worldZ - center.z);
                    float dx = Mathf.Max(0f, Mathf.Abs(local.x) - half.x);
                    float dz = Mathf.Max(0f, Mathf.Abs(local.z) - half.y);
                    float d = Mathf.Sqrt(dx * dx + dz * dz);
                    if (d > slope) continue;
                    // Full weight inside the rectangle, smooth falloff to 0 at slope metres out;
                    // with slope 6, a sample 3 m out gets k 0.5.
                    float k = d <= 0f ? 1f : 1f - Mathf.SmoothStep(0f, 1f, d / slope);
                    float old = heights[gy, gx] * size.y + tp.y;
                    // Target is 2 cm below the given height, and the result is clamped into the
                    // terrain's height range.
                    heights[gy, gx] = Mathf.Clamp01((Mathf.Lerp(old, height - 0.02f, k) - tp.y) / size.y);
                }
            td.SetHeights(x0, y0, heights);
        }

        public static void Flatten(RoadGraph graph, Terrain terrain, RoadSegment s)
        {
            var curve = graph.CurveOf(s);
            if (curve.IsElevated) return;
            var td = terrain.terrainData;
            Vector3 tp = terrain.transform.position;
            Vector3 size = td.size;
            int res = td.heightmapResolution;

            // Full flattening within half the road width plus the shoulder, fading over Slope
            // metres more; an 8 m road gives half 5.2 and reach 15.2.
            float half = RoadGraph.Width(s) * 0.5f + Shoulder;
            float reach = half + Slope;

            // Polylinie der Kurve (2-m-Raster) mit Bodenhoehe
            int steps = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(1f, s.length) / 2f), 4, 3000);
            var pts = new Vector3[steps + 1];
            var floorY = new float[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                pts[i] = curve.PointFlat((float)i / steps);
                floorY[i] = RoadCurve.Ground(pts[i]);
            }

            // Laengsglaettung: Bodenhoehe entlang der Strasse gleitend gemittelt
            // (halbe Fensterweite ~24 m).
            var floorAlong = new float[steps + 1];
            // Twelve samples on each side; near the ends the window is cut off and the mean uses
            // fewer samples.
            int win = 12;
            for (int i = 0; i <= steps; i++)
            {
                float sum = 0f; int n = 0;
                for (int k = Mathf.Max(0, i - win); k <= Mathf.Min(steps, i + win); k++)
                { sum += floorY[k]; n++; }
                floorAlong[i] = sum / n;
            }
            // An den Enden wieder auf den Knotenboden zurueckfuehren
            for (int i = 0; i <= steps; i++)
            {
                // Within 12 samples of an end the mean is blended back to that end's ground
                // height; at i = 6, e is 0.5 and the value lies halfway between floorY[0] and the
                // mean.
                float e = Mathf.Min(i, steps - i) / (float)win;
                if (e < 1f)
                    floorAlong[i] = Mathf.Lerp(floorY[i == 0 || i < steps / 2 ? 0 : steps], floorAlong[i],
                                               Mathf.SmoothStep(0f, 1f, e));
            }

            // Heightmap-Ausschnitt berechnen
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            foreach (var p in pts)
            {
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
            }
            // Polyline bounding box grown by reach, converted to heightmap indices and clamped to
            // the map.
            int x0 = Mathf.Clamp(Mathf.FloorToInt((minX - reach - tp.x) / size.x * (res - 1)), 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.CeilToInt((maxX + reach - tp.x) / size.x * (res - 1)), 0, res - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt((minZ - reach - tp.z) / size.z * (res - 1)), 0, res - 1);
            int y1 = Mathf.Clamp(Mathf.CeilToInt((maxZ + reach - tp.z) / size.z * (res - 1)), 0, res - 1);
            int w = x1 - x0 + 1, h = y1 - y0 + 1;
            if (w <= 0 || h <= 0) return;

            float[,] heights = td.GetHeights(x0, y0, w, h);

            for (int gy = 0; gy < h; gy++)
            {
                for (int gx = 0; gx < w; gx++)
                {
                    float worldX = tp.x + (x0 + gx) / (float)(res - 1) * size.x;
                    float worldZ = tp.z + (y0 + gy) / (float)(res - 1) * size.z;
                    var p = new Vector2(worldX, worldZ);

                    // naechstliegendes Kurvenstueck (ebener Abstand + Interpolation)
                    float best = float.MaxValue;
                    float bestGround = 0f;
                    // Every polyline piece is checked for each sample; u is clamped to the piece,
                    // the 1e-4 guard handles coincident points, and the floor height is
                    // interpolated with the same u.
                    for (int i = 0; i < steps; i++)
                    {
                        var a = new Vector2(pts[i].x, pts[i].z);
                        var b = new Vector2(pts[i + 1].x, pts[i + 1].z);
                        var ab = b - a;
                        float u = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
                        float d = (p - (a + ab * u)).sqrMagnitude;
                        if (d < best)
                        {
                            best = d;
                            bestGround = Mathf.Lerp(floorAlong[i], floorAlong[i + 1], u);
                        }
                    }
                    float dist = Mathf.Sqrt(best);
                    if (dist > reach) continue;   // ausserhalb des Einflussbereichs

                    float old = heights[gy, gx] * size.y + tp.y;
                    // 3 m beyond the shoulder gives SmoothStep(0.3) = 0.216 and k about 0.78, so
                    // the sample moves 78% of the way to the target.
                    float k = dist <= half ? 1f : 1f - Mathf.SmoothStep(0f, 1f, (dist - half) / Slope);
                    // Terrain is aimed 5 cm below the smoothed floor.
                    float target = bestGround - 0.05f;
                    float @new = Mathf.Lerp(old, target, k);
                    heights[gy, gx] = Mathf.Clamp01((@new - tp.y) / size.y);
                }
            }

            // Segments are written one after another, so where their areas overlap each blends
            // from the heights the previous one left.
            td.SetHeights(x0, y0, heights);
        }
    }
}
