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
            float conditionSum = 0;
            int count = 0;
            foreach (int s in node.segments)
            {
                var segment = graph.Segment(s);
                if (segment == null) continue;
                // Division by count gives the mean condition.
                conditionSum += segment.condition;
                count++;
            }
            // Missing segments are left out of the average; with none found the tint stays as it
            // was.
            if (count > 0) RoadSegmentView.ApplyWear(r, conditionSum / count);
        }
    }
}
