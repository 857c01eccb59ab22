/*
 * Turns a MapSettings object into a world in three ways. It builds the landscape, sets its ground
 * textures and replants its forests. HeightAt is a pure height function of world x and z. Apply,
 * ApplyNow and Preview all sample it, so the playable terrain, the tree heights and the editor
 * thumbnail agree. Apply is a coroutine that copies the active terrain's data, writes heights,
 * then splat weights, then asks roads and zones to rebuild. It replants trees last. Current holds
 * a copy of the last applied settings for other code to read.
 */
using System.Collections;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Roads;
using QuaveLor.Zoning;
using UnityEngine;

namespace QuaveLor.World
{
    public static class MapGenerator
    {
        /// <summary>
        /// Side length of the square world in units, centred on the origin, so the map spans -1500
        /// to 1500 on both axes.
        /// </summary>
        public const float WorldSize = 3000f;
        /// <summary>
        /// Vertical span of the terrain; with TerrainBase this lets heights from -24 to 196 be
        /// stored in the 0..1 heightmap.
        /// </summary>
        private const float MaxHeight = 220f;
        private const float TerrainBase = -24f;
        /// <summary>
        /// World z of the east-west highway strip that HeightAt keeps low and dry and PlaceForests
        /// keeps clear.
        /// </summary>
        private const float HighwayZ = -600f;

        public static MapSettings Current { get; private set; }

        // --- analytic height field -------------------------------------------------------------
        private static float Smooth(float a, float b, float x) { float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3f - 2f * t); }
        /// <summary>
        /// Fractal noise: each octave halves the amplitude and roughly doubles the frequency, and
        /// dividing by the amplitude sum (1.875 for four octaves) keeps the result in the range of
        /// one Perlin sample.
        /// </summary>
        private static float Fbm(float x, float z, float scale, int octaves, float seed)
        {
            float v = 0f, amp = 1f, n = 0f;
            for (int o = 0; o < octaves; o++)
            {
                v += Mathf.PerlinNoise(x * scale + seed + o * 17.3f, z * scale - seed + o * 9.1f) * amp;
                n += amp; amp *= 0.5f; scale *= 2.03f;
            }
            return v / n;
        }
        /// <summary>
        /// Control points of the river centre line, running from the west edge towards the
        /// north-east.
        /// </summary>
        private static readonly Vector2[] River = { new Vector2(-1480, -260), new Vector2(-1180, -120), new Vector2(-960, 60),
            new Vector2(-760, 250), new Vector2(-560, 430), new Vector2(-330, 600), new Vector2(-60, 720), new Vector2(220, 820),
            new Vector2(430, 960), new Vector2(520, 1200) };
        private static readonly Vector2 LakeCenter = new Vector2(760f, -170f);

        /// <summary>
        /// For each segment the point is projected and clamped onto it, then the foot is pushed
        /// sideways by a sine of up to 28 units. The nearest such point wins. downstream is its
        /// fractional segment index over the 9 segments, so 0 at the first control point and 1 at
        /// the last.
        /// </summary>
        private static float RiverDistance(float x, float z, out float downstream)
        {
            // distance to the polyline with a smoothly meandering center line
            Vector2 p = new Vector2(x, z);
            float best = float.MaxValue; downstream = 0f;
            for (int i = 0; i < River.Length - 1; i++)
            {
                Vector2 a = River[i], d = River[i + 1] - a;
                float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude);
                Vector2 c = a + d * t;
                Vector2 normal = new Vector2(-d.y, d.x).normalized;
                c += normal * (Mathf.Sin((i + t) * 5.1f)) * 28f;
                float dist = Vector2.Distance(p, c);
                if (dist < best) { best = dist; downstream = (i + t) / (River.Length - 1); }
            }
            return best;
        }

        /// <summary>
        /// Returns world height for a point by stacking layers in order: base, hills, mountains,
        /// valleys, dry east, then sea, lake and river carving. The highway floor comes last so no
        /// water layer can flood it.
        /// </summary>
        public static float HeightAt(MapSettings m, float x, float z)
        {
            // Layers call Fbm with seed offsets built on s, so the same seed always yields the
            // same map.
            float s = m.seed * 13.7f;
            float r = Mathf.Sqrt(x * x + z * z);
            // the highway must stay crossable everywhere
            float roadFactor = Mathf.Lerp(0.12f, 1f, Smooth(50f, MaxHeight, Mathf.Abs(z - HighwayZ)));
            // the build area around the city core stays gentle
            float cityR = Mathf.Lerp(150f, 650f, m.buildArea);
            // gentle base, rising into hills further out
            float basin = 4f + (Mathf.PerlinNoise(x * 0.006f + 11f + s, z * 0.006f + 5f) - 0.5f) * 1.2f;
            float rise = Fbm(x, z, 0.0012f, 4, 3f + s);
            // Hills start at cityR + 200 from the origin and reach full height at cityR + 1000.
            // With hills = 0.5 the factor is 1, so up to 38 units are added.
            basin += Smooth(cityR + 200f, cityR + 1000f, r) * roadFactor * rise * 38f * (m.hills * 2f);
            // mountains in the west (and in the north for high settings), kept away from the core
            float westBand = Smooth(-650f, -1300f, x) * (1f - Smooth(700f, 1100f, z));
            float northBand = m.mountains > 0.75f ? Smooth(-900f, -1400f, z) * Smooth(0.75f, 1f, m.mountains) : 0f;
            float mountBand = Mathf.Max(westBand, northBand) * Smooth(cityR, cityR + 300f, r);
            // 1 - |2f - 1| peaks where the noise is 0.5, giving sharp crests; squaring it below
            // narrows them further.
            float ridge = 1f - Mathf.Abs(Fbm(x, z, 0.0016f, 5, 40f + s) * 2f - 1f);
            basin += mountBand * roadFactor * (ridge * ridge * 120f + Fbm(x, z, 0.004f, 3, 70f + s) * 30f) * (m.mountains * 2f) * (m.mountains > 0.75f ? 1.25f : 1f);

            // valleys, kept away from the core
            float valley = Smooth(0.42f, 0.25f, Fbm(x, z, 0.0009f, 2, 90f + s));
            // Valleys cut at most 14 units but cannot pull ground below 3 unless it already was.
            // Basin 10 with a full valley gives max(-4, 3) = 3.
            basin = Mathf.Max(basin - valley * Smooth(500f, 900f, r) * 14f, Mathf.Min(basin, 3f));

            // dry ridge country in the east
            float dry = Smooth(500f, 1100f, x) * Smooth(-300f, 300f, z) * (1f - Smooth(800f, 1000f, z));
            basin += dry * (1f - Mathf.Abs(Fbm(x, z, 0.0022f, 4, 160f + s) * 2f - 1f)) * 45f * (m.hills * 2f);

            if (m.sea > 0.01f)
            {
                // Sea 0.5 gives 0, sea 1 gives 450; larger values move the shore towards the
                // origin.
                float level = (m.sea - 0.5f) * 900f;            // how far the shoreline is pushed back
                if (m.island)
                {
                    // the map as a rounded island
                    float near = (Fbm(Mathf.Atan2(z, x) * 300f, 0f, 0.004f, 3, 120f + s) - 0.5f) * 360f;
                    // Coast radius shrinks as sea grows and wobbles with angle-based noise. Ground
                    // is first flattened to at most 1.2 as a beach, then blended into a seabed of
                    // about -18 to -24.
                    float coast = 1450f - m.sea * 520f + near;
                    basin = Mathf.Lerp(basin, Mathf.Min(basin, 1.2f), Smooth(coast - 160f, coast - 30f, r));
                    basin = Mathf.Lerp(basin, -18f - Fbm(x, z, 0.003f, 2, 150f) * 6f, Smooth(coast - 30f, coast + 160f, r));
                }
                else
                {
                    // coast south of the city — wavy coastline with two bays
                    float ridgePush = 380f * Mathf.Exp(-Mathf.Pow((x + 560f) / 230f, 2f)) + 260f * Mathf.Exp(-Mathf.Pow((x - 760f) / 170f, 2f));
                    float shore = 1000f - level + (Fbm(x, 0f, 0.0025f, 3, 120f + s) - 0.5f) * 300f - ridgePush;
                    if (m.fjord)
                    {
                        // a long winding inlet that reaches inland from the south coast, with ridges beside it
                        float corridor = Mathf.Abs(x - 140f - Mathf.Sin(z * 0.004f + s) * 160f);
                        float narrow = Mathf.Lerp(70f, 180f, Smooth(200f, 1400f, z));
                        // dip is 1 inside the inlet's width and 0 beyond width + 60, and only
                        // applies past z = 250..450.
                        float dip = Smooth(narrow + 60f, narrow, corridor) * Smooth(250f, 450f, z);
                        // Outside the inlet the shore moves out to at least z = 1300; inside it
                        // drops to 250, so the inlet floods from there on.
                        shore = Mathf.Lerp(Mathf.Max(shore, 1300f), 250f, dip);
                        basin += Smooth(narrow + 60f, narrow + 260f, corridor) * Smooth(300f, 700f, z) * 90f * m.mountains;
                    }
                    // Water lies on the larger-z side of shore. From shore - 140 to shore - 20 the
                    // land is flattened to beach height, then lowered to the seabed by shore +
                    // 160.
                    float submerge = Smooth(shore - 140f, shore - 20f, z);
                    basin = Mathf.Lerp(basin, Mathf.Min(basin, 1.2f), submerge);
                    basin = Mathf.Lerp(basin, -18f - Fbm(x, z, 0.003f, 2, 150f) * 6f, Smooth(shore - 20f, shore + 160f, z));
                    if (!m.fjord)
                    {
                        // a rounded island out at sea
                        float dx = (x - 120f) / 1.9f, dz = z - (1270f - level);
                        float wob = Mathf.Lerp(0.75f, 1.3f, Mathf.PerlinNoise(x * 0.012f + 3f, z * 0.012f + 8f));
                        float rr = Mathf.Sqrt(dx * dx + dz * dz) * wob;
                        // Max only raises the sea floor, peaking near 8 units plus noise.
                        basin = Mathf.Max(basin, 11f * Mathf.Exp(-Mathf.Pow(rr / 80f, 2f)) - 3f + Fbm(x, z, 0.02f, 2, 9f) * 2f);
                    }
                }
            }

            if (m.lake > 0.01f)
            {
                float radius = m.lake * 2f;
                // Lake radius gets noise by angle around LakeCenter, about 130 to 250 units, then
                // scaled by lake * 2. lake = 0.5 leaves it unchanged.
                float shoreR = 190f + (Mathf.PerlinNoise(Mathf.Atan2(z - LakeCenter.y, x - LakeCenter.x) * 1.3f + 4f, 2f) - 0.5f) * 120f;
                shoreR *= radius;
                float d = Vector2.Distance(new Vector2(x, z), LakeCenter);
                // A 28-unit beach ring is flattened to at most 1.2, then the floor falls to -7 by
                // 55% of the radius.
                basin = Mathf.Lerp(basin, Mathf.Min(basin, 1.2f), Smooth(shoreR + 28f, shoreR, d));
                basin = Mathf.Lerp(basin, -7f, Smooth(shoreR, shoreR * 0.55f, d));
            }

            if (m.river)
            {
                float dist = RiverDistance(x, z, out float downstream);
                float width = Mathf.Lerp(12f, 34f, downstream);
                // The flattened bank grows on higher ground. Basin 13 with width 12 gives 12 + 40
                // + 16 = 68 units.
                float bank = width + 40f + Mathf.Max(0f, basin - 3f) * 1.6f;
                // The channel deepens from -3.5 at the source to -5.5 at the mouth.
                float channel = -3.5f - downstream * 2f;
                basin = Mathf.Lerp(Mathf.Min(basin, 1.1f), basin, Smooth(width + 6f, bank, dist));
                basin = Mathf.Lerp(channel, basin, Smooth(width * 0.45f, width + 4f, dist));
            }

            // the highway strip never drops below a dry level
            float road = Smooth(70f, 30f, Mathf.Abs(z - HighwayZ));
            // Within 30 units of HighwayZ the ground is raised to at least 2.5, fading out by 70
            // units.
            basin = Mathf.Lerp(basin, Mathf.Max(basin, 2.5f), road);
            return basin;
        }

        // --- apply / generate ------------------------------------------------------------------
        public static IEnumerator Apply(MapSettings m, System.Action<float, string> progress)
        {
            // Without an active terrain nothing is changed, including Current.
            Terrain terrain = Terrain.activeTerrain;
            if (terrain == null) yield break;
            // Current and the climate offset are set before the first yield.
            Current = m.Clone();
            WeatherSystem.ClimateOffset = m.climate;

            // give the map its own terrain data so the original asset stays untouched
            TerrainData data = Object.Instantiate(terrain.terrainData);
            data.name = "Gelaende (" + m.name + ")";
            terrain.terrainData = data;
            TerrainCollider col = terrain.GetComponent<TerrainCollider>();
            if (col != null) col.terrainData = data;

            int res = data.heightmapResolution;
            float[,] heights = new float[res, res];
            for (int z = 0; z < res; z++)
            {
                for (int x = 0; x < res; x++)
                {
                    // Dividing by res - 1 puts the first and last samples exactly on the world
                    // edges.
                    float wx = -1500f + x / (float)(res - 1) * WorldSize;
                    float wz = -1500f + z / (float)(res - 1) * WorldSize;
                    // Heights are stored relative to TerrainBase over MaxHeight. A height of 2.5
                    // becomes (2.5 + 24) / 220 ≈ 0.12.
                    heights[z, x] = Mathf.Clamp01((HeightAt(m, wx, wz) - TerrainBase) / MaxHeight);
                }
                // Reports progress from 0.05 to 0.5 and yields every 64 rows.
                if (z % 64 == 0) { progress?.Invoke(0.05f + 0.45f * z / res, "Gelände formen …"); yield return null; }
            }
            data.size = new Vector3(WorldSize, MaxHeight, WorldSize);
            // Placing the terrain at y = TerrainBase makes stored 0 mean world -24, matching the
            // normalisation above.
            terrain.transform.position = new Vector3(-1500f, TerrainBase, -1500f);
            data.SetHeights(0, 0, heights);
            progress?.Invoke(0.55f, "Böden und Strände …"); yield return null;

            // alpha layers: 0 grass, 1 wet soil, 2 rock, 3 sand
            int ar = data.alphamapResolution;
            int layers = data.alphamapLayers;
            // Terrains with fewer than four layers keep their existing splat maps.
            if (layers >= 4)
            {
                float[,,] maps = new float[ar, ar, layers];
                for (int z = 0; z < ar; z++)
                {
                    for (int x = 0; x < ar; x++)
                    {
                        float u = x / (float)(ar - 1), v = z / (float)(ar - 1);
                        float steep = data.GetSteepness(u, v);
                        float wx = -1500f + u * WorldSize, wz = -1500f + v * WorldSize;
                        // GetInterpolatedHeight is relative to the terrain origin; adding
                        // TerrainBase gives world height, comparable to HeightAt's thresholds.
                        float h = data.GetInterpolatedHeight(u, v) + TerrainBase;
                        // Full sand below 1.1, none above 2.4, or above 3.6 on sandy maps; sandy
                        // maps add noise-driven sand patches inland.
                        float sand = Smooth(m.sandy ? 3.6f : 2.4f, 1.1f, h);
                        if (m.sandy) sand = Mathf.Max(sand, Mathf.Clamp01((Mathf.PerlinNoise(wx * 0.008f + 30f, wz * 0.008f) - 0.68f) * 2f) * 0.5f);
                        // Rock comes from slopes of 26 to 38 degrees or heights of 95 to 130, and
                        // never exceeds the room sand leaves.
                        float rock = Mathf.Max(Smooth(26f, 38f, steep), Smooth(95f, 130f, h)) * (1f - sand);
                        float wet = Mathf.Clamp01((Mathf.PerlinNoise(wx * 0.01f + 70f, wz * 0.01f + 80f) - 0.62f) * 3f) * 0.6f * (1f - rock - sand);
                        // Wet is scaled by what rock and sand leave, and grass takes the
                        // remainder, so the four weights always sum to 1.
                        maps[z, x, 0] = Mathf.Max(0f, 1f - rock - wet - sand);
                        maps[z, x, 1] = wet;
                        maps[z, x, 2] = rock;
                        maps[z, x, 3] = sand;
                    }
                    if (z % 96 == 0) { progress?.Invoke(0.55f + 0.25f * z / ar, "Böden und Strände …"); yield return null; }
                }
                data.SetAlphamaps(0, 0, maps);
            }
            progress?.Invoke(0.82f, "Straßen anpassen …"); yield return null;

            // roads and zone cells follow the new land
            var graph = RoadGraph.Instance;
            // The sculptor runs on the new heights and the terrain is flushed before the roads are
            // rebuilt on top.
            if (graph != null) { TerrainSculptor.FlattenAll(graph, terrain); terrain.Flush(); graph.RebuildAll(); }
            var zones = Object.FindAnyObjectByType<ZoneMap>();
            if (zones != null) zones.RebuildAllCells();

            // forests: replant the trees on the new land
            progress?.Invoke(0.9f, "Wälder pflanzen …"); yield return null;
            PlaceForests(m);
            progress?.Invoke(1f, "Fertig");
        }

        /// <summary>Instant apply: runs the generate coroutine synchronously.</summary>
        public static void ApplyNow(MapSettings m)
        {
            // With null progress nothing is reported. Each yield return null just hands back to
            // this loop, so the whole generation runs in one call.
            var co = Apply(m, null);
            while (co.MoveNext()) { }
        }

        /// <summary>
        /// Replaces the tree group under Stadtkern, reusing bark and leaf materials found in the
        /// old one. If either is missing, an empty group is left and no trees are planted.
        /// </summary>
        private static void PlaceForests(MapSettings m)
        {
            GameObject core = GameObject.Find("Stadtkern");
            if (core == null) core = new GameObject("Stadtkern");
            var oldGroup = core.transform.Find("Baeume");
            Material trunk = null, leaves = null;
            if (oldGroup != null)
            {
                // keep a trunk and leaf material from the old wood so the look survives
                foreach (var mr in oldGroup.GetComponentsInChildren<MeshRenderer>())
                {
                    foreach (var mat in mr.sharedMaterials)
                    {
                        if (mat == null) continue;
                        if (trunk == null && mat.name.StartsWith("Rinde")) trunk = mat;
                        if (leaves == null && mat.name.StartsWith("Laub")) leaves = mat;
                    }
                    if (trunk != null && leaves != null) break;
                }
                // Destroy takes effect at the end of the frame; deactivated first, the old wood is not found in the meantime.
                oldGroup.gameObject.SetActive(false);
                Object.Destroy(oldGroup.gameObject);
            }
            var group = new GameObject("Baeume").transform; group.SetParent(core.transform, false);
            if (trunk == null || leaves == null) return;
            // Seeding with the map seed makes the same settings plant the same forest.
            var rnd = new System.Random(7 + m.seed);
            // forest = 0.5 gives 2250 trees, with at most 56250 tries before giving up.
            int target = Mathf.RoundToInt(Mathf.Lerp(300f, 4200f, m.forest));
            float cityR = Mathf.Lerp(320f, 700f, m.buildArea);
            int placed = 0;
            for (int tries = 0; tries < target * 25 && placed < target; tries++)
            {
                // Positions fall within ±1470, just inside the world edge.
                float x = ((float)rnd.NextDouble() - 0.5f) * 2940f, z = ((float)rnd.NextDouble() - 0.5f) * 2940f;
                float d = Mathf.Sqrt(x * x + z * z);
                if (d < cityR || Mathf.Abs(z - HighwayZ) < 45f) continue;
                if (Mathf.Abs(x) < 120f && z > -640f && z < -370f) continue;   // not across the runway
                // outside the woods only an occasional lone tree
                if (Mathf.PerlinNoise(x * 0.0032f + 5f + m.seed, z * 0.0032f + 12f) + Mathf.Lerp(-0.12f, 0.12f, Smooth(cityR, 1300f, d)) + (m.forest - 0.5f) * 0.3f < 0.6f
                    && rnd.NextDouble() > 0.015) continue;
                float h = HeightAt(m, x, z);
                // Rejects water, beaches and high rock.
                if (h < 1.6f || h > 140f) continue;
                TreeBuilder.Create(group, BuildGrid.Ground(new Vector3(x, 0f, z)),
                    0.85f + (float)rnd.NextDouble() * 0.7f, trunk, leaves, rnd);
                placed++;
            }
        }

        // --- 2D preview (also used by the map editor) -------------------------------------------
        public static Texture2D Preview(MapSettings m, int size)
        {
            // Row y of the texture samples world z, so the bottom row is z = -1500, matching
            // Texture2D's bottom-left origin.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGB24, false) { wrapMode = TextureWrapMode.Clamp, name = "Vorschau " + m.name };
            float[,] h = new float[size, size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    h[y, x] = HeightAt(m, -1500f + (x + 0.5f) / size * WorldSize, -1500f + (y + 0.5f) / size * WorldSize);
            Color[] px = new Color[size * size];
            Color water = new Color(0.07f, 0.22f, 0.36f), shallow = new Color(0.16f, 0.5f, 0.62f), sand = m.sandy ? new Color(0.93f, 0.85f, 0.62f) : new Color(0.82f, 0.77f, 0.6f);
            Color grass = m.climate > 5 ? new Color(0.45f, 0.62f, 0.3f) : new Color(0.33f, 0.52f, 0.27f), forest = new Color(0.2f, 0.36f, 0.2f);
            Color rock = new Color(0.55f, 0.53f, 0.5f), snow = new Color(0.95f, 0.96f, 0.98f);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float v = h[y, x];
                    Color c;
                    // Thresholds are world heights: water below 0.4, sand to 2.2, green to 60,
                    // rock to 120. Above that peaks turn to snow when climate is below 5.
                    if (v < 0.4f) c = Color.Lerp(water, shallow, Mathf.InverseLerp(-20f, 0.4f, v));
                    else if (v < 2.2f) c = sand;
                    else if (v < 60f) c = Color.Lerp(grass, forest, Mathf.InverseLerp(10f, 60f, v) * (0.4f + m.forest * 0.6f));
                    else if (v < 120f) c = Color.Lerp(forest, rock, Mathf.InverseLerp(60f, 120f, v));
                    else c = Color.Lerp(rock, m.climate < 5 ? snow : rock, Mathf.InverseLerp(120f, 170f, v));
                    // simple hillshade for character
                    if (v >= 0.4f)
                    {
                        float dx = h[y, Mathf.Min(size - 1, x + 1)] - h[y, Mathf.Max(0, x - 1)];
                        float dz = h[Mathf.Min(size - 1, y + 1), x] - h[Mathf.Max(0, y - 1), x];
                        // Light falls from the side where x is smaller and z larger; brightness is
                        // clamped to 0.7..1.2.
                        float shade = Mathf.Clamp(1f + (-dx + dz) * 0.02f, 0.7f, 1.2f);
                        c *= shade;
                    }
                    px[y * size + x] = c;
                }
            tex.SetPixels(px); tex.Apply();
            return tex;
        }
    }
}
