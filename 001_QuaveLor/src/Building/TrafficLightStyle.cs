/*
 * Materials and phase durations for traffic lights.
 */
using UnityEngine;

namespace QuaveLor.Building
{
    // Verkehrsampel: Materialien und Phasendauern.
    [CreateAssetMenu(menuName = "QuaveLor/Ampel-Stil", fileName = "Ampel")]
    public class TrafficLightStyle : ScriptableObject
    {
        public Material pole, lampOff, red, yellow, green;

        [Header("Phasen in Sekunden")]
        public float greenTime = 9f, yellowTime = 2f, allRedTime = 1f;

        /// <summary>
        /// Green, yellow and all-red summed, then doubled; defaults give 2 × 12 = 24 s.
        /// </summary>
        public float CycleLength => 2f * (greenTime + yellowTime + allRedTime);
    }
}
