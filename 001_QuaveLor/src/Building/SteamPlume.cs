/*
 * Adds a steam particle system above the object at start and pushes it sideways every frame by the
 * current wind. The plume is created only when WeatherSystem provides a cloud material and the
 * object sits under a PlacedBuilding; otherwise steam stays null and Update does nothing.
 */
using UnityEngine;

namespace QuaveLor.Building
{
    // Dampfwolke auf Schloten: steigt auf und zieht im Wind zur Seite.
    public class SteamPlume : MonoBehaviour
    {
        ParticleSystem steam;

        void Start()
        {
            var mat = World.WeatherSystem.CloudMaterial;
            if (mat == null || GetComponentInParent<PlacedBuilding>() == null) return;

            var go = new GameObject("Dampf");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = Vector3.up * 1.05f;
            steam = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before its modules are set, so no particles
            // with default settings remain; Play at the end starts it configured.
            steam.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = steam.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;   // Dampf bleibt in der Welt zurück
            main.startLifetime = new ParticleSystem.MinMaxCurve(9f, 14f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 4f);   // steigt
            main.startSize = new ParticleSystem.MinMaxCurve(6f, 10f);
            main.startColor = new Color(0.95f, 0.95f, 0.95f, 0.6f);
            // At four particles per second and up to 14 s of life, at most 56 are alive, below
            // this limit.
            main.maxParticles = 120;
            main.scalingMode = ParticleSystemScalingMode.Shape;

            var shape = steam.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.3f;
            shape.rotation = new Vector3(-90f, 0f, 0f);

            var emission = steam.emission;
            emission.rateOverTime = 4f;

            var size = steam.sizeOverLifetime;
            size.enabled = true;
            // Particles grow from 0.6 to 2.2 times their start size, so a 10 m puff ends at 22 m.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));

            var color = steam.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.42f, 0.2f), new GradientAlphaKey(0f, 1f) });
            // Alpha rises to 0.42 by a fifth of the lifetime and falls back to zero at its end.
            color.color = gradient;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            steam.Play();
        }

        void Update()
        {
            if (steam == null) return;
            var weather = World.WeatherSystem.Instance;
            var force = steam.forceOverLifetime;
            force.enabled = true;
            force.space = ParticleSystemSimulationSpace.World;
            // Without a weather system a fixed wind of 0.3 is used; wind 0.5 gives a world force
            // of (0.8, 0, 0.45).
            float w = weather != null ? weather.Wind : 0.3f;
            force.x = new ParticleSystem.MinMaxCurve(w * 1.6f, w * 1.6f);
            force.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            force.z = new ParticleSystem.MinMaxCurve(w * 0.9f, w * 0.9f);
        }
    }
}
