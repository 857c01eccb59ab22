/*
 * Builds one dynamic mesh of flat, vertex-coloured helper shapes that road tools redraw every
 * frame: rings, solid dots, dashed lines that fade out, and arcs. A caller runs Begin to empty the
 * three shared buffers (vertices, colours, triangle indices), adds any mix of shapes, then runs
 * End, which uploads them and shows the GameObject, or hides it when nothing was drawn. Each shape
 * records the vertex count before it starts and offsets its indices from it. This lets shapes be
 * added in any order within one frame. Every vertex is raised by Lift above the height the caller
 * passes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuaveLor.Roads
{
    /// <summary>
    /// Dynamic mesh used by the road tools to show snapping, crossings and the road
    /// that is about to be drawn, slightly above the ground.
    /// </summary>
    public sealed class RoadToolOverlay
    {
        /// <summary>
        /// Colours offered to callers; alphas below 1 show because the material blends vertex
        /// alpha.
        /// </summary>
        static public readonly Color EndColor = new Color(0.45f, 0.85f, 1f, 0.9f);
        static public readonly Color JunctionColor = new Color(1f, 1f, 1f, 0.5f);
        static public readonly Color SnapColor = new Color(0.98f, 0.78f, 0.3f, 1f);
        static public readonly Color CrossColor = new Color(1f, 0.55f, 0.25f, 0.95f);
        static public readonly Color GuideColor = new Color(0.98f, 0.78f, 0.3f, 0.8f);

        /// <summary>
        /// Added to every vertex height, e.g. a ring requested at y = 10 is drawn at 10.45.
        /// </summary>
        const float Lift = 0.45f;

        readonly Mesh mesh;
        readonly GameObject go;
        /// <summary>
        /// verts and colors are parallel lists kept in step by Add; tris holds indices into them,
        /// three per triangle.
        /// </summary>
        readonly List<Vector3> verts = new List<Vector3>();
        readonly List<Color> colors = new List<Color>();
        readonly List<int> tris = new List<int>();

        /// <summary>Creates the overlay GameObject. Start with <see cref="Begin"/>/<see cref="End"/> or <see cref="Hide"/>.</summary>
        public RoadToolOverlay()
        {
            go = new GameObject("Strassenbau-Hilfen");
            mesh = new Mesh { name = "Bauhilfen" };
            // Hints that the mesh is rewritten often, as End does on every frame.
            mesh.MarkDynamic();
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = (Renderer)go.AddComponent<MeshRenderer>();
            // Sprites/Default draws vertex colours with alpha blending, and render queue 3100 puts
            // the overlay after ordinary transparent geometry (3000).
            r.sharedMaterial = new Material(Shader.Find("Sprites/Default"))
            {
                name = "Bauhilfe",
                renderQueue = 3100
            };
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Stays hidden until an End call has triangles to show.
            go.SetActive(false);
        }

        /// <summary>Starts a new helper drawing, clearing everything drawn the frame before.</summary>
        public void Begin()
        {
            verts.Clear();
            colors.Clear();
            tris.Clear();
        }

        /// <summary>Uploads the drawn helpers and shows the overlay.</summary>
        public void End()
        {
            // Clearing first drops the old indices, so they cannot point past a new vertex list
            // that may be shorter.
            mesh.Clear();
            // An empty frame deactivates the GameObject instead of uploading an empty mesh.
            if (tris.Count == 0)
            {
                go.SetActive(false);
                return;
            }
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            // Bounds must follow the new shapes, or the overlay could be culled while on screen.
            mesh.RecalculateBounds();
            go.SetActive(true);
        }

        /// <summary>
        /// Empties the buffers and lets End take its no-triangle branch, which deactivates the
        /// GameObject.
        /// </summary>
        public void Hide()
        {
            Begin();
            End();
        }

        /// <summary>Flat ring outline (width is thickness) around a point.</summary>
        public void Ring(Vector3 center, float y, float radius, float thickness, Color color, int steps = 28)
        {
            int start = verts.Count;
            for (int i = 0; i <= steps; i++)
            {
                float a = i / (float)steps * Mathf.PI * 2f;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Add(new Vector3(center.x, y + Lift, center.z) + dir * (radius - thickness * 0.5f), color);
                Add(new Vector3(center.x, y + Lift, center.z) + dir * (radius + thickness * 0.5f), color);
            }
            for (int i = 0; i < steps; i++)
                Quad(start + i * 2, start + i * 2 + 1, start + i * 2 + 3, start + i * 2 + 2);
        }

        /// <summary>Solid flat circle around a point.</summary>
        public void Dot(Vector3 center, float y, float radius, Color color, int steps = 16)
        {
            int start = verts.Count;
            Add(new Vector3(center.x, y + Lift, center.z), color);
            for (int i = 0; i <= steps; i++)
            {
                float a = i / (float)steps * Mathf.PI * 2f;
                Add(new Vector3(center.x + Mathf.Cos(a) * radius, y + Lift, center.z + Mathf.Sin(a) * radius), color);
            }
            for (int i = 0; i < steps; i++)
                Tri(start, start + 1 + i, start + 2 + i);
        }

        /// <summary>Dashed line that fades out towards <paramref name="b"/>.</summary>
        public void Dashes(Vector3 a, Vector3 b, float elevation, Color color, float width = 0.35f, float dash = 2f, float gap = 1.4f)
        {
            // The run follows the direction from a to b. Each dash end takes its own height from
            // RoadCurve.Ground plus elevation and Lift, so dashes follow the terrain and a's own y
            // is not used.
            Vector3 flat = RoadCurve.Flat(b - a);
            float len = flat.magnitude;
            // Spans shorter than 0.5 draw nothing, which also avoids dividing by a near-zero
            // length.
            if (len < 0.5f)
                return;
            flat /= len;
            Vector3 side = Vector3.Cross(Vector3.up, flat) * (width * 0.5f);
            // A dash starts every dash + gap units, and the last one is clipped at len. Alpha is
            // scaled by clamp01(1.4 − t/len): full up to 40 % of the way, then falling. With len =
            // 10 and t = 6.8 the factor is 0.72.
            for (float t = 0; t < len; t += dash + gap)
            {
                float end = Mathf.Min(len, t + dash);
                var c = new Color(color.r, color.g, color.b, color.a * Mathf.Clamp01(1.4f - t / len));
                Vector3 p0 = a + flat * t, p1 = a + flat * end;
                p0.y = RoadCurve.Ground(p0) + elevation + Lift;
                p1.y = RoadCurve.Ground(p1) + elevation + Lift;
                int v = verts.Count;
                Add(p0 - side, c);
                Add(p0 + side, c);
                Add(p1 + side, c);
                Add(p1 - side, c);
                Quad(v, v + 1, v + 2, v + 3);
            }
        }

        /// <summary>Arc of the given radius around the center, from the direction of <paramref name="from"/> to that of <paramref name="to"/>.</summary>
        public void Arc(Vector3 center, float y, Vector3 from, Vector3 to, float radius, Color color, float width = 0.3f)
        {
            // a0 is the start angle in the x/z plane. a1 is measured around Vector3.down, so a
            // positive sweep raises the same Atan2(z, x) angle that the loop adds to. The sweep
            // therefore runs from from's direction toward to's, at most half a turn.
            float a0 = Mathf.Atan2(from.z, from.x);
            float a1 = Vector3.SignedAngle(from, to, Vector3.down) * Mathf.Deg2Rad;
            // Uses one step per 0.12 rad, with at least 4. A 90° sweep (1.571 rad) gives
            // ceil(13.09) = 14 steps.
            int steps = Mathf.Max(4, Mathf.CeilToInt(Mathf.Abs(a1) / 0.12f));
            int start = verts.Count;
            for (int i = 0; i <= steps; i++)
            {
                float a = a0 + a1 * i / steps;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                Add(new Vector3(center.x, y + Lift, center.z) + dir * (radius - width * 0.5f), color);
                Add(new Vector3(center.x, y + Lift, center.z) + dir * (radius + width * 0.5f), color);
            }
            for (int i = 0; i < steps; i++)
                Quad(start + i * 2, start + i * 2 + 1, start + i * 2 + 3, start + i * 2 + 2);
        }

        void Add(Vector3 p, Color c)
        {
            verts.Add(p);
            colors.Add(c);
        }

        /// <summary>
        /// Splits the quad along the diagonal a–c into the triangles a-b-c and a-c-d.
        /// </summary>
        void Quad(int a, int b, int c, int d)
        {
            tris.Add(a); tris.Add(b); tris.Add(c);
            tris.Add(a); tris.Add(c); tris.Add(d);
        }

        void Tri(int a, int b, int c)
        {
            tris.Add(a); tris.Add(b); tris.Add(c);
        }
    }
}
