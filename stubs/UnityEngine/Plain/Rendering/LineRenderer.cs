// Stand-in for the Unity engine: LineRenderer, keeping its points and settings (nothing is drawn).
using System;

namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        /// <summary>
        /// Both starting points are zero here, while a new Unity LineRenderer starts at (0,0,0) and
        /// (0,0,1).
        /// </summary>
        private Vector3[] positions = new Vector3[2];

        public int positionCount
        {
            get { return positions.Length; }
            set { Array.Resize(ref positions, Math.Max(0, value)); }
        }

        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= positions.Length) throw new IndexOutOfRangeException("LineRenderer.SetPosition index out of bounds");
            positions[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return positions[index];
        }

        /// <summary>Sets the first positions.Length points; positionCount stays as it is.</summary>
        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            Array.Copy(positions, this.positions, Math.Min(positions.Length, this.positions.Length));
        }
    }
}
