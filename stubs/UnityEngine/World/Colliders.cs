// Stand-in for the Unity engine: UnityEngine.Collider and its shapes (BoxCollider, MeshCollider, TerrainCollider, CharacterController), Rigidbody and RaycastHit.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2
    }

    [Flags]
    public enum CollisionFlags
    {
        None = 0,
        Sides = 1,
        Above = 2,
        Below = 4
    }

    public enum RigidbodyInterpolation
    {
        None = 0,
        Interpolate = 1,
        Extrapolate = 2
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public RigidbodyInterpolation interpolation { get; set; } = RigidbodyInterpolation.None;
    }

    /// <summary>Base of every shape the physics queries test. Each collider registers itself when made;
    /// destroyed ones (== null) drop out of the list.</summary>
    public class Collider : Component
    {
        private static readonly List<Collider> all = new List<Collider>();

        public Collider()
        {
            all.Add(this);
        }

        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World-space box around the shape.</summary>
        public Bounds bounds => WorldBounds();

        /// <summary>The enabled colliders on active GameObjects, in creation order.</summary>
        internal static List<Collider> Live()
        {
            all.RemoveAll(c => c == null);
            var live = new List<Collider>(all.Count);
            foreach (Collider c in all)
                if (c.enabled && c.gameObject.activeInHierarchy) live.Add(c);
            return live;
        }

        internal virtual Bounds WorldBounds() => new Bounds(transform.position, Vector3.zero);

        /// <summary>Nearest hit of the ray (unit direction) within maxDistance; a ray starting inside a shape does not hit it.</summary>
        internal virtual bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            // The base shape never reports a ray hit or a box overlap, so only the collider kinds
            // defined in this file take part in queries.
            hit = default;
            return false;
        }

        internal virtual bool OverlapsBox(OrientedBox box) => false;

        /// <summary>Slab test of a ray given in the box's own space; t is shared with the world ray.</summary>
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float tEnter, out int axis, out float sign)
        {
            tEnter = float.NegativeInfinity;
            float tExit = float.PositiveInfinity;
            axis = -1;
            sign = 0f;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < lo[i] || o[i] > hi[i]) return false;
                    continue;
                }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                float s = -1f;
                if (t1 > t2)
                {
                    float tmp = t1; t1 = t2; t2 = tmp;
                    s = 1f;
                }
                if (t1 > tEnter)
                {
                    tEnter = t1;
                    axis = i;
                    sign = s;
                }
                if (t2 < tExit) tExit = t2;
                if (tEnter > tExit) return false;
            }
            return axis >= 0 && tEnter >= 0f;
        }

        /// <summary>A world-space hit on a shape given by a local-to-world matrix and a local normal.</summary>
        internal RaycastHit MakeHit(Vector3 origin, Vector3 direction, float t, Matrix4x4 worldToLocal, Vector3 localNormal)
        {
            // Normals go to world space with the inverse transpose, i.e. the rows of worldToLocal.
            Vector3 n = new Vector3(
                worldToLocal.m00 * localNormal.x + worldToLocal.m10 * localNormal.y + worldToLocal.m20 * localNormal.z,
                worldToLocal.m01 * localNormal.x + worldToLocal.m11 * localNormal.y + worldToLocal.m21 * localNormal.z,
                worldToLocal.m02 * localNormal.x + worldToLocal.m12 * localNormal.y + worldToLocal.m22 * localNormal.z).normalized;
            if (Vector3.Dot(n, direction) > 0f) n = -n;
            return new RaycastHit { point = origin + direction * t, normal = n, distance = t, collider = this };
        }
    }

    /// <summary>A box in world space: centre, three unit axes and the half size along each.</summary>
    internal struct OrientedBox
    {
        public Vector3 center;
        public Vector3 axisX, axisY, axisZ;
        public Vector3 half;

        public Vector3 Axis(int i) => i == 0 ? axisX : i == 1 ? axisY : axisZ;

        public static OrientedBox FromMatrix(Matrix4x4 m, Vector3 localCenter, Vector3 localSize)
        {
            var box = new OrientedBox { center = m.MultiplyPoint3x4(localCenter) };
            Vector3 cx = m.GetColumn(0), cy = m.GetColumn(1), cz = m.GetColumn(2);
            box.half = new Vector3(Math.Abs(localSize.x) * 0.5f * cx.magnitude, Math.Abs(localSize.y) * 0.5f * cy.magnitude,
                Math.Abs(localSize.z) * 0.5f * cz.magnitude);
            box.axisX = cx.sqrMagnitude > 0f ? cx.normalized : Vector3.right;
            box.axisY = cy.sqrMagnitude > 0f ? cy.normalized : Vector3.up;
            box.axisZ = cz.sqrMagnitude > 0f ? cz.normalized : Vector3.forward;
            return box;
        }

        public static OrientedBox FromRotation(Vector3 center, Vector3 halfExtents, Quaternion rotation)
        {
            return new OrientedBox
            {
                center = center,
                half = new Vector3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z)),
                axisX = rotation * Vector3.right,
                axisY = rotation * Vector3.up,
                axisZ = rotation * Vector3.forward
            };
        }

        public Bounds WorldBounds()
        {
            Vector3 e = new Vector3(
                Math.Abs(axisX.x) * half.x + Math.Abs(axisY.x) * half.y + Math.Abs(axisZ.x) * half.z,
                Math.Abs(axisX.y) * half.x + Math.Abs(axisY.y) * half.y + Math.Abs(axisZ.y) * half.z,
                Math.Abs(axisX.z) * half.x + Math.Abs(axisY.z) * half.y + Math.Abs(axisZ.z) * half.z);
            return new Bounds(center, e * 2f);
        }

        /// <summary>Point in the box's own frame (centre at the origin, axes as x, y, z).</summary>
        public Vector3 ToLocal(Vector3 p)
        {
            Vector3 d = p - center;
            return new Vector3(Vector3.Dot(d, axisX), Vector3.Dot(d, axisY), Vector3.Dot(d, axisZ));
        }

        /// <summary>Separating-axis test of two boxes.</summary>
        public bool Intersects(OrientedBox other)
        {
            var axes = new List<Vector3>(15);
            for (int i = 0; i < 3; i++) axes.Add(Axis(i));
            for (int i = 0; i < 3; i++) axes.Add(other.Axis(i));
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                {
                    Vector3 c = Vector3.Cross(Axis(i), other.Axis(j));
                    if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized);
                }
            Vector3 t = other.center - center;
            foreach (Vector3 a in axes)
            {
                float ra = Radius(a), rb = other.Radius(a);
                if (Math.Abs(Vector3.Dot(t, a)) > ra + rb) return false;
            }
            return true;
        }

        public float Radius(Vector3 axis)
            => half.x * Math.Abs(Vector3.Dot(axisX, axis)) + half.y * Math.Abs(Vector3.Dot(axisY, axis)) + half.z * Math.Abs(Vector3.Dot(axisZ, axis));

        /// <summary>Separating-axis test of the box with a world-space triangle.</summary>
        public bool IntersectsTriangle(Vector3 wa, Vector3 wb, Vector3 wc)
        {
            Vector3 v0 = ToLocal(wa), v1 = ToLocal(wb), v2 = ToLocal(wc);
            Vector3 h = half;
            // box face normals
            for (int i = 0; i < 3; i++)
            {
                float mn = Math.Min(v0[i], Math.Min(v1[i], v2[i])), mx = Math.Max(v0[i], Math.Max(v1[i], v2[i]));
                if (mn > h[i] || mx < -h[i]) return false;
            }
            // triangle normal
            Vector3 e0 = v1 - v0, e1 = v2 - v1, e2 = v0 - v2;
            Vector3 n = Vector3.Cross(e0, e1);
            if (!AxisOverlaps(n, v0, v1, v2, h)) return false;
            // edge cross products
            Vector3[] edges = { e0, e1, e2 };
            Vector3[] unit = { Vector3.right, Vector3.up, Vector3.forward };
            foreach (Vector3 e in edges)
                foreach (Vector3 u in unit)
                    if (!AxisOverlaps(Vector3.Cross(u, e), v0, v1, v2, h)) return false;
            return true;
        }

        private static bool AxisOverlaps(Vector3 axis, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 h)
        {
            if (axis.sqrMagnitude < 1e-12f) return true;
            float p0 = Vector3.Dot(v0, axis), p1 = Vector3.Dot(v1, axis), p2 = Vector3.Dot(v2, axis);
            float r = h.x * Math.Abs(axis.x) + h.y * Math.Abs(axis.y) + h.z * Math.Abs(axis.z);
            return !(Math.Min(p0, Math.Min(p1, p2)) > r || Math.Max(p0, Math.Max(p1, p2)) < -r);
        }
    }

    public class BoxCollider : Collider
    {
        private Vector3 m_Center = Vector3.zero, m_Size = Vector3.one;
        // The world box, its bounds and the inverse matrix are kept while the transform's world matrix and the shape stay.
        private Matrix4x4 m_ToLocal;
        private long m_Stamp;
        private OrientedBox m_Box;
        private Bounds m_Bounds;
        private bool m_Valid;

        public Vector3 center { get => m_Center; set { m_Center = value; m_Valid = false; } }
        public Vector3 size { get => m_Size; set { m_Size = value; m_Valid = false; } }

        /// <summary>As Unity does when the collider is added: fits the box to the mesh already on the object.</summary>
        internal void FitToMesh()
        {
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null || mesh.vertexCount == 0) return;
            Bounds b = mesh.bounds;
            center = b.center;
            size = b.size;
        }

        internal OrientedBox WorldBox()
        {
            long stamp = transform.WorldStamp;
            if (!m_Valid || stamp != m_Stamp)
            {
                Matrix4x4 m = transform.localToWorldMatrix;
                m_Stamp = stamp;
                m_ToLocal = m.inverse;
                m_Box = OrientedBox.FromMatrix(m, center, size);
                m_Bounds = m_Box.WorldBounds();
                m_Valid = true;
            }
            return m_Box;
        }

        internal override Bounds WorldBounds()
        {
            WorldBox();
            return m_Bounds;
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            if (!Physics.RayReaches(WorldBounds(), origin, direction, maxDistance)) return false;
            Matrix4x4 toLocal = m_ToLocal;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
            Vector3 halfSize = new Vector3(Math.Abs(size.x), Math.Abs(size.y), Math.Abs(size.z)) * 0.5f;
            if (!RayBox(o, d, center - halfSize, center + halfSize, out float t, out int axis, out float sign)) return false;
            if (t > maxDistance) return false;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            hit = MakeHit(origin, direction, t, toLocal, n);
            return true;
        }

        internal override bool OverlapsBox(OrientedBox box) => WorldBounds().Intersects(box.WorldBounds()) && m_Box.Intersects(box);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public bool convex { get; set; }

        internal override Bounds WorldBounds()
        {
            if (sharedMesh == null) return base.WorldBounds();
            return Renderer.TransformBounds(sharedMesh.VertexBounds, transform.localToWorldMatrix);
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Mesh mesh = sharedMesh;
            if (mesh == null) return false;
            Matrix4x4 toLocal = transform.localToWorldMatrix.inverse;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyVector(direction);
            Bounds lb = mesh.VertexBounds;
            lb.Expand(0.001f);
            if (!lb.Contains(o) && !RayBox(o, d, lb.min, lb.max, out _, out _, out _)) return false;
            Vector3[] v = mesh.VertexData;
            float best = maxDistance;
            Vector3 bestNormal = Vector3.zero;
            bool found = false;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                int[] tris = mesh.SubMeshData(s);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = v[tris[i]], b = v[tris[i + 1]], c = v[tris[i + 2]];
                    if (RayTriangle(o, d, a, b, c, out float t) && t <= best)
                    {
                        best = t;
                        bestNormal = Vector3.Cross(b - a, c - a);
                        found = true;
                    }
                }
            }
            if (!found) return false;
            hit = MakeHit(origin, direction, best, toLocal, bestNormal);
            return true;
        }

        /// <summary>Möller–Trumbore, both faces.</summary>
        private static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            // Hits count from either side of the triangle and the convex flag is not read; Unity's
            // raycasts against a mesh collider skip back faces unless Physics.queriesHitBackfaces
            // is on.
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float w = Vector3.Dot(d, q) * inv;
            if (w < 0f || u + w > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        internal override bool OverlapsBox(OrientedBox box)
        {
            Mesh mesh = sharedMesh;
            if (mesh == null) return false;
            if (!WorldBounds().Intersects(box.WorldBounds())) return false;
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3[] v = mesh.VertexData;
            var world = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) world[i] = m.MultiplyPoint3x4(v[i]);
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                int[] tris = mesh.SubMeshData(s);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                    if (box.IntersectsTriangle(world[tris[i]], world[tris[i + 1]], world[tris[i + 2]])) return true;
            }
            return false;
        }
    }

    public class TerrainCollider : Collider
    {
        private TerrainData m_Data;

        public TerrainData terrainData
        {
            get
            {
                if (m_Data != null) return m_Data;
                Terrain t = GetComponent<Terrain>();
                return t != null ? t.terrainData : null;
            }
            set { m_Data = value; }
        }

        internal override Bounds WorldBounds()
        {
            TerrainData data = terrainData;
            if (data == null) return base.WorldBounds();
            Vector3 size = data.size;
            return new Bounds(transform.position + size * 0.5f, size);
        }

        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            TerrainData data = terrainData;
            if (data == null) return false;
            Vector3 pos = transform.position, size = data.size;
            if (size.x <= 0f || size.z <= 0f) return false;
            // Clip the ray to the terrain's box, then march at half a heightmap cell and refine by bisection.
            Vector3 lo = pos, hi = pos + size;
            hi.y = Math.Max(hi.y, lo.y + 1e-3f);
            float tStart = 0f, tEnd = maxDistance;
            if (!new Bounds((lo + hi) * 0.5f, hi - lo).Contains(origin))
            {
                if (!RayBox(origin, direction, lo, hi, out tStart, out _, out _)) return false;
            }
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-12f) continue;
                float t1 = (lo[i] - origin[i]) / direction[i], t2 = (hi[i] - origin[i]) / direction[i];
                tEnd = Math.Min(tEnd, Math.Max(t1, t2));
            }
            if (tStart > tEnd) return false;
            float cell = Math.Min(size.x, size.z) / Math.Max(1, data.heightmapResolution - 1);
            float step = Math.Max(cell * 0.5f, 0.05f);
            float prevT = tStart;
            float prevAbove = Above(data, pos, origin + direction * prevT);
            if (prevAbove < 0f) return false;
            for (float t = tStart + step; ; t += step)
            {
                bool last = t >= tEnd;
                if (last) t = tEnd;
                float above = Above(data, pos, origin + direction * t);
                if (above <= 0f)
                {
                    float a = prevT, b = t;
                    for (int k = 0; k < 24; k++)
                    {
                        float mid = (a + b) * 0.5f;
                        if (Above(data, pos, origin + direction * mid) > 0f) a = mid;
                        else b = mid;
                    }
                    Vector3 p = origin + direction * b;
                    Vector3 n = data.GetInterpolatedNormal((p.x - pos.x) / size.x, (p.z - pos.z) / size.z);
                    hit = new RaycastHit { point = p, normal = n, distance = b, collider = this };
                    return true;
                }
                prevT = t;
                if (last) return false;
            }
        }

        /// <summary>Height of the point above the terrain surface under it.</summary>
        private static float Above(TerrainData data, Vector3 pos, Vector3 p)
            => p.y - (pos.y + data.GetInterpolatedHeight((p.x - pos.x) / data.size.x, (p.z - pos.z) / data.size.z));

        internal override bool OverlapsBox(OrientedBox box)
        {
            TerrainData data = terrainData;
            if (data == null) return false;
            Bounds wb = box.WorldBounds();
            Vector3 pos = transform.position, size = data.size;
            if (size.x <= 0f || size.z <= 0f) return false;
            if (wb.max.x < pos.x || wb.min.x > pos.x + size.x || wb.max.z < pos.z || wb.min.z > pos.z + size.z) return false;
            // Sample the ground over the box's footprint; the box touches the terrain where its lowest point under a sample is below it.
            int res = Math.Max(2, data.heightmapResolution);
            float cell = Math.Min(size.x, size.z) / (res - 1);
            int nx = Math.Min(64, Math.Max(2, (int)Math.Ceiling(wb.size.x / cell) + 1));
            int nz = Math.Min(64, Math.Max(2, (int)Math.Ceiling(wb.size.z / cell) + 1));
            for (int iz = 0; iz < nz; iz++)
                for (int ix = 0; ix < nx; ix++)
                {
                    float x = wb.min.x + wb.size.x * ix / (nx - 1), z = wb.min.z + wb.size.z * iz / (nz - 1);
                    if (x < pos.x || x > pos.x + size.x || z < pos.z || z > pos.z + size.z) continue;
                    if (!BoxBottomAt(box, x, z, out float bottom)) continue;
                    float ground = pos.y + data.GetInterpolatedHeight((x - pos.x) / size.x, (z - pos.z) / size.z);
                    if (bottom <= ground) return true;
                }
            return false;
        }

        /// <summary>Lowest y of the box on the vertical line through (x, z), false if the line misses it.</summary>
        private static bool BoxBottomAt(OrientedBox box, float x, float z, out float bottom)
        {
            bottom = 0f;
            Vector3 o = box.ToLocal(new Vector3(x, box.center.y, z));
            Vector3 d = new Vector3(box.axisX.y, box.axisY.y, box.axisZ.y);
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (Math.Abs(o[i]) > box.half[i]) return false;
                    continue;
                }
                float t1 = (-box.half[i] - o[i]) / d[i], t2 = (box.half[i] - o[i]) / d[i];
                tMin = Math.Max(tMin, Math.Min(t1, t2));
                tMax = Math.Min(tMax, Math.Max(t1, t2));
            }
            if (tMin > tMax) return false;
            bottom = box.center.y + tMin;
            return true;
        }
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public float skinWidth { get; set; } = 0.08f;
        public float stepOffset { get; set; } = 0.3f;

        public bool isGrounded { get; private set; }

        public Vector3 velocity { get; private set; }

        /// <summary>The capsule as an upright box in world space.</summary>
        internal OrientedBox WorldBox()
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            float sx = Math.Max(((Vector3)m.GetColumn(0)).magnitude, ((Vector3)m.GetColumn(2)).magnitude);
            float sy = ((Vector3)m.GetColumn(1)).magnitude;
            float r = radius * sx;
            float h = Math.Max(height * sy, 2f * r);
            return OrientedBox.FromRotation(m.MultiplyPoint3x4(center), new Vector3(r, h * 0.5f, r), Quaternion.identity);
        }

        internal override Bounds WorldBounds() => WorldBox().WorldBounds();

        internal override bool RaycastShape(Vector3 origin, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            OrientedBox box = WorldBox();
            Vector3 o = origin - box.center;
            if (!RayBox(o, direction, -box.half, box.half, out float t, out int axis, out float sign)) return false;
            if (t > maxDistance) return false;
            Vector3 n = Vector3.zero;
            n[axis] = sign;
            hit = new RaycastHit { point = origin + direction * t, normal = n, distance = t, collider = this };
            return true;
        }

        internal override bool OverlapsBox(OrientedBox box) => WorldBox().Intersects(box);

        /// <summary>Moves by motion, then stands the capsule on the ground below it (other colliders and
        /// the terrain) when it reached or sank into it.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            Vector3 start = transform.position;
            Vector3 target = start + motion;
            transform.position = target;

            // Only Below is ever reported. The capsule is moved the full motion through walls and
            // ceilings, whereas Unity's CharacterController sweeps the capsule, slides along
            // obstacles, applies its slope limit and can return Sides and Above.
            CollisionFlags flags = CollisionFlags.None;
            isGrounded = false;
            OrientedBox box = WorldBox();
            float bottom = box.center.y - box.half.y;
            float reach = Math.Max(stepOffset, 0f) + Math.Max(0f, -motion.y) + box.half.y;
            Vector3 rayStart = new Vector3(box.center.x, bottom + reach, box.center.z);
            if (motion.y <= 1e-4f && Physics.GroundBelow(rayStart, reach + skinWidth + 0.05f, this, out RaycastHit ground))
            {
                float gap = bottom - ground.point.y;
                if (gap <= skinWidth + 0.05f)
                {
                    Vector3 p = transform.position;
                    p.y -= gap;
                    transform.position = p;
                    isGrounded = true;
                    flags |= CollisionFlags.Below;
                }
            }
            float dt = Time.deltaTime;
            velocity = dt > 0f ? (transform.position - start) / dt : Vector3.zero;
            return flags;
        }
    }
}
