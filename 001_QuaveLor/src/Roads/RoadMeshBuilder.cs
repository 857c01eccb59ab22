/*
 * Turns road-graph segments and nodes into Unity meshes. Each segment gets a strip with kerbs,
 * side or bridge walls and a decoration child holding verges, median barrier, tram rails, trees,
 * pillars, crossings, stop lines, turn arrows and drains. Each junction gets a fan with sidewalk
 * corners, tram rails across it and traffic lights. BuildSegment samples the curve at most 2 m
 * apart between the trimmed ends and hands the same centre, side and edge arrays on to BuildDecor.
 * Junction rings are taken at the trimmed ends, so segment and junction surfaces meet. All
 * builders share one static arc-length table and lazily created static materials, and each rebuild
 * first removes the generated children from the previous build.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuaveLor.Roads
{
    /// <summary>Baut die Fahrbahn- und Kreuzungs-Meshes aus den Kurven.</summary>
    public static class RoadMeshBuilder
    {
        /// <summary>
        /// Height of the driving surface above the curve points. Markings sit at 0.32 to 0.325,
        /// just 2 to 2.5 cm above it, and the junction centre and corner arms use the same lift, so
        /// segment and junction surfaces meet at one level.
        /// </summary>
        private const float SurfaceLift = 0.3f;
        /// <summary>
        /// Height of one kerb step. Sidewalks, footpath segments and path junction nodes are raised
        /// by this amount, and CornerMesh repeats the same 0.15 locally.
        /// </summary>
        public const float CurbHeight = 0.15f;
        /// <summary>
        /// Width of the sloped verge beside a ground-level road; on bridges it is the fixed depth
        /// of the side wall below the surface edge.
        /// </summary>
        private const float VergeWidth = 1.1f;
        /// <summary>
        /// Scratch arc-length table shared by every builder here; its last entry is used as the
        /// curve length. Each method rebuilds it for its own curve before reading it, except
        /// BuildDrains, which reads the table that BuildTurnArrows has just built for the same
        /// curve, so that call order must stay. The list is static, so two builds running at once
        /// would overwrite each other's table.
        /// </summary>
        private static readonly List<float> arcTable = new();

        /// <summary>
        /// Builds a segment that belongs to the graph, taking its curve from the graph. With
        /// preview set, the segment gets only the preview material and no collider or decoration.
        /// </summary>
        public static void BuildSegment(RoadGraph graph, RoadSegment s, GameObject go,
                                        bool preview, Material previewMaterial = null)
        {
            BuildSegment(graph, s, graph.CurveOf(s), go, preview, previewMaterial);
        }

        // Vorschau ohne Netz für eine noch nicht gebaute Strecke.
        public static void BuildPreview(RoadCurve curve, RoadTypeDefinition type, GameObject go,
                                        Material material)
        {
            // Uses a throwaway segment with id -1 and no graph. This works because preview mode
            // skips every access to graph: the merge query is guarded by the preview flag, and the
            // method returns before the material assignment.
            BuildSegment(null, new RoadSegment { id = -1, type = type }, curve, go, true, material);
        }

        /// <summary>
        /// Samples the curve between the trimmed ends and turns each sample into a cross-section.
        /// It writes the surface into submesh 0 and the side walls into submesh 1 of the
        /// GameObject's mesh, reusing an attached mesh if there is one.
        /// </summary>
        private static void BuildSegment(RoadGraph graph, RoadSegment s, RoadCurve curve, GameObject go,
                                         bool preview, Material previewMaterial)
        {
            float width = RoadGraph.Width(s);
            curve.BuildArcTable(arcTable, 64);

            float len = arcTable[^1];
            // Trims are clamped so that at least the middle 10% of the curve remains. For length
            // 100 with trimA 8 and trimB 10, d0 = 8 and d1 = 90; for length 20 with both trims at
            // 15, d0 = min(15, 9) = 9 and d1 = max(5, 11) = 11.
            float d0 = Mathf.Min(s.trimA, len * 0.45f);
            float d1 = Mathf.Max(len - s.trimB, len * 0.55f);
            bool elevated = curve.IsElevated;

            // Tiefe der Seitenwand: auf Brücken fest, am Boden mindestens bis ins Gelände.
            float vergeDepth = elevated ? VergeWidth : 0.4f;
            // Distance in metres over which the surface texture repeats along the road; each
            // sample's v is its distance divided by this value.
            float textureLength = s.type != null ? s.type.textureLength : 12f;
            // Footpath segments get the kerb lift on their centre line, so they sit at sidewalk
            // level like path junction nodes.
            bool footpath = RoadGraph.IsFootpath(s);

            // One sample roughly every 2 m, with at least two samples. For d1 - d0 = 82 this gives
            // ceil(41) + 1 = 42 samples spaced exactly 2 m apart; a span that is not a multiple of
            // 2 gets slightly tighter spacing.
            int steps = Mathf.Max(2, Mathf.CeilToInt((d1 - d0) / 2f) + 1);
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            var submeshTris = new List<int>();
            var centers = new Vector3[steps];
            var rights = new Vector3[steps];
            var dists = new float[steps];
            var widths = new float[steps];
            bool merging = false;
            for (int i = 0; i < steps; i++)
            {
                // Samples are spaced evenly in arc length, not in curve parameter; TAtDistance
                // converts each distance back into t using the table.
                float d = Mathf.Lerp(d0, d1, i / (float)(steps - 1));
                float t = RoadCurve.TAtDistance(arcTable, d);
                centers[i] = curve.Point(t) + Vector3.up * (SurfaceLift + (footpath ? CurbHeight : 0f));
                // Horizontal right-hand direction. In Unity's left-handed axes, up × forward
                // points to the right of travel; for example, forward +z gives +x.
                rights[i] = Vector3.Cross(Vector3.up, curve.TangentFlat(t)).normalized;
                dists[i] = d;
                // widths holds the full width; the edges below take half of it.
                widths[i] = width;

                // Beim Zusammenführen zweier Strecken gibt der Graph Mittelpunkt und Breite vor.
                if (!preview && graph.MergeShape(s, d, centers[i], out Vector3 newCenter,
                                                 out float scale, out Vector3 foldDir))
                {
                    // When the graph reports a merge at this distance, its centre replaces the
                    // curve point and the width is scaled, but never below 5 cm, so the
                    // cross-section keeps a nonzero width. The preview test ahead of the call must
                    // stay first, since preview builds have no graph.
                    centers[i] = newCenter;
                    widths[i] = Mathf.Max(0.05f, width * scale);
                    merging = true;
                }
            }
            // Merged centres no longer follow the curve tangent, so the side direction is
            // recomputed from the neighbouring centres. Interior samples use central differences
            // and the two ends use one-sided differences. A horizontal step below 1 cm (squared
            // 0.0001) keeps the curve's direction instead of normalising a near-zero vector.
            if (merging)
            {
                for (int i = 0; i < steps; i++)
                {
                    Vector3 run = centers[Mathf.Max(0, i - 1)];
                    Vector3 ahead = centers[Mathf.Min(steps - 1, i + 1)];
                    Vector3 across = RoadCurve.Flat(ahead - run);
                    if (across.sqrMagnitude > 0.0001f) rights[i] = Vector3.Cross(Vector3.up, across.normalized);
                }
            }

            // edges holds the left boundary of the roadway for each sample, and edges2 the right
            // boundary.
            var edges = new Vector3[steps];
            var edges2 = new Vector3[steps];
            for (int i = 0; i < steps; i++)
            {
                edges[i] = centers[i] - rights[i] * widths[i] * 0.5f;
                edges2[i] = centers[i] + rights[i] * widths[i] * 0.5f;

                // Eine Kante, die in engen Kurven nicht mehr vorwärts läuft, bleibt am vorigen
                // Punkt stehen.
                if (i == 0) continue;
                // Inside a tight bend the inner edge can move backwards while the centre moves
                // forward, which would fold the strip. An edge that advances less than 2 cm along
                // the centre's horizontal direction is pinned to the previous edge's x and z and
                // keeps its own height. Samples whose centre barely moves (squared step below
                // 1e-6) are not checked.
                Vector3 advance = centers[i] - centers[i - 1];
                advance.y = 0f;
                if (advance.sqrMagnitude < 1e-6f) continue;
                advance.Normalize();
                if (Vector3.Dot(edges[i] - edges[i - 1], advance) < 0.02f)
                    edges[i] = new Vector3(edges[i - 1].x, edges[i].y, edges[i - 1].z);
                if (Vector3.Dot(edges2[i] - edges2[i - 1], advance) < 0.02f)
                    edges2[i] = new Vector3(edges2[i - 1].x, edges2[i].y, edges2[i - 1].z);
            }

            float sidewalk = s.type != null ? s.type.sidewalkWidth : 0f;
            // Kerbs need a sidewalk of at least 0.5 m on a typed, non-highway segment, and are not
            // built in merging sections, whose width changes along the road.
            bool curbed = sidewalk >= 0.5f && !merging && s.type != null && !s.type.isHighway;
            // lift raises the wall tops, and in BuildDecor the start of the verge, to sidewalk
            // level so they meet the kerbed surface.
            float lift = curbed ? CurbHeight : 0f;

            if (curbed)
            {
                // Bordstein: die Gehwege liegen um die Bordsteinhöhe über der Fahrbahn. Zehn
                // Punkte je Querschnitt ergeben fünf Streifen: Gehweg, Kante, Fahrbahn, Kante, Gehweg.
                float inner = sidewalk / width;
                // inner is the U coordinate where sidewalk meets kerb. For example, a 2 m sidewalk
                // on a 10 m road gives 0.2, so U runs 0 to 0.2 over one sidewalk and 0.8 to 1 over
                // the other.
                for (int i = 0; i < steps; i++)
                {
                    // face spans the local cross-section; if the two edges have collapsed onto
                    // each other, the side direction is used instead.
                    Vector3 face = edges2[i] - edges[i];
                    float local = face.magnitude;
                    Vector3 dir = local > 0.0001f ? face / local : rights[i];
                    // kerb is the sidewalk width, capped at 45% of the local width so the two
                    // sidewalks cannot overlap. A 2 m sidewalk stays 2 m on a 10 m section and
                    // becomes 1.35 m where the section is pinched to 3 m. widths equals width
                    // here, because curbed excludes merging.
                    float kerb = Mathf.Min(sidewalk * widths[i] / width, local * 0.45f);

                    Vector3 up = Vector3.up * lift;
                    Vector3 kerbA = edges[i];
                    Vector3 kerbB = edges[i] + dir * kerb;
                    Vector3 kerbC = edges2[i] - dir * kerb;
                    Vector3 kerbD = edges2[i];
                    float v = dists[i] / textureLength;
                    // Each strip gets its own pair of vertices: B+up, B, C and C+up are each
                    // listed twice. This gives the kerb corners separate normals instead of
                    // normals averaged across the step.
                    Vector3[] ring = { kerbA + up, kerbB + up, kerbB + up, kerbB, kerbB, kerbC,
                                       kerbC, kerbC + up, kerbC + up, kerbD + up };
                    // The vertical kerb faces reuse the sidewalk-boundary U, so they sample a
                    // single texture column.
                    float[] ringU = { 0f, inner, inner, inner, inner, 1f - inner, 1f - inner,
                                      1f - inner, 1f - inner, 1f };
                    for (int k = 0; k < ring.Length; k++)
                    {
                        verts.Add(ring[k]);
                        uvs.Add(new Vector2(ringU[k], v));
                    }
                }
                for (int i = 0; i < steps - 1; i++)
                {
                    for (int k = 0; k < 5; k++)
                    {
                        // p = i*10 + k*2 is the first vertex of strip k in section i, q is its
                        // partner, and r and s1 are the same pair in the next section, 10 vertices
                        // later. For example, strip 2 of section 3 uses 26, 27, 36 and 37.
                        int p = i * 10 + k * 2, q = p + 1, r = p + 10, s1 = q + 10;
                        tris.Add(p); tris.Add(r); tris.Add(s1);
                        tris.Add(p); tris.Add(s1); tris.Add(q);
                    }
                }
            }
            else
            {
                // Without kerbs each section is just its two edges, with U 0 on the left and 1 on
                // the right.
                for (int i = 0; i < steps; i++)
                {
                    verts.Add(edges[i]);
                    verts.Add(edges2[i]);
                    float v = dists[i] / textureLength;
                    uvs.Add(new Vector2(0, v));
                    uvs.Add(new Vector2(1, v));
                }
                for (int i = 0; i < steps - 1; i++)
                {
                    // Quad between sections i and i+1: a and b are the left and right vertices of
                    // section i, c and dd those of section i+1. For example, i = 5 gives 10, 11,
                    // 12 and 13.
                    int a = i * 2, b = a + 1, c = a + 2, dd = a + 3;
                    tris.Add(a); tris.Add(c); tris.Add(dd);
                    tris.Add(a); tris.Add(dd); tris.Add(b);
                }
            }
            // Wall vertices follow the surface vertices in the same list; this count offsets every
            // wall index.
            int topVertexCount = verts.Count;
            for (int i = 0; i < steps; i++)
            {
                // Four vertices per sample: left top, left bottom, right top, right bottom. Wall U
                // follows distance and repeats every 4 m, and V runs from 1 at the top to 0 at the
                // bottom.
                Vector3 toe = edges[i] + Vector3.up * lift;
                Vector3 toe2 = edges2[i] + Vector3.up * lift;
                float v = dists[i] / 4f;
                // On the ground the wall reaches at least 0.4 m down, or further so that its foot
                // ends below the terrain. A top at 10.45 over ground at 10 gives max(0.4, 0.45 +
                // 0.3) = 0.75.
                float depthL = elevated ? vergeDepth
                                        : Mathf.Max(vergeDepth, toe.y - RoadCurve.Ground(toe) + SurfaceLift);
                float depthR = elevated ? vergeDepth
                                        : Mathf.Max(vergeDepth, toe2.y - RoadCurve.Ground(toe2) + SurfaceLift);
                verts.Add(toe);
                verts.Add(toe - Vector3.up * depthL);
                verts.Add(toe2);
                verts.Add(toe2 - Vector3.up * depthR);
                uvs.Add(new Vector2(v, 1));
                uvs.Add(new Vector2(v, 0));
                uvs.Add(new Vector2(v, 1));
                uvs.Add(new Vector2(v, 0));
            }

            for (int i = 0; i < steps - 1; i++)
            {
                // a is the four-vertex group for sample i and a1 the group for sample i+1. The
                // first two quads are the left and right walls, written in mirrored vertex order.
                int a = topVertexCount + i * 4, a1 = a + 4;
                int l = a, l1 = a + 1, r = a + 2, r1 = a + 3;
                int lu = a1, lu1 = a1 + 1, ru = a1 + 2, ru1 = a1 + 3;
                submeshTris.Add(lu1); submeshTris.Add(lu); submeshTris.Add(l);
                submeshTris.Add(lu1); submeshTris.Add(l); submeshTris.Add(l1);
                submeshTris.Add(r1); submeshTris.Add(r); submeshTris.Add(ru);
                submeshTris.Add(r1); submeshTris.Add(ru); submeshTris.Add(ru1);
                // Only bridges get a closed underside between the two wall bottoms; on the ground
                // the walls end in the terrain.
                if (!elevated) continue;
                submeshTris.Add(l1); submeshTris.Add(ru1); submeshTris.Add(lu1);
                submeshTris.Add(l1); submeshTris.Add(r1); submeshTris.Add(ru1);
            }

            // Reuses the mesh already on the MeshFilter, so repeated rebuilds do not allocate a
            // new Mesh; Clear drops the old vertices and triangles. mf stays null when there was
            // no MeshFilter, and the assignment below relies on that.
            Mesh mesh = go.TryGetComponent(out MeshFilter mf) && mf.sharedMesh != null ? mf.sharedMesh : new Mesh { name = "Strasse" };
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            // Two submeshes: the roadway triangles use the first material, and the walls and the
            // bridge underside use the second.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(tris, 0);
            mesh.SetTriangles(submeshTris, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            if (mf == null) mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;

            if (!go.TryGetComponent(out MeshRenderer mr)) mr = go.AddComponent<MeshRenderer>();
            // Preview builds stop here: both submeshes get the preview material and cast no
            // shadows, and no collider or decoration is made.
            if (preview)
            {
                mr.sharedMaterials = new[] { previewMaterial, previewMaterial };
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return;
            }

            // Typed segments use their road surface and untyped ones fall back to the junction
            // surface; the walls use concrete.
            mr.sharedMaterials = new[] { s.type != null ? s.type.surface : graph.junctionSurface, graph.concrete };

            if (!go.TryGetComponent(out MeshCollider col)) col = go.AddComponent<MeshCollider>();
            // Setting the collider's mesh to null first makes it pick up the changed geometry when
            // the same Mesh object is assigned again.
            col.sharedMesh = null;
            col.sharedMesh = mesh;
            // BuildDecor receives the sampled arrays, so the decoration follows the same
            // cross-sections, including merged centres and pinned edges.
            BuildDecor(graph, s, go.transform, centers, rights, dists, width, curve, elevated, vergeDepth,
                       edges, edges2, lift);
        }

        // Alles, was an der Fahrbahn hängt: Bankett, Mittelleitplanke, Gleise, Baumreihe,
        // Pfeiler, Zebrastreifen und Fahrbahnpfeile. Der alte Stand wird zuvor entfernt.
        private static void BuildDecor(RoadGraph graph, RoadSegment s, Transform parent, Vector3[] centers,
                                       Vector3[] rights, float[] dists, float width, RoadCurve curve,
                                       bool elevated, float depth,
                                       Vector3[] lefts, Vector3[] rightsEdge, float curbH)
        {
            // The previous decoration child is removed first. Its generated meshes are destroyed
            // separately, because destroying a GameObject does not free the Mesh objects it
            // referenced.
            Transform old = parent.Find("Ausstattung");
            if (old != null) DestroyOwnMeshes(old);
            if (old != null) Object.DestroyImmediate(old.gameObject);
            // Fresh container for all decoration. It copies the segment's hideFlags, so it is
            // hidden or left unsaved exactly like its parent.
            var frame = new GameObject("Ausstattung").transform;
            frame.SetParent(parent, false);
            frame.gameObject.hideFlags = parent.gameObject.hideFlags;

            // Befestigter Rand: ein Bankett an jeder Fahrbahnkante, das ins Gelände abfällt.
            // Die Kante wurde schon auf den Bordstein gehoben, das Bankett beginnt also dort,
            // wo der Bordstein aufhört.
            if (!elevated && graph.verge != null)
            {
                var verts = new List<Vector3>();
                var uvs = new List<Vector2>();
                var tris = new List<int>();
                // side -1 builds the verge on the left edge with outward = -rights, and side +1
                // builds it on the right edge. Footpaths get a 0.5 m verge and roads get
                // VergeWidth.
                for (int side = -1; side <= 1; side += 2)
                {
                    var edges = new Vector3[centers.Length];
                    var outward = new Vector3[centers.Length];
                    for (int i = 0; i < centers.Length; i++)
                    {
                        edges[i] = (side < 0 ? lefts[i] : rightsEdge[i]) + Vector3.up * curbH;
                        outward[i] = rights[i] * side;
                    }

                    VergeStrip(verts, uvs, tris, edges, outward, dists, RoadGraph.IsFootpath(s) ? 0.5f : VergeWidth);
                }
                // Both verges go into one mesh; VergeMesh creates nothing if no triangles were
                // added.
                VergeMesh(frame, "Bankett", verts, uvs, tris, graph.verge);
            }

            if (s.type != null && s.type.medianBarrier)
                BuildBarrier(frame, centers, rights, graph.concrete);

            // Straßenbahn: Gleise und Oberleitung im Mittelstreifen.
            if (s.type != null && s.type.tramMedian) BuildTramTrack(graph, frame, centers, rights);

            if (s.type != null && s.type.medianTrees && graph.bark != null)
            {
                // Seeded with the segment id, so every rebuild passes the same random sequence to
                // the tree builder.
                var rng = new System.Random(s.id);
                for (int i = 0; i < centers.Length; i++)
                {
                    // A tree is placed at each sample whose distance modulo 12 is at most 2: 25 m
                    // (remainder 1) gets one and 27 m (remainder 3) does not. Samples within 4 m
                    // of either end are skipped.
                    if (Mathf.Repeat(dists[i], 12f) > 2f) continue;
                    if (dists[i] - dists[0] < 4f || dists[^1] - dists[i] < 4f) continue;
                    QuaveLor.Building.TreeBuilder.Create(frame, centers[i], 0.55f,
                                                         graph.bark, graph.leaves, rng);
                }
            }

            if (elevated)
            {
                // Starting at -100 lets the first sample with enough clearance get a pillar.
                // Pillars need at least 2.5 m between the wall bottom and the ground, and stand at
                // least 20 m apart along the road.
                float lastPillar = -100f;
                for (int i = 0; i < centers.Length; i++)
                {
                    float ground = RoadCurve.Ground(centers[i]);
                    // top is the underside of the bridge wall, since depth is the wall depth
                    // passed in.
                    float top = centers[i].y - depth;
                    if (top - ground < 2.5f || dists[i] - lastPillar < 20f) continue;
                    lastPillar = dists[i];
                    // Unity's cylinder primitive is 2 units tall and 1 unit wide, so a y scale of
                    // height/2, centred at ground + height/2, spans exactly from ground to top.
                    // The diameter is 15% of the road width and at most 2 m; a 10 m road gives 1.5
                    // m.
                    var pillar = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    pillar.name = "Pfeiler";
                    pillar.transform.SetParent(frame, false);
                    float height = top - ground;
                    pillar.transform.position = new Vector3(centers[i].x, ground + height * 0.5f, centers[i].z);
                    pillar.transform.localScale = new Vector3(Mathf.Min(2f, width * 0.15f), height * 0.5f,
                                                              Mathf.Min(2f, width * 0.15f));
                    pillar.GetComponent<Renderer>().sharedMaterial = graph.concrete;
                }
            }

            // Crossings and arrows come last. Both rebuild arcTable, and BuildTurnArrows also
            // creates the drains.
            BuildCrosswalks(graph, s, frame, curve, width);
            BuildTurnArrows(graph, s, frame, curve);
        }

        // Names of the meshes this builder creates itself; primitives and tree meshes may be shared.
        private static readonly string[] OwnMeshNames =
            { "Bankett", "Leitplanke", "Gleise", "Oberleitung", "Richtungspfeile", "Gullys",
              "Zebrastreifen", "Schienen", "Gehwegecke" };

        /// <summary>
        /// Searches the whole subtree, inactive objects included, and destroys only meshes whose
        /// name is in OwnMeshNames; any other mesh, such as the cylinder primitive's, is left
        /// untouched. Destroy is used in play mode and DestroyImmediate in the editor, where the
        /// deferred Destroy is not allowed.
        /// </summary>
        private static void DestroyOwnMeshes(Transform root)
        {
            foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh m = f.sharedMesh;
                if (m == null || System.Array.IndexOf(OwnMeshNames, m.name) < 0) continue;
                if (Application.isPlaying) Object.Destroy(m);
                else Object.DestroyImmediate(m);
            }
        }

        // Ein Bankett entlang einer Kante: vom Rand der Fahrbahn schräg hinab ins Gelände.
        private static void VergeStrip(List<Vector3> verts, List<Vector2> uvs, List<int> tris,
                                       Vector3[] edges, Vector3[] outward, float[] dists,
                                       float width = 1.1f)
        {
            // Appends to shared lists, so indices start at the current vertex count and several
            // strips can share one mesh.
            int baseIndex = verts.Count;
            for (int i = 0; i < edges.Length; i++)
            {
                // Die ersten Zentimeter liegen unter dem Bordstein-Absatz, nur die äußere
                // Kante sitzt frei.
                Vector3 inner = edges[i] - outward[i] * 0.03f - Vector3.up * 0.004f;
                // The outer point lies width metres outward and 4 cm below the terrain at that
                // spot, so the verge slope ends under the ground surface.
                Vector3 outer = edges[i] + outward[i] * width;
                outer.y = RoadCurve.Ground(outer) - 0.04f;
                verts.Add(inner);
                verts.Add(outer);
                uvs.Add(new Vector2(0, dists[i] / 4f));
                uvs.Add(new Vector2(1, dists[i] / 4f));
            }
            for (int i = 0; i < edges.Length - 1; i++)
            {
                int j = baseIndex + i * 2;
                // j and j+1 are this sample's inner and outer vertices, and j+2 and j+3 the next
                // sample's. AddQuad picks the winding that faces up, which is needed because the
                // left strip's outward direction mirrors the right one.
                AddQuad(tris, verts, j, j + 1, j + 3, j + 2, Vector3.up);
            }
        }

        private static void VergeMesh(Transform parent, string name, List<Vector3> verts,
                                      List<Vector2> uvs, List<int> tris, Material material)
        {
            // Empty triangle lists produce no child, for example a verge built from a single
            // sample.
            if (tris.Count == 0) return;
            var mesh = new Mesh { name = name };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.hideFlags = parent.gameObject.hideFlags;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Shared by every segment once created. It is copied from the zebra material of the graph
        /// that first needed it, and later graphs reuse that copy.
        /// </summary>
        private static Material arrowMaterial;

        // Die Richtungspfeile sind auf den Asphalt gemalt, ihr Material wird einmal geteilt.
        private static void BuildTurnArrows(RoadGraph graph, RoadSegment s, Transform parent,
                                            RoadCurve curve)
        {
            // Highways, untyped segments and graphs without a zebra material get no markings, and,
            // since the return comes before the call, no drains either.
            if (s.type == null || s.type.isHighway || graph.zebra == null) return;
            if (arrowMaterial == null)
            {
                // A copy of the zebra material with its textures removed and a flat off-white
                // colour. The colour is set through _BaseColor for shaders that have it, and also
                // through Material.color.
                arrowMaterial = new Material(graph.zebra) { name = "Fahrbahnpfeil" };
                if (arrowMaterial.HasProperty("_BaseMap")) arrowMaterial.SetTexture("_BaseMap", null);
                if (arrowMaterial.HasProperty("_MainTex")) arrowMaterial.SetTexture("_MainTex", null);
                if (arrowMaterial.HasProperty("_BaseColor"))
                    arrowMaterial.SetColor("_BaseColor", new Color(0.88f, 0.88f, 0.86f));
                arrowMaterial.color = new Color(0.88f, 0.88f, 0.86f);
            }

            var verts = new List<Vector3>();
            var tris = new List<int>();
            curve.BuildArcTable(arcTable, 64);
            // Roadway between the sidewalks; for example, a 12 m road with 2 m sidewalks gives 8
            // m.
            float drivingWidth = s.type.width - s.type.sidewalkWidth * 2f;

            // end 0 handles the node at a and end 1 the node at b. In both cases the forward
            // vectors below point along the road toward that node, so right is the right-hand side
            // for traffic arriving there.
            for (int end = 0; end < 2; end++)
            {
                bool isEndB = end == 1;
                int nodeId = isEndB ? s.b : s.a;
                RoadNode node = graph.Node(nodeId);
                // Only ends at junctions with at least three car segments that are not roundabouts
                // get markings, and the segment must extend at least 6 m beyond that end's trim.
                if (node == null || graph.CarSegments(node) < 3 || graph.IsRoundaboutNode(node)) continue;
                float trim = isEndB ? s.trimB : s.trimA;
                if (s.length < trim + 6f) continue;

                // Gestrichelte Querlinie direkt an der Einmündung.
                float tm = RoadCurve.TAtDistance(arcTable, isEndB ? s.length - trim - 0.15f : trim + 0.15f);
                Vector3 fwdM = isEndB ? curve.TangentFlat(tm) : -curve.TangentFlat(tm);
                Vector3 rightM = Vector3.Cross(Vector3.up, fwdM).normalized;
                Vector3 cm = curve.Point(tm) + Vector3.up * 0.325f;
                // Dashes are 0.5 m long, start every 1 m from -centerY toward centerY, and are
                // 0.16 m deep. For a driving width of 8, centerY = 3.8 and dashes start at -3.8,
                // -2.8, ..., 3.2; the last one is cut to end at 3.7.
                float centerY = drivingWidth * 0.5f - 0.2f;
                for (float along = -centerY; along < centerY - 0.1f; along += 1f)
                {
                    float segEnd = Mathf.Min(centerY, along + 0.5f);
                    Rect(verts, tris,
                         cm + rightM * along - fwdM * 0.08f,
                         cm + rightM * segEnd - fwdM * 0.08f,
                         cm + rightM * segEnd + fwdM * 0.08f,
                         cm + rightM * along + fwdM * 0.08f);
                }

                // One-way traffic runs from a to b, so the a end only gets the dashed line; the
                // stop line and arrows are only for the arriving end b.
                if (s.type.oneWay && !isEndB) continue;
                // The stop line is centred 3.9 m before the trim and is 0.5 m deep.
                float d = isEndB ? s.length - trim - 3.9f : trim + 3.9f;
                float t = RoadCurve.TAtDistance(arcTable, d);
                Vector3 fwd = isEndB ? curve.TangentFlat(t) : -curve.TangentFlat(t);
                Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
                Vector3 center = curve.Point(t) + Vector3.up * 0.325f;

                // Haltelinie: auf Einbahnstraßen über die ganze Fahrbahn, sonst von der Mitte
                // bis zum eigenen Rand; mit Straßenbahn erst neben dem Gleis.
                float lineNear = s.type.oneWay ? -drivingWidth * 0.5f : 0.1f;
                // On two-way roads the stop line runs from 0.1 m right of the centre to 0.3 m
                // short of the right roadway edge. With a tram it starts 1.55 m left of the lane
                // centre from TramLane instead; width 16 with 2.5 m sidewalks gives TramLane 3.75
                // and a start at 2.2 m.
                float lineFar = drivingWidth * 0.5f - SurfaceLift;
                if (s.type.tramMedian) lineNear = TramLane(s.type) - 1.55f;
                Rect(verts, tris,
                     center + right * lineNear - fwd * 0.25f,
                     center + right * lineFar - fwd * 0.25f,
                     center + right * lineFar + fwd * 0.25f,
                     center + right * lineNear + fwd * 0.25f);

                // Pfeile nur auf ausreichend langen Stücken; auf kurzen würden sie sich mit
                // der Haltelinie überlappen.
                if (s.length < trim + 16f) continue;
                // feed is the travel direction where the segment reaches the node, taken at the
                // very end of the curve rather than at the marking.
                Vector3 feed = isEndB ? curve.TangentFlat(1f) : -curve.TangentFlat(0f);
                bool continues = false, leftAvail = false, rightAvail = false;
                // Classifies every other exit. Footpaths, and one-way segments that do not start
                // at this node, are ignored. SignedAngle about up is positive for right turns:
                // beyond 150° counts as turning back and is ignored, below -35° is left, above 35°
                // is right, and anything in between is straight on. An exit at +90° sets
                // rightAvail.
                foreach (int seg in node.segments)
                {
                    if (seg == s.id) continue;
                    RoadSegment other = graph.Segment(seg);
                    if (other == null || RoadGraph.IsFootpath(other)) continue;
                    if (other.type != null && other.type.oneWay && other.a != nodeId) continue;
                    float ang = Vector3.SignedAngle(feed, graph.OutDirection(other, nodeId), Vector3.up);
                    if (Mathf.Abs(ang) > 150f) continue;
                    if (ang < -35f) leftAvail = true;
                    else if (ang > 35f) rightAvail = true;
                    else continues = true;
                }
                // No reachable exit means no arrow at this end.
                if (!continues && !leftAvail && !rightAvail) continue;

                // Arrows are centred 10 m before the trim.
                float dp = isEndB ? s.length - trim - 10f : trim + 10f;
                float tp = RoadCurve.TAtDistance(arcTable, dp);
                Vector3 fwdP = isEndB ? curve.TangentFlat(tp) : -curve.TangentFlat(tp);
                Vector3 rightP = Vector3.Cross(Vector3.up, fwdP).normalized;
                Vector3 cp = curve.Point(tp) + Vector3.up * 0.325f;
                if (s.type.oneWay)
                {
                    // One-way roads get a single arrow on the centre line showing every available
                    // direction, with a half lane of at most 1.6 m.
                    Arrow(verts, tris, cp, fwdP, rightP, continues, leftAvail, rightAvail,
                          Mathf.Min(1.6f, drivingWidth * 0.5f));
                }
                else if (s.type.tramMedian)
                {
                    // Tram roads get one arrow in the car lane on the right of the track, showing
                    // every available direction.
                    Arrow(verts, tris, cp + rightP * TramLane(s.type), fwdP, rightP,
                          continues, leftAvail, rightAvail, 1.6f);
                }
                else if (drivingWidth > 9f)
                {
                    // Auf breiten Fahrbahnen zwei Spuren: außen geradeaus oder rechts, innen links.
                    Arrow(verts, tris, cp + rightP * drivingWidth * 0.375f, fwdP, rightP,
                          continues || !rightAvail, false, rightAvail, drivingWidth * 0.125f);
                    // On wide roads the two lanes are centred at 0.375 and 0.125 of the driving
                    // width right of the centre, each a quarter wide; for 10 m that is 3.75 m and
                    // 1.25 m with a half lane of 1.25. The outer arrow shows straight whenever
                    // there is no right turn, and the inner one whenever there is no left turn, so
                    // neither arrow is left without a direction.
                    Arrow(verts, tris, cp + rightP * drivingWidth * 0.125f, fwdP, rightP,
                          !leftAvail, leftAvail, false, drivingWidth * 0.125f);
                }
                else
                {
                    // Regelquerschnitt: ein Pfeil je Richtung, bei Bedarf auch beide auf einem.
                    Arrow(verts, tris, cp + rightP * Mathf.Max(1.2f, drivingWidth * 0.25f), fwdP, rightP,
                          continues, leftAvail, rightAvail, drivingWidth * 0.25f);
                }
            }

            // Drains depend on arrowMaterial and on the arcTable built above, so this call must
            // stay after both.
            BuildDrains(s, parent, curve, drivingWidth);

            // Markings from both ends form one mesh; if neither end qualified, nothing is created.
            if (tris.Count == 0) return;
            var mesh = new Mesh { name = "Richtungspfeile" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            var go = new GameObject("Richtungspfeile");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = arrowMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        /// <summary>
        /// Created once as a copy of arrowMaterial. BuildDrains is only reached from
        /// BuildTurnArrows after that material exists.
        /// </summary>
        private static Material drainMaterial;

        // Gullys im Rinnstein alle 20 Meter an beiden Fahrbahnrändern, mit einem einmal
        // geteilten Gußeisen-Material.
        private static void BuildDrains(RoadSegment s, Transform parent, RoadCurve curve, float driving)
        {
            // Only roads with sidewalks of at least 0.5 m and a length of at least 12 m get
            // drains.
            if (s.type == null || s.type.sidewalkWidth < 0.5f || s.length < 12f) return;
            if (drainMaterial == null)
            {
                drainMaterial = new Material(arrowMaterial) { name = "Gully" };
                Color cast = new(0.09f, 0.09f, 0.1f);
                if (drainMaterial.HasProperty("_BaseColor")) drainMaterial.SetColor("_BaseColor", cast);
                if (drainMaterial.HasProperty("_Smoothness")) drainMaterial.SetFloat("_Smoothness", 0.45f);
                if (drainMaterial.HasProperty("_Metallic")) drainMaterial.SetFloat("_Metallic", 0.6f);
                drainMaterial.color = cast;
            }

            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Drains start 6 m past trimA and repeat every 20 m while at least 6 m remain before
            // trimB. For length 60 with both trims at 5, the distances are 11 and 31; 51 is past
            // the limit of 49.
            for (float d = s.trimA + 6f; d <= s.length - s.trimB - 6f; d += 20f)
            {
                float t = RoadCurve.TAtDistance(arcTable, d);
                Vector3 fwd = curve.TangentFlat(t).normalized;
                Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
                Vector3 c = curve.Point(t) + Vector3.up * 0.32f;
                for (int side = -1; side <= 1; side += 2)
                {
                    // 18 cm vom Fahrbahnrand, 34 auf 54 cm groß.
                    Vector3 p = c + right * (side * (driving * 0.5f - 0.18f));
                    Vector3 sx = right * 0.17f, fz = fwd * 0.27f;
                    Rect(verts, tris, p - sx - fz, p + sx - fz, p + sx + fz, p - sx + fz);
                }
            }
            if (tris.Count == 0) return;

            var mesh = new Mesh { name = "Gullys" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            var go = new GameObject("Gullys");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            Renderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = drainMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Ein Fahrbahnpfeil: Schaft, Spitze und je nach Lage Links- oder Rechtsarm. Auf
        // schmalen Spuren wird er seitlich gestaucht.
        private static void Arrow(List<Vector3> verts, List<int> tris, Vector3 c, Vector3 fwd,
                                  Vector3 right, bool straight, bool left, bool turnRight,
                                  float halfLane)
        {
            // sx scales the arrow's local x so that the arm tips at x = ±1.5 reach 85% of
            // halfLane, capped at 1.4. A half lane of 2 gives sx ≈ 1.133 and tips 1.7 m from the
            // centre.
            float sx = Mathf.Min(1.4f, halfLane * 0.85f / 1.5f);
            // Maps arrow coordinates to world space: x runs across, scaled by sx; y runs along the
            // lane from 0 to 3.2, stretched by 1.4 and shifted so that y = 1.6 lands on c. The
            // result is a 4.48 m arrow centred on its point.
            Vector3 P(float x, float y)
            {
                return c + right * (x * sx) + fwd * ((y - 1.6f) * 1.4f);
            }
            void Quad(float x0, float y0, float x1, float y1)
            {
                int b = verts.Count;
                verts.Add(P(x0, y0));
                verts.Add(P(x0, y1));
                verts.Add(P(x1, y1));
                verts.Add(P(x1, y0));
                // The winding is chosen from the actual vertex positions, so the quad faces up
                // whatever the orientation of fwd and right.
                bool up = Vector3.Cross(verts[b + 1] - verts[b], verts[b + 2] - verts[b]).y >= 0f;
                if (up) { tris.Add(b); tris.Add(b + 1); tris.Add(b + 2); tris.Add(b); tris.Add(b + 2); tris.Add(b + 3); }
                else { tris.Add(b); tris.Add(b + 2); tris.Add(b + 1); tris.Add(b); tris.Add(b + 3); tris.Add(b + 2); }
            }
            void Tri(Vector2 a, Vector2 b, Vector2 d)
            {
                int vi = verts.Count;
                verts.Add(P(a.x, a.y));
                verts.Add(P(b.x, b.y));
                verts.Add(P(d.x, d.y));
                if (Vector3.Cross(verts[vi + 1] - verts[vi], verts[vi + 2] - verts[vi]).y >= 0f)
                { tris.Add(vi); tris.Add(vi + 1); tris.Add(vi + 2); }
                else { tris.Add(vi); tris.Add(vi + 2); tris.Add(vi + 1); }
            }

            // With a straight head the shaft runs up to the head at 2.2; without one it stops at
            // 1.75, the top of the turn arms.
            float shaft = straight ? 2.2f : 1.75f;
            Quad(-0.13f, 0f, 0.13f, shaft);
            if (straight) Tri(new Vector2(-0.45f, 2.2f), new Vector2(0f, 3.2f), new Vector2(0.45f, 2.2f));
            if (turnRight)
            {
                // Right arm: a bar from the shaft out to x 0.85 between heights 1.5 and 1.75, plus
                // a triangular head reaching x 1.5. The left arm mirrors it.
                Quad(0f, 1.5f, 0.85f, 1.75f);
                Tri(new Vector2(0.85f, 1.25f), new Vector2(1.5f, 1.625f), new Vector2(0.85f, 2f));
            }
            if (left)
            {
                Quad(-0.85f, 1.5f, 0f, 1.75f);
                Tri(new Vector2(-0.85f, 1.25f), new Vector2(-1.5f, 1.625f), new Vector2(-0.85f, 2f));
            }
        }

        // Ein Viereck, so gewendet, daß es nach oben zeigt.
        private static void Rect(List<Vector3> verts, List<int> tris, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            // a, b, c and d must go round the quad in order; only the first triangle's normal is
            // tested, and both triangles take the same winding.
            int i = verts.Count;
            verts.Add(a);
            verts.Add(b);
            verts.Add(c);
            verts.Add(d);
            bool up = Vector3.Cross(b - a, c - a).y >= 0f;
            if (up) { tris.Add(i); tris.Add(i + 1); tris.Add(i + 2); tris.Add(i); tris.Add(i + 2); tris.Add(i + 3); }
            else { tris.Add(i); tris.Add(i + 2); tris.Add(i + 1); tris.Add(i); tris.Add(i + 3); tris.Add(i + 2); }
        }

        // Abstand der beiden Gleisachsen von der Straßenmitte.
        private const float TramTrack = 1.65f;

        /// <summary>
        /// Centre of the car lane beside the track, 1.75 m in from the right roadway edge; width 16
        /// with 2.5 m sidewalks gives 3.75.
        /// </summary>
        private static float TramLane(RoadTypeDefinition type)
        {
            return type.width * 0.5f - type.sidewalkWidth - 1.75f;
        }

        private static Material railMaterial;

        private static Material RailMaterial(RoadGraph graph)
        {
            // Created lazily once. With no material cached and no zebra material it returns null,
            // and callers then skip the rails.
            if (railMaterial != null || graph.zebra == null) return railMaterial;
            railMaterial = new Material(graph.zebra) { name = "Schiene" };
            if (railMaterial.HasProperty("_BaseMap")) railMaterial.SetTexture("_BaseMap", null);
            Color steel = new(0.62f, 0.61f, 0.6f);
            if (railMaterial.HasProperty("_BaseColor")) railMaterial.SetColor("_BaseColor", steel);
            if (railMaterial.HasProperty("_Metallic")) railMaterial.SetFloat("_Metallic", 0.8f);
            if (railMaterial.HasProperty("_Smoothness")) railMaterial.SetFloat("_Smoothness", 0.78f);
            railMaterial.color = steel;
            return railMaterial;
        }

        // Gleise und Oberleitung der Straßenbahn im Mittelstreifen.
        private static void BuildTramTrack(RoadGraph graph, Transform parent,
                                           Vector3[] centers, Vector3[] rights)
        {
            Material mat = RailMaterial(graph);
            // Fewer than two samples would give no span between samples.
            if (mat == null || centers.Length < 2) return;

            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Zwei Gleise zu je zwei Schienen.
            foreach (float lane in new[] { -TramTrack, TramTrack })
            {
                // Track axes lie at ±1.65 m with rails 0.72 m either side of each, so the rails
                // sit at ±0.93 and ±2.37 m, 1.44 m apart within each track.
                Rail(verts, tris, centers, rights, lane - 0.72f);
                Rail(verts, tris, centers, rights, lane + 0.72f);
            }
            MeshChild(parent, "Gleise", verts, tris, mat, true);

            // Oberleitung über beiden Gleisen.
            var wires = new List<Vector3>();
            var wireTris = new List<int>();
            // Copies the centres into a new list for the Catenary call, which gets the same
            // ±TramTrack offsets as the rails.
            var mast = new List<Vector3>(centers);
            QuaveLor.Traffic.TransitSystem.Catenary(wires, wireTris, mast,
                                   new[] { -TramTrack, TramTrack }, 0.08f, 5.6f);
            MeshChild(parent, "Oberleitung", wires, wireTris, mat, true);
        }

        // Eine Schiene als schmales Profil: zwei Seiten und eine Oberfläche je Abschnitt.
        private static void Rail(List<Vector3> verts, List<int> tris,
                                 IList<Vector3> centers, IList<Vector3> rights, float offset)
        {
            // Each rail sample adds four vertices: bottom left, top left, top right and bottom
            // right, forming a profile 8 cm wide and 8 cm high, raised 5 mm above the surface.
            int baseIndex = verts.Count;
            for (int i = 0; i < centers.Count; i++)
            {
                Vector3 c = centers[i] + rights[i] * offset + Vector3.up * 0.005f;
                Vector3 half = rights[i] * 0.04f;
                Vector3 rise = Vector3.up * 0.08f;
                verts.Add(c - half);
                verts.Add(c - half + rise);
                verts.Add(c + half + rise);
                verts.Add(c + half);
            }
            for (int i = 0; i < centers.Count - 1; i++)
            {
                // Three quads per span: the left side faces -right, the top faces up and the right
                // side faces right; the underside stays open.
                int a0 = baseIndex + i * 4, a1 = a0 + 4;
                AddQuad(tris, verts, a0, a0 + 1, a1 + 1, a1, -rights[i]);
                AddQuad(tris, verts, a0 + 1, a0 + 2, a1 + 2, a1 + 1, Vector3.up);
                AddQuad(tris, verts, a0 + 2, a0 + 3, a1 + 3, a1 + 2, rights[i]);
            }
        }

        private static void MeshChild(Transform parent, string name, List<Vector3> verts,
                                      List<int> tris, Material mat, bool shadows)
        {
            // Empty geometry creates nothing, so callers need not check.
            if (tris.Count == 0) return;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.hideFlags = parent.gameObject.hideFlags;
            // 16-bit indices can address at most 65535 vertices, so larger meshes switch to 32-bit
            // indices; the 65000 threshold leaves some headroom.
            var mesh = new Mesh
            {
                name = name,
                indexFormat = verts.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32
                                                  : UnityEngine.Rendering.IndexFormat.UInt16
            };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On
                                                 : UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Gleise über die Kreuzung zwischen zwei Armen mit Straßenbahn.
        private static void BuildJunctionTracks(RoadGraph graph, RoadNode n, JunctionView view,
                                                List<(Vector3 c, Vector3 fwd, Vector3 right, RoadSegment seg)> arms)
        {
            Transform old = view.transform.Find("Gleise");
            if (old != null)
            {
                // The old child is renamed before it is destroyed, because in play mode Destroy
                // only takes effect at the end of the frame; until then a Find for "Gleise" could
                // still return the dying object.
                old.name = "Gleise (alt)";
                DestroyOwnMeshes(old);
                if (Application.isPlaying) Object.Destroy(old.gameObject);
                else Object.DestroyImmediate(old.gameObject);
            }
            Material mat = RailMaterial(graph);
            if (mat == null) return;

            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Every pair of arms is checked once.
            for (int i = 0; i < arms.Count; i++)
            {
                for (int j = i + 1; j < arms.Count; j++)
                {
                    var (c1, f1, r1, s1) = arms[i];
                    var (c2, f2, r2, s2) = arms[j];
                    // Arms are only added with a type, so type is non-null here; both arms must
                    // carry tram tracks.
                    if (!s1.type.tramMedian || !s2.type.tramMedian) continue;
                    // Gleise führen nur zwischen gegenüberliegenden Armen geradeaus durch.
                    if (Vector3.Angle(f1, f2) < 150f) continue;
                    // Each rail is one straight span from one arm end to the opposite one. Both
                    // samples use r1: the opposite arm's right vector points roughly the other
                    // way, so using it would swap the offsets at that end and cross the rails.
                    Vector3[] cc = { c1, c2 };
                    Vector3[] rr = { r1, r1 };
                    foreach (float lane in new[] { -TramTrack, TramTrack })
                    {
                        Rail(verts, tris, cc, rr, lane - 0.72f);
                        Rail(verts, tris, cc, rr, lane + 0.72f);
                    }
                }
            }
            if (tris.Count == 0) return;

            Transform frame = new GameObject("Gleise").transform;
            frame.SetParent(view.transform, false);
            // The rail vertices are world positions, so the container is moved to the world
            // origin.
            frame.position = Vector3.zero;
            MeshChild(frame, "Schienen", verts, tris, mat, true);
        }

        // Mittelleitplanke: ein Betonprofil zwischen den Fahrtrichtungen.
        private static void BuildBarrier(Transform parent, Vector3[] centers, Vector3[] rights, Material mat)
        {
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // The barrier cross-section is a trapezoid on the centre line, 0.5 m wide at the base,
            // 0.3 m at the top and 0.9 m high.
            for (int i = 0; i < centers.Length; i++)
            {
                Vector3 c = centers[i], r = rights[i];
                verts.Add(c - r * 0.25f);
                verts.Add(c - r * 0.25f * 0.6f + Vector3.up * 0.9f);
                verts.Add(c + r * 0.25f * 0.6f + Vector3.up * 0.9f);
                verts.Add(c + r * 0.25f);
            }
            for (int i = 0; i < centers.Length - 1; i++)
            {
                int b = i * 4, e = b + 4;
                // Three faces per span with fixed vertex orders; there is no bottom and no end
                // caps.
                tris.Add(e); tris.Add(e + 1); tris.Add(b + 1); tris.Add(e); tris.Add(b + 1); tris.Add(b);
                tris.Add(b + 1); tris.Add(e + 1); tris.Add(e + 2); tris.Add(b + 1); tris.Add(e + 2); tris.Add(b + 2);
                tris.Add(b + 3); tris.Add(b + 2); tris.Add(e + 2); tris.Add(b + 3); tris.Add(e + 2); tris.Add(e + 3);
            }
            var mesh = new Mesh { name = "Leitplanke" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            var go = new GameObject("Mittelleitplanke");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        // Zebrastreifen an den gesetzten Fußgängerüberwegen.
        private static void BuildCrosswalks(RoadGraph graph, RoadSegment s, Transform parent, RoadCurve curve, float width)
        {
            if (graph.zebra == null) return;
            // Without a type a 1.2 m sidewalk is assumed; crossings are skipped when less than 2 m
            // of roadway remains.
            float sidewalk = s.type != null ? s.type.sidewalkWidth : 1.2f;
            float driving = width - sidewalk * 2f;
            if (driving < 2f) return;

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            curve.BuildArcTable(arcTable, 64);
            foreach (var cw in graph.Crosswalks)
            {
                // Each crossing registered on this segment with a non-negative distance becomes
                // one quad 3 m long along the road, spanning the driving width.
                if (cw.segment != s.id || cw.distance < 0f) continue;
                // Vorder- und Hinterkante des Streifens, je 1,5 m vom Mittelpunkt.
                for (int side = 0; side < 2; side++)
                {
                    float d = cw.distance + (side == 0 ? -1.5f : 1.5f);
                    float t = RoadCurve.TAtDistance(arcTable, d);
                    Vector3 center = curve.Point(t) + Vector3.up * 0.32f;
                    Vector3 right = Vector3.Cross(Vector3.up, curve.TangentFlat(t)).normalized;
                    verts.Add(center - right * driving * 0.5f);
                    verts.Add(center + right * driving * 0.5f);
                    // U runs from 0 to the driving width in metres, so the stripe texture repeats
                    // once per metre across the road whatever its width; V is 0 at the front edge
                    // and 1 at the back.
                    uvs.Add(new Vector2(0, side));
                    uvs.Add(new Vector2(driving, side));
                }
                // The four vertices just added are, in order, front-left, front-right, back-left
                // and back-right.
                int i = verts.Count - 4;
                tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
                tris.Add(i); tris.Add(i + 3); tris.Add(i + 1);
            }
            if (tris.Count == 0) return;

            var mesh = new Mesh { name = "Zebrastreifen" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            var go = new GameObject("Zebrastreifen");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = graph.zebra;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }

        // Die Kreuzung füllt die Lücke zwischen den Straßenenden als Fächer um den Knoten. Die
        // Randpunkte liegen genau auf den Enden der Zufahrten, so schließen Straße und
        // Kreuzung bündig aneinander.
        public static void BuildJunction(RoadGraph graph, RoadNode n, JunctionView view)
        {
            // Merge nodes get no junction surface. An existing mesh is emptied rather than
            // removed, so the components stay in place for a later rebuild.
            if (graph.IsMergeNode(n, out _))
            {
                if (view.TryGetComponent(out MeshFilter hidden) && hidden.sharedMesh != null)
                    hidden.sharedMesh.Clear();
                return;
            }

            var ring = new List<Vector3>();
            var arms = new List<(Vector3 c, Vector3 fwd, Vector3 right, RoadSegment seg)>();
            var lightApproaches = new List<TrafficLight.Approach>();
            Vector3 center = n.position;
            // Ein Gehwegknoten liegt auf Bordsteinhöhe.
            float curb = graph.IsPathNode(n) ? CurbHeight : 0f;
            // The fan centre is the node height raised to surface level, plus the kerb step on
            // path nodes so that it matches footpath segments.
            center.y = graph.NodeHeight(n) + SurfaceLift + curb;
            // Signals need at least three car segments and no roundabout; any arm without a type,
            // or on a highway, turns them off in the loop below.
            bool signalise = graph.CarSegments(n) >= 3 && !graph.IsRoundaboutNode(n);

            Vector3 trackAxis = Vector3.zero;
            foreach (int segId in n.segments)
            {
                RoadSegment s = graph.Segment(segId);
                RoadCurve curve = graph.CurveOf(s);
                curve.BuildArcTable(arcTable, 64);
                // startEnd says which end of the segment touches this node; the arm's point is
                // taken at that end's trim distance.
                bool startEnd = s.a == n.id;
                float trim = startEnd ? s.trimA : s.trimB;
                float t = RoadCurve.TAtDistance(arcTable, startEnd ? trim : arcTable[^1] - trim);
                Vector3 c = curve.Point(t) + Vector3.up * (SurfaceLift + curb);

                // fwd points away from the node along the segment in both cases.
                Vector3 fwd = startEnd ? curve.TangentFlat(t) : -curve.TangentFlat(t);
                Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
                float w = RoadGraph.Width(s);
                // Each arm adds two ring points, the left and right ends of its roadway
                // cross-section, including untyped arms, which get no entry in arms.
                ring.Add(c - right * w * 0.5f);
                ring.Add(c + right * w * 0.5f);
                if (s.type != null)
                    arms.Add((c, fwd, right, s));
                if (s.type == null || s.type.isHighway) signalise = false;

                // Ampelpunkte je Zufahrt nahe dem Fahrbahnrand. Eine Kreuzung aus zwei Achsen
                // hat zwei Gruppen, die im Wechsel grün bekommen.
                if (!RoadGraph.IsFootpath(s))
                {
                    // The first car arm defines the axis. Arms within about 45° of it, in either
                    // direction, form group 0 and the rest form group 1; at a four-way cross,
                    // north and south are group 0 and east and west group 1.
                    if (trackAxis == Vector3.zero) trackAxis = fwd;
                    int group = Mathf.Abs(Vector3.Dot(fwd, trackAxis)) > 0.7f ? 0 : 1;
                    // The light stands 0.6 m inside the roadway edge on the right of traffic
                    // approaching the node (fwd points away, so -right is their right) and 0.6 m
                    // back from the junction edge.
                    lightApproaches.Add(new TrafficLight.Approach
                    {
                        Position = c - right * (w * 0.5f - 0.6f) + fwd * 0.6f,
                        Facing = fwd, Group = group, SegmentId = s.id
                    });
                }
            }

            // Ringfolge nach dem Polarwinkel, dann entsteht ein sauberer Fächer um den Mittelpunkt.
            ring.Sort((a, b) => Mathf.Atan2(a.z - center.z, a.x - center.x).CompareTo(
                               Mathf.Atan2(b.z - center.z, b.x - center.x)));

            // Vertex 0 is the centre, followed by the sorted ring. UVs are the world x and z
            // divided by 8, so the junction texture tiles every 8 m whatever the junction's
            // orientation.
            var verts = new List<Vector3> { center };
            verts.AddRange(ring);
            var uvs = new List<Vector2>();
            foreach (Vector3 v in verts) uvs.Add(new Vector2(v.x / 8f, v.z / 8f));

            var tris = new List<int>();
            // Fan triangles run centre, next, current. With angles increasing counter-clockwise
            // seen from above, this order is clockwise, which Unity treats as facing up. The last
            // triangle wraps round to the first ring point.
            for (int i = 0; i < ring.Count; i++)
            {
                int a = 1 + i;
                int b = 1 + (i + 1) % ring.Count;
                tris.Add(0); tris.Add(b); tris.Add(a);
            }

            // Eigenes Mesh je Kreuzung, hängt an dieser Komponente und wird wiederverwendet.
            GameObject go = view.gameObject;
            // Same mesh reuse as for segments: the existing mesh is cleared and refilled.
            Mesh mesh = go.TryGetComponent(out MeshFilter mf) && mf.sharedMesh != null
                ? mf.sharedMesh : new Mesh { name = "Kreuzung" };
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            if (mf == null) mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = mesh;
            if (!go.TryGetComponent(out MeshRenderer mr)) mr = go.AddComponent<MeshRenderer>();
            // Path nodes use pathSurface when one is set.
            mr.sharedMaterial = graph.IsPathNode(n) && graph.pathSurface != null
                ? graph.pathSurface : graph.junctionSurface;
            if (!go.TryGetComponent(out MeshCollider col)) col = go.AddComponent<MeshCollider>();
            col.sharedMesh = null;
            col.sharedMesh = mesh;

            // Corners and tram tracks are rebuilt on every junction build, and each removes its
            // previous child first.
            BuildCorners(graph, n, view);
            BuildJunctionTracks(graph, n, view, arms);

            // Lights exist only while the junction qualifies; otherwise an existing TrafficLight
            // is cleared and its component removed immediately.
            if (signalise && graph.trafficLights != null)
            {
                if (view.Lights == null) view.Lights = go.AddComponent<TrafficLight>();
                view.Lights.Build(graph.trafficLights, lightApproaches, n.id);
            }
            else if (view.Lights != null)
            {
                view.Lights.Clear();
                Object.DestroyImmediate(view.Lights);
                view.Lights = null;
            }
        }

        // Gehwegecken zwischen benachbarten Zufahrten einer Kreuzung.
        private static void BuildCorners(RoadGraph graph, RoadNode n, JunctionView view)
        {
            // Same rename-then-destroy as for the junction tracks.
            Transform old = view.transform.Find("Gehwegecken");
            if (old != null)
            {
                old.name = "Gehwegecken (alt)";
                DestroyOwnMeshes(old);
                if (Application.isPlaying) Object.Destroy(old.gameObject);
                else Object.DestroyImmediate(old.gameObject);
            }
            if (graph.CarSegments(n) < 2) return;

            // Je Zufahrt Achspunkt, Richtung, Seitenrichtung, Breite und Gehwegbreite.
            var arms = new List<(Vector3 p, Vector3 fwd, Vector3 right, float w, float sidewalk, RoadSegment seg, float angle)>();
            foreach (int segId in n.segments)
            {
                RoadSegment s = graph.Segment(segId);
                // Footpaths and untyped segments do not count as arms.
                if (RoadGraph.IsFootpath(s) || s == null || s.type == null) continue;
                RoadCurve curve = graph.CurveOf(s);
                curve.BuildArcTable(arcTable, 64);
                bool a = s.a == n.id;
                float trim = a ? s.trimA : s.trimB;
                float t = RoadCurve.TAtDistance(arcTable, a ? trim : arcTable[^1] - trim);
                Vector3 p = curve.Point(t) + Vector3.up * SurfaceLift;
                // fwd again points away from the node, and angle is its polar angle, used to order
                // the arms round the node.
                Vector3 fwd = (a ? curve.TangentFlat(t) : -curve.TangentFlat(t)).normalized;
                Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
                // Highways and sidewalks narrower than 0.5 m count as having no sidewalk.
                bool walks = !s.type.isHighway && s.type.sidewalkWidth >= 0.5f;
                arms.Add((p, fwd, right, RoadGraph.Width(s), walks ? s.type.sidewalkWidth : 0f, s,
                          Mathf.Atan2(fwd.z, fwd.x)));
            }
            int walking = 0;
            foreach (var arm in arms) if (arm.sidewalk > 0f) walking++;
            // At least two arms must have sidewalks; the arms are then sorted counter-clockwise as
            // seen from above.
            if (walking < 2) return;
            arms.Sort((a, b) => a.angle.CompareTo(b.angle));

            var parent = new GameObject("Gehwegecken").transform;
            parent.SetParent(view.transform, false);
            parent.position = Vector3.zero;
            Vector3 node = n.position;
            // Ground-level nodes (elevation below 0.5) with a verge material also get verges round
            // their corners.
            bool mergeVerge = graph.verge != null && n.elevation < 0.5f;

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int i = 0; i < arms.Count; i++)
            {
                var arm = arms[i];
                var next = arms[(i + 1) % arms.Count];
                // Each neighbouring pair, including the last with the first, forms one corner;
                // pairs where neither arm has a sidewalk are skipped.
                if (arm.sidewalk <= 0f && next.sidewalk <= 0f) continue;

                // Außen- und Innenkanten der Gehwege an beiden Zufahrten.
                Vector3 e0 = arm.p - arm.right * arm.w * 0.5f;
                // For an arm pointing away from the node, -right is its counter-clockwise side,
                // and next lies counter-clockwise, so e0 and e1 are the two roadway edges facing
                // each other across the corner. i0 and i1 are the kerb lines one sidewalk width
                // further in; with no sidewalk, the inner point equals the edge.
                Vector3 e1 = next.p + next.right * next.w * 0.5f;
                Vector3 i0 = arm.p - arm.right * (arm.w * 0.5f - arm.sidewalk);
                Vector3 i1 = next.p + next.right * (next.w * 0.5f - next.sidewalk);

                // Jede Ecke läuft auf ihrer eigenen Zufahrt aus, die Kante geht als Bogen von
                // einer zur nächsten über.
                Vector3 meet = EdgeMeet(e0, arm.fwd, e1, next.fwd);
                // meet and inner are the middle control points of the quadratic curves running
                // from one arm to the next.
                Vector3 inner = EdgeMeet(i0, arm.fwd, i1, next.fwd);
                // The corner takes the type of whichever arm has a sidewalk, preferring the
                // current arm.
                CornerMesh(parent, arm.sidewalk > 0f ? arm.seg.type : next.seg.type,
                           e0, meet, e1, i0, inner, i1, node);

                // Am Boden schließt das Bankett außen an die Ecke an und senkt sich schräg ab.
                if (mergeVerge)
                {
                    // bevel equals the kerb height, so this verge starts at sidewalk level like
                    // the segment verges.
                    const float bevel = 0.15f;
                    // 11 samples at k = 0, 0.1, ..., 1, matching the ten spans of CornerMesh.
                    var edge = new Vector3[11];
                    var outward = new Vector3[11];
                    var dists = new float[11];
                    for (int s = 0; s <= 10; s++)
                    {
                        float k = s / 10f;
                        Vector3 onEdge = Bezier(e0, meet, e1, k);
                        Vector3 onInner = Bezier(i0, inner, i1, k);
                        edge[s] = onEdge + Vector3.up * bevel;
                        // outward points from the kerb line to the outer curve at the same
                        // parameter; dists adds up arc length along the outer edge for the verge
                        // UVs.
                        outward[s] = RoadCurve.Flat(onEdge - onInner).normalized;
                        dists[s] = s == 0 ? 0f : dists[s - 1] + Vector3.Distance(edge[s - 1], edge[s]);
                    }
                    VergeStrip(verts, uvs, tris, edge, outward, dists);
                }
            }
            // All corner verges of the node share one mesh.
            if (mergeVerge) VergeMesh(parent, "Bankett", verts, uvs, tris, graph.verge);
        }

        // Schnittpunkt der beiden Kantenlinien. Bei fast parallelen oder zu weit entfernten
        // Linien gilt die Mitte der beiden Punkte.
        private static Vector3 EdgeMeet(Vector3 a, Vector3 da, Vector3 b, Vector3 db)
        {
            // Line intersection in the x-z plane. det is the cross product of the two directions;
            // for unit directions, a value under 0.05 means they are less than about 3° apart. u
            // is how far along da the hit lies.
            float det = da.x * db.z - da.z * db.x;
            Vector3 mid = (a + b) * 0.5f;
            if (Mathf.Abs(det) < 0.05f) return mid;
            float u = ((b.x - a.x) * db.z - (b.z - a.z) * db.x) / det;
            Vector3 hit = a + da * u;
            hit.y = mid.y;
            // Hits farther from the midpoint than twice the distance between the two points fall
            // back to the midpoint. For a at (0,0,0) along +x and b at (2,0,2) along +z, the hit
            // is (2,0,0), √2 from the midpoint and well within the limit of 2√8.
            if ((hit - mid).sqrMagnitude > (a - b).sqrMagnitude * 4f) return mid;
            return hit;
        }

        private static Vector3 Bezier(Vector3 a, Vector3 b, Vector3 c, float t)
        {
            // Quadratic Bézier by repeated interpolation: it passes through a at t = 0 and c at t
            // = 1, and is pulled toward b in between.
            return Vector3.Lerp(Vector3.Lerp(a, b, t), Vector3.Lerp(b, c, t), t);
        }

        // Eine Gehwegecke als quadratischer Bogen mit eigener Breite und Kante.
        private static void CornerMesh(Transform parent, RoadTypeDefinition type, Vector3 p0, Vector3 p1,
                                       Vector3 p2, Vector3 q0, Vector3 q1, Vector3 q2, Vector3 node)
        {
            const float curb = 0.15f;
            // U where sidewalk meets kerb, as for segments; Max(1) guards against a zero width.
            float inner = type.sidewalkWidth / Mathf.Max(1f, type.width);
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            const int seg = 10;
            Vector3 rise = Vector3.up * curb;
            float distanceV = 0f;
            Vector3 prevInner = q0;
            // Four vertices per sample: outer top, kerb-line top twice, and kerb-line bottom. The
            // duplicate top separates the walking surface from the vertical kerb face, so their
            // normals are not averaged.
            for (int s = 0; s <= seg; s++)
            {
                float t = s / (float)seg;
                Vector3 p = Bezier(p0, p1, p2, t);
                Vector3 q = Bezier(q0, q1, q2, t);
                // V follows arc length along the kerb line divided by textureLength (at least 1);
                // the bottom vertex is 0.02 further in V, so the kerb face maps a thin band of the
                // texture.
                distanceV += Vector3.Distance(prevInner, q);
                prevInner = q;
                float v = distanceV / Mathf.Max(1f, type.textureLength);

                verts.Add(p + rise);
                uvs.Add(new Vector2(0f, v));
                verts.Add(q + rise);
                uvs.Add(new Vector2(inner, v));
                verts.Add(q + rise);
                uvs.Add(new Vector2(inner, v));
                verts.Add(q);
                uvs.Add(new Vector2(inner, v + 0.02f));
            }
            for (int s = 0; s < seg; s++)
            {
                int b = s * 4;
                int e = b + 4;
                // Die Oberseite zeigt nach oben, die Absatzkante zum Knoten hin.
                AddQuad(tris, verts, b, b + 1, e + 1, e, Vector3.up);
                // The kerb face is turned toward the node, that is, toward the roadway.
                Vector3 outward = RoadCurve.Flat(node - verts[b + 2]).normalized;
                AddQuad(tris, verts, b + 2, b + 3, e + 3, e + 2, outward);
            }

            var mesh = new Mesh { name = "Gehwegecke" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            var go = new GameObject("Gehwegecke");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = type.surface;
            go.AddComponent<MeshCollider>().sharedMesh = mesh;
        }

        // Viereck so wenden, daß es zur angegebenen Seite zeigt. Ist das erste Dreieck
        // entartet, zählt das zweite.
        private static void AddQuad(List<int> tris, List<Vector3> verts, int a, int b, int c, int d, Vector3 facing)
        {
            // The normal of the first triangle decides. If that triangle is degenerate, for
            // example when two of its points coincide at a pinned edge or a collapsed corner, the
            // second triangle decides instead. The a, b, c order is kept when that normal agrees
            // with facing; otherwise both triangles are reversed.
            Vector3 n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            if (n.sqrMagnitude < 1e-8f) n = Vector3.Cross(verts[c] - verts[a], verts[d] - verts[a]);
            if (Vector3.Dot(n, facing) >= 0f)
                tris.AddRange(new[] { a, b, c, a, c, d });
            else
                tris.AddRange(new[] { a, c, b, a, d, c });
        }
    }
}
