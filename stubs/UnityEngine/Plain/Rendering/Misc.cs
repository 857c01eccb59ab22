// Stand-in for the Unity engine: Gizmos, LODGroup and StaticBatchingUtility, keeping values only (nothing is drawn or batched).
namespace UnityEngine
{
    public static class Gizmos
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void DrawWireCube(Vector3 center, Vector3 size)
        {
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        private LOD[] lods = new LOD[0];

        public LOD[] GetLODs()
        {
            return (LOD[])lods.Clone();
        }

        public void SetLODs(LOD[] lods)
        {
            this.lods = lods == null ? new LOD[0] : (LOD[])lods.Clone();
        }
    }

    public static class StaticBatchingUtility
    {
        /// <summary>
        /// Does nothing in this stub; Unity combines the static meshes under the root into batches.
        /// </summary>
        public static void Combine(GameObject staticBatchRoot)
        {
        }
    }
}
