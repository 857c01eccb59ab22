/*
 * Runs once at start. It moves the tree hierarchy into its own layer and combines it for static
 * batching. It sets per-layer cull distances on the main camera and switches each animator outside
 * the player's hierarchy to full culling. No work is done per frame.
 */
using QuaveLor.Player;
using UnityEngine;

namespace QuaveLor.World
{
    public class PerformanceManager : MonoBehaviour
    {
        public const int TreeLayer = 9;
        private const int VehicleLayer = 2;

        [SerializeField] private float vehicleDistance = 600f;
        [SerializeField] private float treeDistance = 1600f;

        private void Start()
        {
            // Bäume kommen in ihren eigenen Layer und werden statisch gebündelt.
            var forest = GameObject.Find("Stadtkern/Baeume");
            if (forest != null)
            {
                foreach (var t in forest.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = TreeLayer;
                StaticBatchingUtility.Combine(forest);
            }

            ApplyCullDistances(Camera.main);

            // Alle Animatoren außer denen des Spielers werden außerhalb der Sicht
            // nicht ausgewertet.
            foreach (var anim in FindObjectsByType<Animator>(FindObjectsSortMode.None))
            {
                // Only animators that exist at Start are affected.
                if (anim.GetComponentInParent<MayorController>() == null)
                    anim.cullingMode = AnimatorCullingMode.CullCompletely;
            }
        }

        private void ApplyCullDistances(Camera cam)
        {
            if (cam == null) return;
            // Layers left at 0 use the camera's far clip plane; only vehicles and trees are cut
            // off earlier.
            var d = new float[32];
            d[VehicleLayer] = vehicleDistance;
            d[TreeLayer] = treeDistance;
            cam.layerCullDistances = d;
        }
    }
}
