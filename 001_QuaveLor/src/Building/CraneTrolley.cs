using UnityEngine;

namespace QuaveLor.Building
{
    // Laufkatze eines Portalkrans: fährt den Ausleger entlang hin und her.
    public class CraneTrolley : MonoBehaviour
    {
        private const float Speed = 3f;   // Meter je Sekunde

        private float span;
        private Vector3 start;
        private float travelled;

        /// <summary>Fahrweg in Metern ab der jetzigen Stelle, seewärts (lokal +z).</summary>
        public void Configure(float span)
        {
            this.span = Mathf.Max(0f, span);
            start = transform.localPosition;
        }

        /// <summary>
        /// A random start point keeps neighbouring cranes from moving in step.
        /// </summary>
        void Start() { travelled = Random.value * span * 2f; }

        void Update()
        {
            if (span <= 0f) return;
            travelled += Speed * Time.deltaTime;
            // Out and back: the first half of each round trip goes seaward, the second returns.
            float t = Mathf.Repeat(travelled, span * 2f);
            float along = t <= span ? t : span * 2f - t;
            transform.localPosition = start + Vector3.forward * along;
        }
    }
}
