/*
 * Builds signal poles at a road node, one pole and lamp head per approach, and drives them from
 * two signal groups. The phases of both groups come from a shared style, Unity's Time.time and a
 * per-light offset. Build maps each approach's segment to its group and creates the geometry, then
 * paints the lamps once. While the light is enabled, the Ticker calls Tick, which swaps lamp
 * materials only when either group changes state. StateForSegment lets callers read the signal
 * that applies to a given segment.
 */
using System.Collections.Generic;
using UnityEngine;
using QuaveLor.Building;
using QuaveLor.Core;

namespace QuaveLor.Roads
{
    /// <summary>Eine Ampel am Knoten: zwei Signalgruppen gemäß TrafficLightStyle, über die Zeit gesteuert.</summary>
    public class TrafficLight : MonoBehaviour, ITickable
    {
        /// <summary>Eine Zufahrt zum Knoten (Position der Haltelinie, Fahrtrichtung, Signalgruppe 0/1).</summary>
        public struct Approach
        {
            public Vector3 Position;
            public Vector3 Facing;   // Richtung, in die der Mast zeigt (zum Knoten hin)
            /// <summary>
            /// Only 0 and 1 are meaningful: Tick shows any non-zero group with group 1's state.
            /// </summary>
            public int Group;
            public int SegmentId;
        }

        /// <summary>Lampenkopf einer Zufahrt.</summary>
        struct Head
        {
            public int Group;
            public Renderer Red;
            public Renderer Yellow;
            public Renderer Green;
        }

        readonly List<Head> heads = new List<Head>();
        readonly List<GameObject> parts = new List<GameObject>();
        /// <summary>
        /// Filled by Build; StateForSegment returns green for segments that are not listed.
        /// </summary>
        readonly Dictionary<int, int> groupBySegment = new Dictionary<int, int>();
        TrafficLightStyle style;
        /// <summary>
        /// Per-light time shift, so neighboring lights do not switch in lockstep.
        /// </summary>
        float offset;
        /// <summary>
        /// Starts as an invalid state, so the first Tick always repaints every lamp.
        /// </summary>
        SignalState last0 = (SignalState)(-1), last1 = (SignalState)(-1);

        /// <summary>Signalzustand für die Zufahrt eines Segments; Grün, wenn unbekannt.</summary>
        public SignalState StateForSegment(int segmentId)
            => groupBySegment.TryGetValue(segmentId, out int group) ? Evaluate(group) : SignalState.Gruen;

        /// <summary>Ampel mit Mast und Lampenkopf je Zufahrt bauen.</summary>
        public void Build(TrafficLightStyle lightStyle, List<Approach> approaches, int seed)
        {
            Clear();
            style = lightStyle;
            // For example, seed 5 gives 185 % 10 = 5, so the offset is 5 × 1.3 = 6.5 s; offsets
            // range from 0 to 11.7 in steps of 1.3.
            offset = Mathf.Abs(seed * 37) % 10 * 1.3f;

            foreach (var ap in approaches)
            {
                groupBySegment[ap.SegmentId] = ap.Group;
                heads.Add(BuildPole(ap.Position, Quaternion.LookRotation(ap.Facing), ap.Group));
            }
            last0 = last1 = (SignalState)(-1);
            // Paints the lamps at once instead of waiting for the first scheduled tick.
            Tick(0);
        }

        /// <summary>Ampel entfernen.</summary>
        public void Clear()
        {
            // DestroyImmediate removes the parts at once, including outside play mode.
            foreach (var p in parts) if (p != null) DestroyImmediate(p);
            parts.Clear(); heads.Clear(); groupBySegment.Clear();
        }

        Head BuildPole(Vector3 basePos, Quaternion facing, int group)
        {
            var root = new GameObject("Ampel");
            root.hideFlags = gameObject.hideFlags;               // wie das Ampel-Objekt selbst
            root.transform.SetParent(transform, true);
            root.transform.SetPositionAndRotation(basePos, facing);
            parts.Add(root);

            Part(root.transform, PrimitiveType.Cylinder, new Vector3(0, 1.6f, 0), new Vector3(0.12f, 1.6f, 0.12f), style.pole);
            // Kopf mit drei Lampen nach vorn (+Z)
            Part(root.transform, PrimitiveType.Cube, new Vector3(0, 3.25f, 0), new Vector3(0.34f, 0.92f, 0.24f), style.pole);
            Part(root.transform, PrimitiveType.Cube, new Vector3(0, 3.25f, -0.14f), new Vector3(0.46f, 1.04f, 0.03f), style.pole); // Blende

            // Every lamp starts with lampOff; Tick assigns the lit materials.
            Renderer Lamp(float y) => Part(root.transform, PrimitiveType.Sphere, new Vector3(0, y, 0.12f), Vector3.one * 0.21f, style.lampOff);
            return new Head {
                Group = group,
                Red = Lamp(3.54f),
                Yellow = Lamp(3.25f),
                Green = Lamp(2.96f)
            };
        }

        static Renderer Part(Transform parent, PrimitiveType type, Vector3 localPos, Vector3 scale, Material mat)
        {
            var go = GameObject.CreatePrimitive(type);
            DestroyImmediate(go.GetComponent<Collider>());
            go.hideFlags = parent.gameObject.hideFlags;          // wie die Ampel selbst
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            var r = go.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            return r;
        }

        /// <summary>
        /// Only an enabled light is ticked; a disabled one keeps its last lamp colors.
        /// </summary>
        void OnEnable() => Ticker.Register(this, 0.1f);
        void OnDisable() => Ticker.Unregister(this);

        /// <summary>Lampen je Zustand aktualisieren.</summary>
        public void Tick(float dt)
        {
            if (style == null || heads.Count == 0) return;
            SignalState s0 = Evaluate(0), s1 = Evaluate(1);
            // Skips the material writes when neither group has changed since the last paint.
            if (s0 == last0 && s1 == last1) return;
            last0 = s0; last1 = s1;
            foreach (var h in heads)
            {
                SignalState s = h.Group == 0 ? s0 : s1;
                h.Red.sharedMaterial    = s == SignalState.Rot    ? style.red    : style.lampOff;
                h.Yellow.sharedMaterial = s == SignalState.Gelb   ? style.yellow : style.lampOff;
                h.Green.sharedMaterial  = s == SignalState.Gruen  ? style.green  : style.lampOff;
            }
        }

        /// <summary>Signalzustand einer Gruppe zur aktuellen Spielzeit; Gruppe 1 läuft phasenversetzt.</summary>
        SignalState Evaluate(int group)
        {
            if (style == null) return SignalState.Gruen;
            float cyc = style.CycleLength;
            // Group 1 is shifted by one green, yellow and all-red span. For example, with green
            // 20, yellow 3, all-red 2 and a cycle of 50, at t = 10 group 0 is green while group 1
            // sits at 35, which is red.
            float shift = style.greenTime + style.yellowTime + style.allRedTime;
            // Time.time plus the offset, wrapped into one cycle, so each light runs independently
            // of the game calendar.
            float t = (Time.time + offset) % cyc;
            if (group == 1) t = (t + shift) % cyc;
            if (t < style.greenTime) return SignalState.Gruen;
            if (t < style.greenTime + style.yellowTime) return SignalState.Gelb;
            return SignalState.Rot;
        }
    }
}
