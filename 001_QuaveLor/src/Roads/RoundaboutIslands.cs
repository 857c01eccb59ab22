/*
 * Keeps one grass island with a curb, plus a tree when there is room, in the middle of each
 * connected group of roundabout segments in the road graph. The graph's Changed event only sets a
 * dirty flag. LateUpdate then rebuilds at most once per frame: it destroys every earlier island
 * and builds them all again. Segments are grouped by a depth-first walk over the nodes they share.
 * Each island is centred on the mean of the collected node positions, and its radius is the mean
 * flat distance to that centre minus half the road width and a margin.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuaveLor.Roads
{
    /// <summary>
    /// Visual center of every roundabout: a central island of grass with a curb and a tree
    /// in the middle. The island has no colliders, so it is never pickable.
    /// </summary>
    public class RoundaboutIslands : MonoBehaviour
    {
        /// <summary>
        /// When left unset, OnEnable looks for a RoadGraph on the same object, then falls back to
        /// RoadGraph.Instance.
        /// </summary>
        [SerializeField] RoadGraph graph;
        [SerializeField] Material grass;
        [SerializeField] Material curb;

        readonly List<GameObject> islands = new List<GameObject>();
        /// <summary>
        /// Starts true so the first LateUpdate builds islands for the roundabouts that already
        /// exist.
        /// </summary>
        bool dirty = true;

        void OnEnable()
        {
            if (graph == null)
                graph = GetComponent<RoadGraph>() ?? RoadGraph.Instance;
            // Paired with the unsubscribe in OnDisable, so a disabled component is not marked
            // dirty.
            if (graph != null)
                graph.Changed += MarkDirty;
        }

        void OnDisable()
        {
            if (graph != null)
                graph.Changed -= MarkDirty;
        }

        void MarkDirty() => dirty = true;

        void LateUpdate()
        {
            if (!dirty || graph == null)
                return;
            // Cleared before Rebuild runs, so a Changed event raised while rebuilding schedules
            // one more pass.
            dirty = false;
            Rebuild();
        }

        void Rebuild()
        {
            foreach (var island in islands)
                if (island != null)
                    Destroy(island);
            islands.Clear();

            // Ids of segments already placed in a group. Every roundabout segment joins at most
            // one group, which gives one island per ring.
            var done = new HashSet<int>();
            foreach (var segment in graph.Segments)
            {
                if (segment.type == null || !segment.type.roundabout || done.Contains(segment.id))
                    continue;

                // Collect the loop, then build one island at its measured center.
                var points = new List<Vector3>();
                float width = segment.type.width;
                var stack = new Stack<RoadSegment>();
                stack.Push(segment);
                // Segments are marked when pushed, not when popped, so no segment is pushed twice.
                done.Add(segment.id);
                while (stack.Count > 0)
                {
                    RoadSegment s = stack.Pop();
                    // Only each segment's a-node is recorded, so a closed ring of n segments
                    // yields n points.
                    points.Add(graph.Node(s.a).position);
                    foreach (int n in new[] { s.a, s.b })
                        foreach (int other in graph.Node(n).segments)
                        {
                            RoadSegment os = graph.Segment(other);
                            if (os == null || os.type == null || !os.type.roundabout || done.Contains(os.id))
                                continue;
                            done.Add(os.id);
                            stack.Push(os);
                        }
                }

                // Groups of fewer than three segments are skipped.
                if (points.Count < 3)
                    continue;

                // Example: nodes at (±10, 0, 0) and (0, 0, ±10) give centre (0, 0, 0) and radius
                // 10. With width 8 the island radius is 10 − 4 − 0.4 = 5.6.
                Vector3 center = Vector3.zero;
                foreach (var p in points)
                    center += p;
                center /= points.Count;
                float radius = 0;
                foreach (var p in points)
                    radius += Vector3.Distance(RoadCurve.Flat(p), RoadCurve.Flat(center));
                radius /= points.Count;

                islands.Add(Island(center, radius - width * 0.5f - 0.4f));
            }
        }

        GameObject Island(Vector3 center, float radius)
        {
            var island = new GameObject("Kreisverkehr-Insel");
            island.transform.SetParent(transform, false);
            float ground = RoadCurve.Ground(center);
            // The averaged y is replaced by the ground height under the centre.
            island.transform.position = new Vector3(center.x, ground, center.z);
            // The curb disc is 0.3 wider and 0.06 lower than the grass disc, so it shows as a thin
            // rim around the lawn.
            Disc(island.transform, "Bordstein", radius + 0.3f, 0.3f, curb);
            Disc(island.transform, "Rasen", radius, 0.36f, grass);

            // A tree in the middle when the island is big enough.
            if (graph.bark != null && graph.leaves != null && radius > 4)
            {
                var trunk = Part(island.transform, PrimitiveType.Cylinder, new Vector3(0, 2.2f, 0), new Vector3(0.5f, 2, 0.5f), graph.bark);
                trunk.name = "Stamm";
                var crown = Part(island.transform, PrimitiveType.Sphere, new Vector3(0, 5.5f, 0), new Vector3(5, 4.2f, 5), graph.leaves);
                crown.name = "Krone";
            }
            return island;
        }

        static void Disc(Transform parent, string name, float radius, float height, Material mat)
        {
            // Unity's cylinder is 2 units tall with radius 0.5. A y-scale of height·0.5 makes it
            // height tall, an x/z scale of radius·2 gives the requested radius, and raising it by
            // height/2 puts its base at the island origin.
            var disc = Part(parent, PrimitiveType.Cylinder, new Vector3(0, height * 0.5f, 0), new Vector3(radius * 2, height * 0.5f, radius * 2), mat);
            disc.name = name;
        }

        static GameObject Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            // Removing the collider keeps ground raycasts from hitting the island.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = scale;
            var r = go.GetComponent<MeshRenderer>();
            if (mat != null)
                r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return go;
        }
    }
}
