using System.Collections.Generic;
using System.Text;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using UnityEngine;

namespace QuaveLor.Online
{
    /// <summary>
    /// Zeigt die Nachbarstädte jenseits der eigenen Ränder als grobe Silhouetten
    /// mit Umland, Anschlüssen und Namensschild.
    /// </summary>
    public class NeighborView : MonoBehaviour
    {
        static readonly Color[] Facades =
        {
            new Color(0.78f, 0.74f, 0.68f),
            new Color(0.66f, 0.68f, 0.72f),
            new Color(0.72f, 0.62f, 0.55f),
            new Color(0.56f, 0.6f, 0.66f),
        };
        const float Gap = 0f;
        /// <summary>
        /// Used as the depth of the ground slab away from the border, and as both sides of the slab
        /// for a diagonal neighbor.
        /// </summary>
        const float Depth = 3200f;          // Tiefe jeder fremden Stadt
        const float CityOffset = 600f;

        /// <summary>
        /// Objects and meshes from the last rebuild; they are destroyed before the next build
        /// because nothing else keeps a reference to them.
        /// </summary>
        readonly List<GameObject> built = new List<GameObject>();
        readonly List<Mesh> meshes = new List<Mesh>();
        /// <summary>
        /// Name labels with a base scale; Update billboards them.
        /// </summary>
        readonly List<(Transform t, float scale)> labels = new List<(Transform, float)>();
        /// <summary>
        /// Text key of the neighbor and link data that was last built; an equal key makes Rebuild
        /// return without changes.
        /// </summary>
        string signature;
        Material ground, asphalt, rail;
        Material[] facade;
        Camera cam;

        public static void Ensure()
        {
            // Only one view exists: a second call returns as soon as one is found.
            if (Object.FindAnyObjectByType<NeighborView>() != null) return;
            new GameObject("Nachbarstädte").AddComponent<NeighborView>();
        }

        /// <summary>
        /// Unsubscribing on disable keeps the static event from calling into a disabled or
        /// destroyed component.
        /// </summary>
        void OnEnable() => OnlineSession.NeighborsChanged += Rebuild;
        void OnDisable() => OnlineSession.NeighborsChanged -= Rebuild;

        void Start() => Rebuild();

        void Update()
        {
            if (cam == null) cam = Camera.main;
            if (cam == null) return;
            foreach (var (t, scale) in labels)
            {
                if (t == null) continue;
                Vector3 d = t.position - cam.transform.position;
                t.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
                // The scale grows with camera distance, so text keeps roughly the same screen
                // size: at 900 the factor is 1, at 450 it clamps to 0.6, and from 3600 outward it
                // stays at 4.
                t.localScale = Vector3.one * scale * Mathf.Clamp(d.magnitude / 900f, 0.6f, 4f);
            }
        }

        static Material Lit(Color c, float smooth = 0.1f)
        {
            // All the materials here use URP Lit, with the color and smoothness set through its
            // property names.
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.SetColor("_BaseColor", c);
            m.SetFloat("_Smoothness", smooth);
            return m;
        }

        void Rebuild()
        {
            // Nothing is built outside an active or starting online session.
            if (!OnlineSession.Active && !OnlineSession.Starting) return;
            var links = RegionLinks.Scan();
            var sb = new StringBuilder();
            foreach (var n in OnlineSession.Neighbors)
                sb.Append(n.dx).Append(n.dy).Append(n.name)
                    .Append(Mathf.RoundToInt(Mathf.Log(n.population + 10, 1.5f))).Append(n.online).Append(n.route).Append('|');
            foreach (var kv in links)
                sb.Append(kv.Key).Append(kv.Value.road).Append(kv.Value.highway).Append(kv.Value.rail);
            // An unchanged signature means the scene already matches the data, so the expensive
            // teardown is skipped.
            if (sb.ToString() == signature) return;
            signature = sb.ToString();

            foreach (var go in built) if (go != null) Destroy(go);
            foreach (var old in meshes) if (old != null) Destroy(old);
            meshes.Clear();
            built.Clear(); labels.Clear();
            // Materials are kept across rebuilds and created only when they are still missing.
            if (ground == null) ground = Lit(new Color(0.34f, 0.42f, 0.24f), 0f);
            if (asphalt == null) asphalt = Lit(new Color(0.16f, 0.16f, 0.17f), 0.2f);
            if (rail == null) rail = Lit(new Color(0.42f, 0.38f, 0.33f), 0.1f);
            if (facade == null)
            {
                facade = new Material[Facades.Length];
                for (int i = 0; i < Facades.Length; i++) facade[i] = Lit(Facades[i]);
            }
            foreach (var n in OnlineSession.Neighbors) BuildNeighbor(n, links);
        }

        void BuildNeighbor(OnlineNeighbor n, Dictionary<string, EdgeLink> links)
        {
            float half = RegionLinks.Half;
            // Grid dy maps to negative world z, so a positive dy points toward -z.
            Vector3 dir = new Vector3(n.dx, 0, -n.dy);
            bool diag = n.dx != 0 && n.dy != 0;

            // The slab centre sits 1600 beyond the border, which is half of Depth, so the slab
            // starts at the edge.
            Vector3 city = new Vector3(n.dx * (half + Gap + 1600f), 0, -n.dy * (half + Gap + 1600f));
            Vector3 edge = diag ? new Vector3(Depth, 1, Depth)
                : n.dx != 0 ? new Vector3(Depth, 1, half * 2) : new Vector3(half * 2, 1, Depth);
            // This local shadows the ground material field, which is why the material is read
            // through this.ground below.
            float ground = EdgeHeight(n.dx, n.dy);
            var root = new GameObject("Nachbar " + n.name);
            root.transform.SetParent(transform, false);
            built.Add(root);

            var area = GameObject.CreatePrimitive(PrimitiveType.Cube);
            area.name = "Umland"; Destroy(area.GetComponent<Collider>());
            area.transform.SetParent(root.transform, false);
            area.transform.position = new Vector3((city - city).x + city.x, ground - 0.6f, city.z);
            area.transform.localScale = edge;
            area.GetComponent<Renderer>().sharedMaterial = this.ground;

            // The skyline centre lies CityOffset beyond the border. For a side neighbor that is
            // along dir, and for a diagonal one it is offset the same way on both axes.
            Vector3 nearPoint = diag ? new Vector3(n.dx * (half + CityOffset), ground, -n.dy * (half + CityOffset))
                : dir * (half + CityOffset) + Vector3.up * ground;
            float tower = BuildSkyline(root.transform, n, nearPoint, ground);

            // Verbindung: wenn der Nachbar auf der Gegenseite denselben Strang hat
            // und der eigene vorhanden ist, reicht die Straße halbwegs hin.
            string side = RegionLinks.SideOf(n.dx, n.dy);
            if (side != null && links.TryGetValue(side, out var mine))
            {
                // The opposite side is the one the neighbor would use to reach back, e.g. "e"
                // checks the neighbor's "w".
                string across = side == "n" ? "s" : side == "s" ? "n" : side == "e" ? "w" : "e";

                var graph = RoadGraph.Instance;
                if (mine.road && mine.node >= 0 && graph != null && graph.Node(mine.node) != null)
                {
                    var exit = graph.Node(mine.node);
                    // When the neighbor has the matching strand, the strip reaches the full
                    // CityOffset toward its city; otherwise it stops after 270 as a stub.
                    bool they = n.Has(across, mine.highway ? "highway" : "road");
                    Strip(root.transform, exit.position, dir,
                        they ? CityOffset : 270f, mine.highway ? 26f : 12f, asphalt, ground);
                }
                if (mine.rail && FreightSystem.Instance != null)
                {
                    // Jeder Schienenausgang, der nach draußen zur jeweiligen Seite weist.
                    foreach (var railExit in FreightSystem.Instance.RailExits)
                    {
                        // A dot product above 0.7 keeps only those exits whose direction from the
                        // origin points roughly toward this neighbor.
                        if (Vector3.Dot(railExit.normalized, dir) > 0.7f)
                            Strip(root.transform, railExit, dir,
                                n.Has(across, "rail") ? CityOffset : 270f, 6f, rail, ground + 0.3f);
                    }
                }
            }

            var plate = new GameObject("Schild");
            plate.transform.SetParent(root.transform, false);
            plate.transform.position = nearPoint + Vector3.up * (tower + 60f);
            var text = plate.AddComponent<TextMesh>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.GetComponent<MeshRenderer>().sharedMaterial = text.font.material;
            text.fontSize = 64; text.characterSize = 1.6f;
            text.anchor = TextAnchor.LowerCenter; text.alignment = TextAlignment.Center;
            // Neighbors that are online get a warm yellow label, and the rest get white.
            text.color = n.online ? new Color(1f, 0.86f, 0.45f) : Color.white;
            text.text = $"{n.name}\n{n.population:N0} Einwohner · {n.mayor}"
                + (n.online ? " · online" : "")
                + (string.IsNullOrEmpty(n.route) ? "" : $"\n{n.route} ({n.fee * 100f:0} % Transport)");
            labels.Add((plate.transform, 1f));
        }

        /// <summary>Echte Kontur: wenige große Blöcke statt tausender Würfel.</summary>
        float BuildSkyline(Transform parent, OnlineNeighbor n, Vector3 city, float ground)
        {
            // The seed mixes the name hash with dx and dy, so equal inputs give an identical
            // skyline on each rebuild.
            var rnd = new System.Random((n.name.GetHashCode() ^ n.dx * 73856093 ^ n.dy * 19349663));
            // The building count rises with population and is clamped: 0 inhabitants give 14, 7000
            // give 114, and it caps at 320.
            int count = Mathf.Clamp(14 + n.population / 70, 14, 320);
            // The city radius follows the square root of population: 10000 inhabitants give 140 +
            // 100·2.6 = 400, capped at 560.
            float cityR = Mathf.Clamp(140f + Mathf.Sqrt(n.population) * 2.6f, 140f, 560f);
            float tallest = 0;
            var verts = new List<Vector3>[facade.Length];
            var tris = new List<int>[facade.Length];
            for (int m = 0; m < facade.Length; m++) { verts[m] = new List<Vector3>(); tris[m] = new List<int>(); }
            for (int i = 0; i < count; i++)
            {
                // An exponent below 1 lifts random values toward 1, so buildings spread farther
                // out than a plain uniform distance would place them: 0.25 becomes about 0.35.
                float d = cityR * Mathf.Pow((float)rnd.NextDouble(), 0.75f);
                float ang = (float)rnd.NextDouble() * Mathf.PI * 2;
                var p = city + new Vector3(Mathf.Cos(ang) * d, 0, Mathf.Sin(ang) * d);
                float centrality = 1 - d / cityR;
                float h = 6f + (float)rnd.NextDouble() * 10f;
                if (n.population > 1500 && centrality > 0.55f && rnd.NextDouble() < 0.35)
                    h += (float)rnd.NextDouble() * Mathf.Clamp(Mathf.Log10(n.population / 500f) * 55f, 10f, 160f);
                float w = 12f + (float)rnd.NextDouble() * (h > 30f ? 22f : 30f);
                float dz = 12f + (float)rnd.NextDouble() * 26f;
                tallest = Mathf.Max(tallest, h);
                // Buildings are dealt round-robin to the facade colors, so each color becomes one
                // merged mesh instead of one object per building.
                Box(verts[i % facade.Length], tris[i % facade.Length],
                    new Vector3(p.x, ground, p.z), w, h, dz, (float)rnd.NextDouble() * 90f);
            }
            for (int m = 0; m < facade.Length; m++)
            {
                // A color with no buildings gets no mesh.
                if (verts[m].Count == 0) continue;
                // 32-bit indices lift the 65535-vertex limit of a single mesh.
                var mesh = new Mesh { name = "Silhouette", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                meshes.Add(mesh);
                mesh.SetVertices(verts[m]);
                mesh.SetTriangles(tris[m], 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                var go = new GameObject("Häuser");
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                go.AddComponent<MeshRenderer>().sharedMaterial = facade[m];
            }
            // The tallest height is returned so the label can be placed above the skyline.
            return tallest;
        }

        /// <summary>
        /// Appends a box with four walls and a roof, but no floor, rotated by yaw around its base
        /// point. Each face has its own four vertices, so RecalculateNormals produces flat shading.
        /// A box adds 20 vertices and 30 indices.
        /// </summary>
        static void Box(List<Vector3> v, List<int> t, Vector3 basePoint, float w, float h, float d, float yaw)
        {
            var rot = Quaternion.Euler(0, yaw, 0);
            Vector3 P(float x, float y, float z) => basePoint + rot * new Vector3(x, y, z);
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 dd)
            {
                int k = v.Count;
                v.Add(a); v.Add(b); v.Add(c); v.Add(dd);
                // Two triangles per quad, a-b-c and a-c-d; the order of the corners passed in sets
                // the facing of the face.
                t.AddRange(new[] { k, k + 1, k + 2, k, k + 2, k + 3 });
            }
            float x0 = -w / 2, x1 = w / 2, z0 = -d / 2, z1 = d / 2;
            Quad(P(x0, 0, z0), P(x0, h, z0), P(x1, h, z0), P(x1, 0, z0));
            Quad(P(x1, 0, z1), P(x1, h, z1), P(x0, h, z1), P(x0, 0, z1));
            Quad(P(x0, 0, z1), P(x0, h, z1), P(x0, h, z0), P(x0, 0, z0));
            Quad(P(x1, 0, z0), P(x1, h, z0), P(x1, h, z1), P(x1, 0, z1));
            Quad(P(x0, h, z0), P(x0, h, z1), P(x1, h, z1), P(x1, h, z0));
        }

        /// <summary>
        /// Lays a flat cube along dir. It starts 40 inside the own region at the border and ends
        /// length beyond it.
        /// </summary>
        void Strip(Transform parent, Vector3 start, Vector3 dir, float length, float width, Material m, float y)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Anschluss"; Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            // am Rand beginnen und 40 m ins eigene Gebiet hineinreichen
            var on = new Vector3(start.x, 0, start.z);
            // The start is snapped onto the border line the strip crosses, while its position
            // along that border is kept. A diagonal dir counts as an x-border here.
            if (Mathf.Abs(dir.x) > 0.5f) on.x = Mathf.Sign(dir.x) * RegionLinks.Half;
            else on.z = Mathf.Sign(dir.z) * RegionLinks.Half;
            float reach = length + 40f;
            // The centre sits at reach/2 − 40 along dir: for length 600, reach is 640, the centre
            // is at 280 and the strip spans −40 to 600 from the edge.
            go.transform.position = on + dir * (reach * 0.5f - 40f) + Vector3.up * (y + 0.1f);
            go.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
            go.transform.localScale = new Vector3(width, 0.4f, reach);
            go.GetComponent<Renderer>().sharedMaterial = m;
        }

        /// <summary>Höhe des eigenen Geländes am Rand in dieser Richtung.</summary>
        static float EdgeHeight(int dx, int dy)
        {
            var t = Terrain.activeTerrain;
            // Samples are taken 20 inside the region boundary.
            float half = RegionLinks.Half - 20f;
            float sum = 0; int n = 0;
            // entlang der Seite abtasten und mitteln
            for (int i = 0; i <= 10; i++)
            {
                // Eleven samples run from −1 to 1 in steps of 0.2 across the side. For a diagonal,
                // every sample hits the same corner point.
                float a = -1f + i * 0.2f;   // ganze Breite der Seite
                Vector3 at = dx != 0 && dy != 0 ? new Vector3(dx * half, 0, -dy * half)
                    : dx != 0 ? new Vector3(dx * half, 0, a * half)
                    : new Vector3(a * half, 0, -dy * half);
                if (t != null) sum += t.SampleHeight(at) + t.transform.position.y;
                n++;
            }
            // Without a terrain the sum stays 0, and every result is raised to at least 0.6.
            return Mathf.Max(n > 0 ? sum / n : 0, 0.6f);
        }
    }
}
