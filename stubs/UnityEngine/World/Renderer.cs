// Stand-in for the Unity engine: UnityEngine.Renderer (world bounds; material, shadow and property-block state kept), MeshRenderer, SkinnedMeshRenderer and MeshFilter.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();

        // Slot 0 holds the block for the whole renderer, slot i + 1 the one for material i. A stored
        // block is a private copy that is never changed, so copies of the renderer may share it.
        private MaterialPropertyBlock[] m_Blocks = Array.Empty<MaterialPropertyBlock>();

        private const int WholeRenderer = -1;

        public bool enabled { get; set; } = true;

        public bool receiveShadows { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool isVisible => enabled && gameObject.activeInHierarchy;

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); }
        }

        // The stand-in keeps one set of materials; the per-renderer copy Unity makes is not needed for kept values.
        public Material material
        {
            get { return sharedMaterial; }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            get { return sharedMaterials; }
            set { sharedMaterials = value; }
        }

        /// <summary>World-space box of the mesh this renderer draws, or a point at the transform when it draws none.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = DrawnMesh();
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return TransformBounds(mesh.bounds, transform.localToWorldMatrix);
            }
        }

        internal virtual Mesh DrawnMesh() => null;

        internal static Bounds TransformBounds(Bounds local, Matrix4x4 m)
        {
            Vector3 center = m.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            Vector3 ext = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(center, ext * 2f);
        }

        public bool HasPropertyBlock()
        {
            foreach (MaterialPropertyBlock b in m_Blocks)
                if (b != null) return true;
            return false;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, WholeRenderer);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            int slot = materialIndex + 1;
            properties.CopyFrom(slot >= 0 && slot < m_Blocks.Length ? m_Blocks[slot] : null);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, WholeRenderer);

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            int slot = materialIndex + 1;
            if (slot < 0) return;
            MaterialPropertyBlock copy = null;
            if (properties != null && !properties.isEmpty)
            {
                copy = new MaterialPropertyBlock();
                copy.CopyFrom(properties);
            }
            if (slot >= m_Blocks.Length)
            {
                if (copy == null) return;
                Array.Resize(ref m_Blocks, slot + 1);
            }
            m_Blocks[slot] = copy;
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Mesh DrawnMesh()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null ? filter.sharedMesh : null;
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        public bool updateWhenOffscreen { get; set; }

        internal override Mesh DrawnMesh() => sharedMesh;

        /// <summary>Copies the current pose into mesh; the stand-in has no bones, so that is the shared mesh itself.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (sharedMesh == null) mesh.Clear();
            else sharedMesh.CopyTo(mesh);
        }

        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        public Mesh mesh
        {
            get
            {
                if (sharedMesh == null) sharedMesh = new Mesh();
                return sharedMesh;
            }
            set { sharedMesh = value; }
        }
    }
}
