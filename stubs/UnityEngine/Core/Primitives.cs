// Stand-in for the Unity engine: the meshes of GameObject.CreatePrimitive (Unity's sizes, coarse tessellation).
using System.Collections.Generic;

namespace UnityEngine
{
    internal static class Primitives
    {
        private static readonly Dictionary<PrimitiveType, Mesh> s_Shared = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>One shared mesh per primitive type, as Unity's built-in meshes.</summary>
        internal static Mesh MeshFor(PrimitiveType type)
        {
            if (s_Shared.TryGetValue(type, out Mesh shared) && shared != null) return shared;
            shared = Build(type);
            s_Shared[type] = shared;
            return shared;
        }

        private static Mesh Build(PrimitiveType type)
        {
            var v = new List<Vector3>();
            var tri = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube: Box(v, tri); break;
                case PrimitiveType.Plane: Grid(v, tri, 10f); break;
                case PrimitiveType.Quad: Quad(v, tri); break;
                // The cap and the side share their rim vertices in this outline, so the rim is not
                // split into a hard edge as in Unity's cylinder, whose caps have vertices of their
                // own.
                case PrimitiveType.Cylinder: Lathe(v, tri, new[] { new Vector2(0f, -1f), new Vector2(0.5f, -1f), new Vector2(0.5f, 1f), new Vector2(0f, 1f) }); break;
                case PrimitiveType.Capsule: Lathe(v, tri, Profile(0.5f, 0.5f)); break;
                default: Lathe(v, tri, Profile(0.5f, 0f)); break;
            }
            // Only positions and triangles are set before normals and bounds are recomputed;
            // Unity's built-in primitive meshes also carry UVs, which these meshes lack.
            var mesh = new Mesh { name = type.ToString(), vertices = v.ToArray(), triangles = tri.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void Box(List<Vector3> v, List<int> tri)
        {
            // Six faces, four corners each, outward winding (clockwise seen from outside, as Unity).
            Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
            foreach (Vector3 normal in n)
            {
                Vector3 u = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
                Vector3 w = Vector3.Cross(normal, u);
                Vector3 c = normal * 0.5f;
                int b = v.Count;
                v.Add(c - u * 0.5f - w * 0.5f);
                v.Add(c + u * 0.5f - w * 0.5f);
                v.Add(c + u * 0.5f + w * 0.5f);
                v.Add(c - u * 0.5f + w * 0.5f);
                AddQuad(tri, b, normal, v);
            }
        }

        private static void AddQuad(List<int> tri, int b, Vector3 normal, List<Vector3> v)
        {
            // Pick the winding whose (clockwise) normal points along `normal`.
            Vector3 cross = Vector3.Cross(v[b + 1] - v[b], v[b + 2] - v[b]);
            if (Vector3.Dot(cross, normal) > 0f)
            {
                tri.Add(b); tri.Add(b + 2); tri.Add(b + 1);
                tri.Add(b); tri.Add(b + 3); tri.Add(b + 2);
            }
            else
            {
                tri.Add(b); tri.Add(b + 1); tri.Add(b + 2);
                tri.Add(b); tri.Add(b + 2); tri.Add(b + 3);
            }
        }

        private static void Grid(List<Vector3> v, List<int> tri, float size)
        {
            const int cells = 10;
            for (int z = 0; z <= cells; z++)
                for (int x = 0; x <= cells; x++)
                    v.Add(new Vector3((x / (float)cells - 0.5f) * size, 0f, (z / (float)cells - 0.5f) * size));
            for (int z = 0; z < cells; z++)
                for (int x = 0; x < cells; x++)
                {
                    int i = z * (cells + 1) + x;
                    tri.Add(i); tri.Add(i + cells + 1); tri.Add(i + 1);
                    tri.Add(i + 1); tri.Add(i + cells + 1); tri.Add(i + cells + 2);
                }
        }

        private static void Quad(List<Vector3> v, List<int> tri)
        {
            // In the XY plane, facing -Z (towards a camera looking along +Z).
            v.Add(new Vector3(-0.5f, -0.5f, 0f));
            v.Add(new Vector3(0.5f, -0.5f, 0f));
            v.Add(new Vector3(0.5f, 0.5f, 0f));
            v.Add(new Vector3(-0.5f, 0.5f, 0f));
            AddQuad(tri, 0, Vector3.back, v);
        }

        /// <summary>Outline (radius, height) of a sphere (half = 0) or capsule (half = half of the straight part).</summary>
        private static Vector2[] Profile(float radius, float half)
        {
            const int steps = 8;
            var p = new List<Vector2>();
            for (int i = 0; i <= steps; i++)
            {
                float a = -Mathf.PI / 2f + Mathf.PI * i / steps;
                float y = Mathf.Sin(a) * radius + (i < steps / 2 ? -half : i > steps / 2 ? half : 0f);
                p.Add(new Vector2(Mathf.Cos(a) * radius, y));
                if (i == steps / 2 && half > 0f)
                {
                    p[p.Count - 1] = new Vector2(radius, -half);
                    p.Add(new Vector2(radius, half));
                }
            }
            return p.ToArray();
        }

        /// <summary>Turns the outline (radius, height) around the Y axis.</summary>
        private static void Lathe(List<Vector3> v, List<int> tri, Vector2[] profile)
        {
            const int segments = 16;
            int rows = profile.Length;
            for (int s = 0; s <= segments; s++)
            {
                float a = 2f * Mathf.PI * s / segments;
                float cos = Mathf.Cos(a), sin = Mathf.Sin(a);
                foreach (Vector2 p in profile)
                    v.Add(new Vector3(p.x * cos, p.y, p.x * sin));
            }
            for (int s = 0; s < segments; s++)
                for (int r = 0; r < rows - 1; r++)
                {
                    int i = s * rows + r;
                    int j = (s + 1) * rows + r;
                    tri.Add(i); tri.Add(i + 1); tri.Add(j);
                    tri.Add(j); tri.Add(i + 1); tri.Add(j + 1);
                }
        }
    }
}
