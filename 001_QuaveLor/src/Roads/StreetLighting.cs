/*
 * Places street lamps along every segment of the road graph and keeps them current. A change event
 * from the graph sets a dirty flag, and the next LateUpdate rebuilds only the segments whose
 * signature string changed; it reuses the rest and destroys the groups of vanished segments. For
 * each rebuilt segment it plans lamp positions in metres along the road and lets crosswalk lamps
 * replace nearby ones. It maps those distances to curve parameters through a sampled length table,
 * then merges poles, heads and glow quads into three meshes under one object per segment. Every
 * frame the shared glow material's alpha follows the night value, so the cones fade without any
 * rebuild.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuaveLor.Roads
{
    /// <summary>
    /// Strassenlaternen entlang des Strassengraphen.
    ///
    /// Abstand je Typ: ~30 m an schmalen Strassen, 42 m an Hauptverkehrsstrassen
    /// (Mittelmast mit zwei Auslegern), 36 m an Einbahnstrassen, 26/32 m an
    /// uebrigen Strassen (Masten im Zickzack).
    ///
    /// Masten stehen am Fahrbahnrand/Gehweg (nie in der Fahrbahn einer anderen
    /// Strasse) und entfallen nahe an Kreuzungen. Die Lampenkoepfe nutzen ein
    /// leuchtendes Material (wird von DayNightCycle nachts aufgedreht), dazu
    /// kommen Lichtkegel-Planes, die nur nachts sichtbar sind.
    /// </summary>
    public class StreetLighting : MonoBehaviour
    {
        [SerializeField] RoadGraph graph;
        [SerializeField] Material poleMaterial;
        [Tooltip("Leuchtendes Material der Lampenköpfe (wird von DayNightCycle nachts aufgedreht)")]
        [SerializeField] Material headMaterial;
        [SerializeField] Color glowColor = new Color(1f, 0.8f, 0.5f);

        /// <summary>
        /// Created in Start and shared by every glow mesh, so one colour change per frame fades all
        /// light cones together.
        /// </summary>
        Material glowMaterial;
        /// <summary>
        /// Parent of all per-segment lamp groups; LateUpdate does not rebuild until Start has
        /// created it.
        /// </summary>
        Transform root;
        /// <summary>
        /// Keyed by segment id; each entry keeps the signature its group was built from, the
        /// group's root object and its lamp count, so unchanged segments are kept and counted
        /// without rebuilding.
        /// </summary>
        readonly Dictionary<int, Built> built = new Dictionary<int, Built>();
        /// <summary>
        /// Starts true so the first LateUpdate after Start builds everything, and OnEnable sets it
        /// again to catch graph changes missed while disabled.
        /// </summary>
        bool dirty = true;

        /// <summary>
        /// Number of planned lamp positions at the last rebuild; positions later skipped for
        /// another road or a narrow corridor are still counted.
        /// </summary>
        public int LampCount { get; private set; }

        void OnEnable()
        {
            // The handler only marks dirty, so several graph changes within one frame lead to a
            // single rebuild in LateUpdate.
            if (graph != null) graph.Changed += MarkDirty;
            dirty = true;
        }

        void OnDisable()
        {
            if (graph != null) graph.Changed -= MarkDirty;
        }

        void MarkDirty() => dirty = true;

        void Start()
        {
            root = new GameObject("Strassenlaternen").transform;
            // Queue 3001 draws the cones after ordinary transparent geometry, and the radial alpha
            // texture gives each quad a soft round spot.
            glowMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = GlowTexture(64),
                renderQueue = 3001       // nach der Transparent-Queue (3000)
            };
            // Fallback used when no pole material is assigned: a dark, partly metallic URP Lit
            // material.
            if (poleMaterial == null)
            {
                poleMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
                poleMaterial.SetColor("_BaseColor", new Color(0.22f, 0.24f, 0.27f));
                poleMaterial.SetFloat("_Metallic", 0.6f);
                poleMaterial.SetFloat("_Smoothness", 0.45f);
            }
        }

        void LateUpdate()
        {
            // Lichtkegel nur nachts sichtbar machen
            if (glowMaterial != null)
            {
                float night = World.DayNightCycle.Night;
                Color c = glowColor;
                // Alpha ramps smoothly from 0 at night 0.3 to at most 0.3 at night 0.8; at night
                // 0.55 InverseLerp gives 0.5, SmoothStep keeps 0.5, so alpha is 0.15.
                c.a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 0.8f, night)) * 0.3f;
                glowMaterial.color = c;
            }

            // Comes after the glow update so the fade keeps running in frames where nothing needs
            // rebuilding.
            if (!dirty || graph == null || root == null) return;
            dirty = false;
            Rebuild();
        }

        void Rebuild()
        {
            var alive = new HashSet<int>();
            int total = 0;
            // Every current segment is recorded in alive, and LampCount is summed from cached
            // counts for reused groups and fresh counts for rebuilt ones.
            foreach (var s in graph.Segments)
            {
                alive.Add(s.id);
                string sig = Signature(s);
                // Reuse needs the same signature and a root that still exists; a root destroyed
                // elsewhere forces a rebuild even when the signature matches.
                if (built.TryGetValue(s.id, out var b) && b.Signature == sig && b.Root != null)
                {
                    total += b.Count;
                    continue;
                }
                // The stale group and its meshes are destroyed before the replacement is built, so
                // one id never has two groups.
                if (b != null && b.Root != null) DestroyRoot(b.Root);
                var go = BuildSegment(s, out int count);
                built[s.id] = new Built { Signature = sig, Root = go, Count = count };
                total += count;
            }

            // Ids are collected first because removing dictionary entries while enumerating the
            // same dictionary throws.
            var remove = new List<int>();
            foreach (var kv in built)
                if (!alive.Contains(kv.Key)) remove.Add(kv.Key);
            foreach (int id in remove)
            {
                if (built[id].Root != null) DestroyRoot(built[id].Root);
                built.Remove(id);
            }
            LampCount = total;
        }

        /// <summary>Aendert sich die Signatur, wird die Strasse neu aufgestellt.</summary>
        string Signature(RoadSegment s)
        {
            var a = graph.Node(s.a);
            var b = graph.Node(s.b);
            int cw = 0;
            // Crosswalks at distance -100 or below are ignored; the others add their distance in
            // tenths of a metre, e.g. crosswalks at 12.34 m and 40 m add 123 + 400 = 523.
            foreach (var c in graph.Crosswalks)
                if (c.segment == s.id && c.distance > -100f)
                    cw += Mathf.RoundToInt(c.distance * 10f);
            return $"{a?.position}{a?.elevation}{b?.position}{b?.elevation}{s.control}{s.type?.name}{s.trimA:0.0}{s.trimB:0.0}{cw}";
        }

        GameObject BuildSegment(RoadSegment s, out int count)
        {
            var type = s.type;
            var curve = graph.CurveOf(s);
            float length = s.length;
            bool highway = type != null && type.isHighway;
            float endMargin = highway ? 22f : 5f;
            // Usable span runs from trim plus margin to length minus trim minus margin, where the
            // margin is 22 m on highways or 5 m otherwise at joined nodes, and 3 m at dead ends;
            // e.g. a 100 m road with trims 4 and 6, both ends joined, gives a0 = 9 and a1 = 89.
            float a0 = s.trimA + (graph.Node(s.a).segments.Count > 1 ? endMargin : 3f);
            float a1 = length - s.trimB - (graph.Node(s.b).segments.Count > 1 ? endMargin : 3f);

            var lamps = new List<Lamp>();
            // oneWay only counts for highway types; a non-highway one-way type falls through to
            // the width rules.
            bool oneWay = highway && type.oneWay;
            // A missing type is treated as 8 m wide, which selects the zigzag row with 32 m
            // spacing.
            float width = type != null ? type.width : 8f;

            // When trims and margins use up the whole segment, no lamps are planned and an empty
            // group is returned.
            if (a1 > a0)
            {
                if (highway && !oneWay)
                    // Hauptstrasse: Mittelmast mit zwei Auslegern
                    Row(lamps, a0, a1, 42f, 0, 0);
                else if (oneWay)
                    // Einbahnstrasse: Masten einseitig
                    Row(lamps, a0, a1, 36f, 1, 1);
                else if (width < 7.5f)
                    // schmale Strasse: Masten einseitig
                    Row(lamps, a0, a1, 30f, 1, 1);
                else
                {
                    // Mischverkehr: Zickzack, enger bei breiten Strassen
                    float spacing = width > 12f ? 26f : 32f;
                    // alternate -1 differs from firstSide 1, so sides flip 1, -1, 1 and so on; the
                    // other rows pass equal values and stay on one side, the highway row on side
                    // 0.
                    Row(lamps, a0, a1, spacing, 1, -1);
                }

                // Fussgaengerueberwege werden beleuchtet
                if (!highway)
                {
                    foreach (var cw in graph.Crosswalks)
                    {
                        if (cw.segment != s.id) continue;
                        // Crosswalks up to 3 m outside the span still count; lamps within 9 m are
                        // removed and one lamp on side 1 goes 2.5 m past the crossing, clamped
                        // into the span, e.g. with lamps at 9, 41, 73 and a crossing at 40, the 41
                        // lamp becomes 42.5.
                        if (cw.distance < a0 - 3f || cw.distance > a1 + 3f) continue;
                        lamps.RemoveAll(l => Mathf.Abs(l.Distance - cw.distance) < 9f);
                        // Mast kurz hinter dem Ueberweg
                        lamps.Add(new Lamp { Distance = Mathf.Clamp(cw.distance + 2.5f, a0, a1), Side = 1 });
                    }
                }
            }

            var root = new GameObject($"Laternen {s.id}");
            root.transform.SetParent(this.root, false);
            // Counted before placement, so lamps skipped in the loop below are included.
            count = lamps.Count;
            if (lamps.Count == 0) return root;

            var poles = new MeshData();
            var heads = new MeshData();
            var glows = new MeshData();

            // Mastfuss am Fahrbahnrand bzw. auf dem Gehweg
            float roadHalf = highway ? 9f : width < 7.5f ? 5f : 6.5f;
            float sw = type != null ? type.sidewalkWidth : 1.2f;
            // With a sidewalk over 0.3 m the pole stands 45% of the sidewalk width inside half the
            // road width, otherwise 0.7 m beyond it; e.g. width 10 and sidewalk 2 give 5 - 0.9 =
            // 4.1 m from the curve point.
            float sideOff = sw > 0.3f ? width * 0.5f - sw * 0.45f : width * 0.5f + 0.7f;

            // Laengenmass->Weglaenge einmal tabellieren
            DistanceTable(curve, length, out float[] ts, out float[] ds);

            foreach (var l in lamps)
            {
                // Lamp distances are metres along the road; the table turns them into curve
                // parameter t so spacing stays even where t is not proportional to length.
                float t = TAt(l.Distance, ts, ds);
                Vector3 p = curve.Point(t);

                Vector3 corridor;
                float corridorW;
                // When MergeShape reports a corridor here, a width under 0.5 m drops the lamp,
                // otherwise its returned point replaces the curve point.
                if (graph.MergeShape(s, l.Distance, p, out corridor, out corridorW, out _))
                {
                    if (corridorW < 0.5f) continue;   // knapper Korridor, kein Mast
                    p = corridor;
                }

                Vector3 tan = curve.TangentFlat(t);
                // Horizontal perpendicular pointing right of the direction from node a to node b,
                // e.g. tangent +z gives +x.
                Vector3 perp = new Vector3(tan.z, 0f, -tan.x);

                if (l.Side == 0)
                {
                    // doppelte Ausleger: ein Mast traegt zwei gegenueberliegende Koepfe
                    if (OnOtherRoad(p, s.id)) continue;
                    AddPole(poles, heads, glows, p, perp, roadHalf, width * 0.25f, p.y, true);
                    // The second call skips the pole, so one central pole carries two arms over
                    // opposite sides, each a quarter of the road width long.
                    AddPole(poles, heads, glows, p, -perp, roadHalf, width * 0.25f, p.y, false);
                }
                else
                {
                    Vector3 sp = p + perp * (l.Side * sideOff);
                    if (OnOtherRoad(sp, s.id)) continue;
                    // The arm points back over the road (-perp times Side) and is capped at 2.2 m;
                    // the glow height still uses the road point's y.
                    AddPole(poles, heads, glows, sp, -perp * l.Side, roadHalf,
                        Mathf.Min(2.2f, width * 0.25f), p.y, true);
                }
            }

            // Shadows are off for all three parts, and a part without vertices creates no child.
            Part(root, "Masten", poles, poleMaterial, false);
            Part(root, "Leuchten", heads, headMaterial != null ? headMaterial : poleMaterial, false);
            Part(root, "Lichtkegel", glows, glowMaterial, false);
            return root;
        }

        /// <summary>Liegt der Punkt auf der Fahrbahn einer anderen Strasse?</summary>
        bool OnOtherRoad(Vector3 p, int own)
        {
            // Each lamp is tested against every other segment: a cheap flat-bounds check first,
            // then the exact distance, counting half the other road's width plus 0.8 m as on it.
            Vector3 flat = RoadCurve.Flat(p);
            foreach (var o in graph.Segments)
            {
                if (o.id == own) continue;
                var c = graph.CurveOf(o);
                float w = RoadGraph.Width(o);
                if (!c.FlatBounds(w).Contains(flat)) continue;
                c.ClosestT(flat, out float d);
                if (d < w * 0.5f + 0.8f) return true;
            }
            // Kreuzungen mit mehr als zwei Strassen bleiben frei
            foreach (var n in graph.Nodes)
                if (n.segments.Count > 2 && Vector3.Distance(n.position, flat) < 9f)
                    return true;
            return false;
        }

        /// <summary>Reihe zwischen from und to mit etwa „spacing" Metern Abstand.</summary>
        static void Row(List<Lamp> lamps, float from, float to, float spacing, int firstSide, int alternate)
        {
            float span = to - from;
            // At least one interval, and k runs 0..n so both ends get a lamp: span 80 and spacing
            // 30 give n = 3 and lamps at from, +26.67, +53.33, +80.
            int n = Mathf.Max(1, Mathf.RoundToInt(span / spacing));
            float step = span / n;
            int side = firstSide;
            for (int k = 0; k <= n; k++)
            {
                // A short span with one interval gets a single lamp in the middle instead: span 20
                // and spacing 30 give one lamp at from + 10.
                if (n == 1 && k == 1 && span < spacing * 0.75f) break;
                float d = (n == 1 && span < spacing * 0.75f) ? from + span * 0.5f : from + k * step;
                lamps.Add(new Lamp { Distance = d, Side = side });
                // Side 0 stays 0 when flipped, so only one-sided rows with differing alternate
                // zigzag.
                if (alternate != firstSide) side = -side;
            }
        }

        static float DistanceTable(RoadCurve curve, float length, out float[] ts, out float[] ds)
        {
            // Samples roughly every 2 m of length, with between 8 and 400 intervals; index 0 stays
            // at t 0 and distance 0.
            int n = Mathf.Clamp(Mathf.CeilToInt(length / 2f), 8, 400);
            ts = new float[n + 1];
            ds = new float[n + 1];
            Vector3 prev = curve.PointFlat(0f);
            for (int i = 1; i <= n; i++)
            {
                float t = (float)i / n;
                Vector3 p = curve.PointFlat(t);
                ts[i] = t;
                ds[i] = ds[i - 1] + Vector3.Distance(prev, p);
                prev = p;
            }
            // Chord sums are scaled so the last entry equals the segment's stored length, keeping
            // lamp distances in the same measure as trims and crosswalks.
            float scale = ds[n] > 0f ? length / ds[n] : 1f;
            for (int i = 0; i <= n; i++) ds[i] *= scale;
            return ds[n];
        }

        static float TAt(float distance, float[] ts, float[] ds)
        {
            // Linear search for the first sample at or past the distance, then interpolation
            // inside that interval; distances past the end give t 1, negative ones t 0.
            for (int i = 1; i < ds.Length; i++)
                if (ds[i] >= distance)
                    return Mathf.Lerp(ts[i - 1], ts[i], Mathf.InverseLerp(ds[i - 1], ds[i], distance));
            return 1f;
        }

        /// <summary>Mast (optional) mit einem Ausleger, Lampenkopf und Lichtkegel.</summary>
        static void AddPole(MeshData poles, MeshData heads, MeshData glows, Vector3 basePos,
                            Vector3 armDir, float height, float armLength, float roadY,
                            bool withPole = true)
        {
            // Flattening keeps the pole boxes upright and starts the arm level before the rise
            // added below.
            armDir.y = 0f;
            armDir.Normalize();
            var rot = Quaternion.LookRotation(armDir);

            // Fuss + zweistufiger Schaft
            if (withPole)
            {
                Box(poles, basePos + Vector3.up * 0.35f, rot, new Vector3(0.45f, 0.7f, 0.45f));
                Box(poles, basePos + Vector3.up * (height * 0.5f), rot, new Vector3(0.24f, height, 0.24f));
                Box(poles, basePos + Vector3.up * (height * 0.75f), rot, new Vector3(0.18f, height * 0.5f, 0.18f));
            }

            // Ausleger: leicht ansteigendes Rohr vom Mast bis zum Lampenkopf
            Vector3 armStart = basePos + Vector3.up * (height - 0.1f);
            // The arm rises 0.25 m over its length and ends where the head is hung.
            Vector3 armEnd = armStart + armDir * armLength + Vector3.up * 0.25f;
            Box(poles, (armStart + armEnd) * 0.5f, Quaternion.LookRotation(armEnd - armStart),
                new Vector3(0.13f, 0.13f, Vector3.Distance(armStart, armEnd)));

            // Lampenkopf + leuchtender Boden
            Vector3 head = armEnd + armDir * 0.25f + Vector3.up * 0.02f;
            // The housing joins the pole mesh; the 0.08 m box directly beneath it goes into heads
            // so only that underside carries the head material.
            Box(poles, head, rot, new Vector3(0.5f, 0.12f, 0.9f));
            Box(heads, armEnd + armDir * 0.25f - Vector3.up * 0.08f, rot, new Vector3(0.4f, 0.08f, 0.78f));

            // Lichtkegel-Plane unter dem Kopf (nur nachts sichtbar)
            Vector3 glowCenter = armEnd + armDir * 0.25f;
            // The quad is lifted 0.49 m above the higher of the ground and road height; e.g. road
            // at 10 m over ground at 9.5 m gives y 10.49.
            glowCenter.y = Mathf.Max(RoadCurve.Ground(glowCenter), roadY) + 0.3f + 0.15f + 0.04f;
            // Half-size is 1.05 times the pole height, e.g. 6.5 m gives a 13.65 m square.
            float e = height * 1.05f;
            int v = glows.V.Count;
            glows.V.Add(glowCenter + new Vector3(-e, 0f, -e));
            glows.V.Add(glowCenter + new Vector3(e, 0f, -e));
            glows.V.Add(glowCenter + new Vector3(e, 0f, e));
            glows.V.Add(glowCenter + new Vector3(-e, 0f, e));
            for (int k = 0; k < 4; k++) glows.N.Add(Vector3.up);
            glows.UV.Add(new Vector2(0f, 0f));
            glows.UV.Add(new Vector2(1f, 0f));
            glows.UV.Add(new Vector2(1f, 1f));
            glows.UV.Add(new Vector2(0f, 1f));
            // Order v, v+2, v+1 makes the quad's front face point up under Unity's clockwise
            // winding.
            glows.T.AddRange(new[] { v, v + 2, v + 1, v, v + 3, v + 2 });
        }

        struct Lamp { public float Distance; public int Side; } // Side: 0 = doppelter Ausleger, -1/1 = Gehweg

        class Built
        {
            public string Signature;
            public GameObject Root;
            public int Count;
        }

        /// <summary>
        /// Vertex, normal and UV lists are filled in step, one normal and one UV per vertex, so
        /// they keep the same length for Part.
        /// </summary>
        class MeshData
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<int> T = new List<int>();
        }

        /// <summary>
        /// Each face is built from its normal d and two in-plane axes scaled by half the size,
        /// giving four unshared vertices with a flat normal and 0..1 UVs, 24 vertices per box.
        /// </summary>
        static void Box(MeshData m, Vector3 center, Quaternion rot, Vector3 size)
        {
            Vector3 h = size * 0.5f;
            Vector3[] dirs = { Vector3.right, Vector3.left, Vector3.up, Vector3.down,
                               Vector3.forward, Vector3.back };
            foreach (var d in dirs)
            {
                // Top and bottom faces use right as the first axis because up would be parallel to
                // d and give a zero cross product.
                Vector3 u = Mathf.Abs(d.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 v = Vector3.Cross(d, u);
                int b = m.V.Count;
                Vector3 c = Vector3.Scale(d, h);
                Vector3 s1 = Vector3.Scale(u, h);
                Vector3 s2 = Vector3.Scale(v, h);
                m.V.Add(center + rot * (c - s1 - s2));
                m.V.Add(center + rot * (c + s1 - s2));
                m.V.Add(center + rot * (c + s1 + s2));
                m.V.Add(center + rot * (c - s1 + s2));
                Vector3 n = rot * d;
                for (int k = 0; k < 4; k++) m.N.Add(n);
                m.UV.Add(new Vector2(0f, 0f));
                m.UV.Add(new Vector2(1f, 0f));
                m.UV.Add(new Vector2(1f, 1f));
                m.UV.Add(new Vector2(0f, 1f));
                m.T.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
        }

        /// <summary>Entfernt eine Strasse samt ihrer prozedural erzeugten Meshes.</summary>
        static void DestroyRoot(GameObject go)
        {
            // Meshes created by Part are not destroyed with their GameObject, so they are
            // destroyed explicitly, including those under inactive children.
            foreach (var f in go.GetComponentsInChildren<MeshFilter>(true))
                if (f.sharedMesh != null) Destroy(f.sharedMesh);
            Destroy(go);
        }

        static void Part(GameObject parent, string name, MeshData data, Material mat, bool shadows)
        {
            if (data.V.Count == 0) return;
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            // 32-bit indices allow a part to hold more than 65535 vertices.
            var mesh = new Mesh { name = name, indexFormat = IndexFormat.UInt32 };
            mesh.SetVertices(data.V);
            mesh.SetNormals(data.N);
            mesh.SetUVs(0, data.UV);
            mesh.SetTriangles(data.T, 0);
            mesh.RecalculateBounds();
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = child.AddComponent<MeshRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = shadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            r.receiveShadows = shadows;
        }

        /// <summary>Weicher, runder Lichtpunkt (prozedural, kein Asset noetig).</summary>
        static Texture2D GlowTexture(int size)
        {
            // Clamp wrapping stops samples at a quad's edge from blending in the opposite side of
            // the texture.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = (x + 0.5f) / size * 2f - 1f;
                    float dy = (y + 0.5f) / size * 2f - 1f;
                    // Pixel centres map to -1..1, and alpha falls from 1 at the centre to 0 at the
                    // inscribed circle, leaving corners transparent; a pixel halfway out has d 0.5
                    // and alpha 0.5.
                    float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    float a = d * d * (3f - 2f * d);
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }
    }
}
