namespace QuaveLor.Roads
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>Eine Kreuzung oder ein Knick im Verlauf.</summary>
    [Serializable]
    public class RoadNode
    {
        public int id;
        public Vector3 position;

        /// <summary>Überhöhung am Punkt über dem Grund.</summary>
        public float elevation;

        /// <summary>
        /// Not serialized; holds the ids of segments touching this node and starts empty after
        /// loading.
        /// </summary>
        [NonSerialized] public List<int> segments = new List<int>();
    }

    /// <summary>
    /// Eine gerade oder gebogene Strecke zwischen zwei Knoten.
    /// Hält den Steuerpunkt des Bogens fest.
    /// </summary>
    [Serializable]
    public class RoadSegment
    {
        public int id;
        /// <summary>
        /// Ids of the start and end node.
        /// </summary>
        public int a;
        public int b;
        public Vector3 control;
        public RoadTypeDefinition type;

        [Range(0f, 1f)]
        public float condition = 1f;

        /// <summary>
        /// Runtime values only; they are not saved with the segment.
        /// </summary>
        [NonSerialized] public float length;
        [NonSerialized] public float trimA;
        [NonSerialized] public float trimB;
        [NonSerialized] public RoadSegmentView view;
    }

    /// <summary>
    /// Fußgängerüberweg quer zur Fahrbahn. Hält nur den Ort.
    /// </summary>
    [Serializable]
    public class Crosswalk
    {
        public int segment;
        public float distance;

        /// <summary>Von Hand angebracht.</summary>
        public bool manual;
    }

    /// <summary>
    /// Woran ein Punkt andockt: ein Knoten, eine Stelle auf einem Segment oder
    /// frei (Node und Segment dann -1).
    /// </summary>
    public struct RoadAnchor
    {
        public Vector3 Position;
        public float Elevation;
        public int Node;
        public int Segment;
        public float T;

        /// <summary>
        /// T stays 0, as it only has meaning when Segment is set.
        /// </summary>
        public static RoadAnchor Free(Vector3 p, float elevation) => new RoadAnchor
        {
            Position = p,
            Elevation = elevation,
            Node = -1,
            Segment = -1,
        };
    }
}
