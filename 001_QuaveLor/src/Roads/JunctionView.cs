using UnityEngine;

namespace QuaveLor.Roads
{
    /// <summary>Ansicht eines Knotens: Abnutzung nach dem mittleren Zustand
    /// der angeschlossenen Segmente.</summary>
    public class JunctionView : MonoBehaviour
    {
        public int NodeId { get; set; }
        public TrafficLight Lights { get; set; }

        public void RefreshTint(RoadGraph graph)
        {
            var node = graph.Node(NodeId);
            // No tint change without a node, segments or a mesh renderer.
            if (node == null || node.segments.Count == 0 || !TryGetComponent(out MeshRenderer r)) return;
            float best = 0;
            int count = 0;
            foreach (int s in node.segments)
            {
                var segment = graph.Segment(s);
                if (segment == null) continue;
                // Despite its name, best is a sum; division by count gives the mean condition.
                best += segment.condition;
                count++;
            }
            // Missing segments are left out of the average; with none found the tint stays as it
            // was.
            if (count > 0) RoadSegmentView.ApplyWear(r, best / count);
        }
    }
}
