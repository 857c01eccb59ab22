// Stand-in for the Unity engine: UnityEngine.Mesh (vertex data, submeshes, real bounds/normals, CombineMeshes), CombineInstance and index formats.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Color[] m_Colors = Array.Empty<Color>();
        private readonly Vector2[][] m_UVs = new Vector2[8][];
        private List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        private Bounds m_Bounds;
        private bool m_Readable = true;
        private Bounds m_VertexBounds;
        private int m_VertexBoundsVersion = -1;

        public Mesh()
        {
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = Array.Empty<Vector2>();
        }

        /// <summary>Bumped on every change of vertices or triangles; physics keys its caches on it.</summary>
        internal int Version { get; private set; }

        internal Vector3[] VertexData => m_Vertices;

        /// <summary>Box around the vertices as they are now (bounds may have been set by hand), for physics.</summary>
        internal Bounds VertexBounds
        {
            get
            {
                if (m_VertexBoundsVersion != Version)
                {
                    m_VertexBounds = BoundsOf(m_Vertices);
                    m_VertexBoundsVersion = Version;
                }
                return m_VertexBounds;
            }
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public bool isReadable => m_Readable;

        public int vertexCount => m_Vertices.Length;

        public Bounds bounds
        {
            get { return m_Bounds; }
            set { m_Bounds = value; }
        }

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { SetVertices(value); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_Normals.Clone(); }
            // Any length is stored here, unlike Unity, which logs an error and rejects an array
            // whose size differs from the vertex count; the same holds for tangents, colors and
            // the UV channels.
            set { m_Normals = value == null ? Array.Empty<Vector3>() : (Vector3[])value.Clone(); }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])m_Tangents.Clone(); }
            set { m_Tangents = value == null ? Array.Empty<Vector4>() : (Vector4[])value.Clone(); }
        }

        public Color[] colors
        {
            get { return (Color[])m_Colors.Clone(); }
            set { m_Colors = value == null ? Array.Empty<Color>() : (Color[])value.Clone(); }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])m_UVs[0].Clone(); }
            set { SetUVs(0, value); }
        }

        public Vector2[] uv2
        {
            get { return (Vector2[])m_UVs[1].Clone(); }
            set { SetUVs(1, value); }
        }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (int[] sub in m_SubMeshes) all.AddRange(sub);
                return all.ToArray();
            }
            set
            {
                int[] checkedIndices = CheckedIndices(value);
                if (checkedIndices == null) return;
                m_SubMeshes = new List<int[]> { checkedIndices };
                Changed();
            }
        }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                if (value < 0) value = 0;
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
                Changed();
            }
        }

        public void Clear() => Clear(true);

        /// <summary>
        /// keepVertexLayout is ignored in this stub, and every attribute array is emptied either
        /// way, whereas Unity uses the flag to decide whether the vertex attribute layout survives
        /// the clear.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_Tangents = Array.Empty<Vector4>();
            m_Colors = Array.Empty<Color>();
            for (int i = 0; i < m_UVs.Length; i++) m_UVs[i] = Array.Empty<Vector2>();
            m_SubMeshes = new List<int[]> { Array.Empty<int>() };
            m_Bounds = new Bounds();
            Changed();
        }

        /// <summary>
        /// Does nothing in this stub, while Unity marks the mesh to use dynamic buffers for
        /// frequent updates.
        /// </summary>
        public void MarkDynamic()
        {
        }

        /// <summary>Hands the data to the GPU; with markNoLongerReadable the mesh reports isReadable false afterwards.</summary>
        public void UploadMeshData(bool markNoLongerReadable)
        {
            // Only the flag changes in this stub, so vertices, normals and the other getters still
            // return the data afterwards, unlike Unity, which releases the CPU-side copy and logs
            // an error when a non-readable mesh's data is read.
            if (markNoLongerReadable) m_Readable = false;
        }

        public void SetVertices(List<Vector3> inVertices) => SetVertices(inVertices?.ToArray());

        public void SetVertices(Vector3[] inVertices)
        {
            m_Vertices = inVertices == null ? Array.Empty<Vector3>() : (Vector3[])inVertices.Clone();
            // Unity recalculates the bounds whenever the vertex positions are assigned.
            RecalculateBounds();
            Changed();
        }

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals?.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents?.ToArray();
        public void SetTangents(Vector4[] inTangents) => tangents = inTangents;
        public void SetColors(List<Color> inColors) => colors = inColors?.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;

        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ToArray());

        public void SetUVs(int channel, Vector2[] uvs)
        {
            if (channel < 0 || channel >= m_UVs.Length) throw new ArgumentOutOfRangeException(nameof(channel));
            m_UVs[channel] = uvs == null ? Array.Empty<Vector2>() : (Vector2[])uvs.Clone();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles?.ToArray(), submesh);

        /// <summary>
        /// Unity recalculates the bounds after setting triangles by default, but this stub leaves
        /// them alone, so bounds set by hand survive here.
        /// </summary>
        public void SetTriangles(int[] triangles, int submesh)
        {
            // Like Unity, bad input is reported and leaves the mesh as it was.
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            int[] checkedIndices = CheckedIndices(triangles);
            if (checkedIndices == null) return;
            m_SubMeshes[submesh] = checkedIndices;
            Changed();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Debug.LogError("Failed getting triangles. Submesh index is out of bounds.");
                return Array.Empty<int>();
            }
            return (int[])m_SubMeshes[submesh].Clone();
        }

        internal int[] SubMeshData(int submesh) => m_SubMeshes[submesh];

        /// <summary>
        /// indexStart is left at 0 for every submesh, and baseVertex and bounds are not filled,
        /// unlike Unity, where indexStart is the submesh's offset into the shared index buffer. An
        /// index outside the submesh range throws here instead of Unity's error handling.
        /// </summary>
        public SubMeshDescriptor GetSubMesh(int index)
        {
            int[] tris = m_SubMeshes[index];
            var d = new SubMeshDescriptor { indexCount = tris.Length };
            if (tris.Length > 0)
            {
                int lo = int.MaxValue, hi = int.MinValue;
                foreach (int i in tris)
                {
                    if (i < lo) lo = i;
                    if (i > hi) hi = i;
                }
                d.firstVertex = lo;
                d.vertexCount = hi - lo + 1;
            }
            return d;
        }

        /// <summary>A copy of the indices, or null (after logging Unity's error) when they do not form triangles of this mesh.</summary>
        private int[] CheckedIndices(int[] indices)
        {
            if (indices == null) return Array.Empty<int>();
            if (indices.Length % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return null;
            }
            foreach (int i in indices)
            {
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return null;
                }
            }
            return (int[])indices.Clone();
        }

        private void Changed()
        {
            Version++;
        }

        public void RecalculateBounds()
        {
            m_Bounds = BoundsOf(m_Vertices);
        }

        private static Bounds BoundsOf(Vector3[] vertices)
        {
            var b = new Bounds();
            if (vertices.Length == 0) return b;
            Vector3 lo = vertices[0], hi = vertices[0];
            foreach (Vector3 v in vertices)
            {
                lo = Vector3.Min(lo, v);
                hi = Vector3.Max(hi, v);
            }
            b.SetMinMax(lo, hi);
            return b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (int[] tris in m_SubMeshes)
            {
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_Vertices[tris[i]], b = m_Vertices[tris[i + 1]], c = m_Vertices[tris[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += face;
                    n[tris[i + 1]] += face;
                    n[tris[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        public void RecalculateTangents()
        {
            var tangentSums = new Vector3[m_Vertices.Length];
            var bitangentSums = new Vector3[m_Vertices.Length];
            Vector2[] uv0 = m_UVs[0];
            bool hasUv = uv0.Length == m_Vertices.Length;
            if (hasUv)
            {
                foreach (int[] tris in m_SubMeshes)
                {
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        int i0 = tris[i], i1 = tris[i + 1], i2 = tris[i + 2];
                        Vector3 e1 = m_Vertices[i1] - m_Vertices[i0], e2 = m_Vertices[i2] - m_Vertices[i0];
                        Vector2 d1 = uv0[i1] - uv0[i0], d2 = uv0[i2] - uv0[i0];
                        float det = d1.x * d2.y - d2.x * d1.y;
                        if (Math.Abs(det) < 1e-12f) continue;
                        float r = 1f / det;
                        Vector3 sdir = (e1 * d2.y - e2 * d1.y) * r;
                        Vector3 tdir = (e2 * d1.x - e1 * d2.x) * r;
                        tangentSums[i0] += sdir; tangentSums[i1] += sdir; tangentSums[i2] += sdir;
                        bitangentSums[i0] += tdir; bitangentSums[i1] += tdir; bitangentSums[i2] += tdir;
                    }
                }
            }
            var result = new Vector4[m_Vertices.Length];
            for (int i = 0; i < result.Length; i++)
            {
                Vector3 normal = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                Vector3 t = Vector3.ProjectOnPlane(tangentSums[i], normal).normalized;
                if (t.sqrMagnitude < 0.5f) t = Vector3.ProjectOnPlane(Vector3.right, normal).normalized;
                if (t.sqrMagnitude < 0.5f) t = Vector3.forward;
                float w = Vector3.Dot(Vector3.Cross(normal, t), bitangentSums[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            m_Tangents = result;
        }

        /// <summary>Appends the given meshes with their transforms applied: one submesh in all when
        /// mergeSubMeshes, else one submesh per instance.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var tans = new List<Vector4>();
            var cols = new List<Color>();
            var uvs = new List<Vector2>[m_UVs.Length];
            for (int c = 0; c < uvs.Length; c++) uvs[c] = new List<Vector2>();
            var subs = new List<List<int>>();
            bool anyNormals = false, anyTangents = false, anyColors = false;
            var anyUv = new bool[m_UVs.Length];
            foreach (CombineInstance ci in combine)
            {
                Mesh src = ci.mesh;
                if (src == null) continue;
                anyNormals |= src.m_Normals.Length > 0;
                anyTangents |= src.m_Tangents.Length > 0;
                anyColors |= src.m_Colors.Length > 0;
                for (int c = 0; c < m_UVs.Length; c++) anyUv[c] |= src.m_UVs[c].Length > 0;
            }
            foreach (CombineInstance ci in combine)
            {
                Mesh src = ci.mesh;
                if (src == null) continue;
                if (ci.subMeshIndex < 0 || ci.subMeshIndex >= src.m_SubMeshes.Count) continue;
                int offset = verts.Count;
                Matrix4x4 m = useMatrices ? ci.transform : Matrix4x4.identity;
                Matrix4x4 normalMatrix = m.inverse.transpose;
                for (int i = 0; i < src.m_Vertices.Length; i++)
                {
                    verts.Add(m.MultiplyPoint3x4(src.m_Vertices[i]));
                    if (anyNormals)
                        norms.Add(i < src.m_Normals.Length ? normalMatrix.MultiplyVector(src.m_Normals[i]).normalized : Vector3.up);
                    if (anyTangents)
                    {
                        Vector4 t = i < src.m_Tangents.Length ? src.m_Tangents[i] : new Vector4(1f, 0f, 0f, 1f);
                        Vector3 td = m.MultiplyVector(new Vector3(t.x, t.y, t.z)).normalized;
                        tans.Add(new Vector4(td.x, td.y, td.z, t.w));
                    }
                    if (anyColors) cols.Add(i < src.m_Colors.Length ? src.m_Colors[i] : Color.white);
                    for (int c = 0; c < m_UVs.Length; c++)
                        if (anyUv[c]) uvs[c].Add(i < src.m_UVs[c].Length ? src.m_UVs[c][i] : Vector2.zero);
                }
                List<int> target;
                if (mergeSubMeshes)
                {
                    if (subs.Count == 0) subs.Add(new List<int>());
                    target = subs[0];
                }
                else
                {
                    target = new List<int>();
                    subs.Add(target);
                }
                foreach (int index in src.m_SubMeshes[ci.subMeshIndex]) target.Add(index + offset);
            }
            m_Vertices = verts.ToArray();
            m_Normals = norms.ToArray();
            m_Tangents = tans.ToArray();
            m_Colors = cols.ToArray();
            for (int c = 0; c < m_UVs.Length; c++) m_UVs[c] = uvs[c].ToArray();
            m_SubMeshes = new List<int[]>();
            foreach (List<int> s in subs) m_SubMeshes.Add(s.ToArray());
            if (m_SubMeshes.Count == 0) m_SubMeshes.Add(Array.Empty<int>());
            RecalculateBounds();
            Changed();
        }

        /// <summary>Copies every vertex attribute and submesh of this mesh into target.</summary>
        internal void CopyTo(Mesh target)
        {
            target.m_Vertices = (Vector3[])m_Vertices.Clone();
            target.m_Normals = (Vector3[])m_Normals.Clone();
            target.m_Tangents = (Vector4[])m_Tangents.Clone();
            target.m_Colors = (Color[])m_Colors.Clone();
            for (int c = 0; c < m_UVs.Length; c++) target.m_UVs[c] = (Vector2[])m_UVs[c].Clone();
            target.m_SubMeshes = new List<int[]>();
            foreach (int[] s in m_SubMeshes) target.m_SubMeshes.Add((int[])s.Clone());
            target.m_Bounds = m_Bounds;
            target.indexFormat = indexFormat;
            target.Changed();
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1
    }

    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
    }
}
