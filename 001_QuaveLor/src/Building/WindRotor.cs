/*
 * Spins the object about its local z axis at a speed set by the wind.
 */
using UnityEngine;

namespace QuaveLor.Building
{
    // Rotor einer Windkraftanlage; die Drehzahl folgt dem Wind.
    public class WindRotor : MonoBehaviour
    {
        float phase;

        void Start() { phase = Random.value * 120f; }

        void Update()
        {
            float wind = World.WeatherSystem.Instance != null ? World.WeatherSystem.Instance.Wind : 0.4f;
            float rpm = Mathf.Lerp(6f, 16f, wind);
            // rpm × 6 gives degrees per second: wind 0.5 gives 11 rpm, i.e. 66°/s.
            phase += rpm * 6f * Time.deltaTime;
            transform.localRotation = Quaternion.Euler(0f, 0f, phase);
        }
    }
}
