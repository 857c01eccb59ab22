/*
 * Drives the sun and moon lights, the trilight ambient colours, the fog, the skybox exposure and
 * material emission each frame from the clock's time of day. Update derives a sun elevation and
 * turns it into a day factor and a golden-hour factor. Most other values are blended from those
 * two. The static Night and SunElevation properties expose the result to other code. Awake fills a
 * static window-material set that IsWindowMaterial queries, Start caches the skybox exposure, and
 * OnDisable restores the exposure and sets fixed emission.
 */
using System.Collections.Generic;
using QuaveLor.Core;
using UnityEngine;

namespace QuaveLor.World
{
    /// <summary>
    /// Tag-Nacht-Zyklus: Sonne und Mond wandern mit der Spieluhr, das Ambiente
    /// durchläuft Nacht - Dämmerung - Tag und der Himmel wird abgedunkelt. Im Dunkeln
    /// leuchten die markierten Fenster-/Lampen-Materialien. Bleibt stehen, wo keine Uhr gesetzt ist.
    /// </summary>
    public class DayNightCycle : MonoBehaviour
    {
        [SerializeField] private GameClock clock;
        [SerializeField] private Light sun;
        [SerializeField] private Light moon;
        [SerializeField] private float maxSunElevation = 58f;

        [Header("Leuchtende Materialien")]
        [Tooltip("Fassaden mit Emission Map (Fenster)")]
        [SerializeField] private Material[] windowMaterials;
        [Tooltip("Laternen, Scheinwerfer usw.")]
        [SerializeField] private Material[] lampMaterials;
        [SerializeField] private Color windowColor = new Color(1f, 0.78f, 0.5f);
        [SerializeField] private Color lampColor = new Color(1f, 0.82f, 0.55f);

        private Material skybox;
        /// <summary>
        /// Fallback used only when the skybox has no _Exposure property; otherwise Start overwrites
        /// it, so Update and OnDisable work relative to the skybox's own value.
        /// </summary>
        private float baseExposure = 1.25f;
        private const float NightSkyExposure = 0.55f;

        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        private static readonly Color NightSky = new Color(0.45f, 0.5f, 0.66f);
        private static readonly Color NightEquator = new Color(0.34f, 0.37f, 0.48f);
        private static readonly Color NightGround = new Color(0.22f, 0.23f, 0.28f);
        private static readonly Color NightFog = new Color(0.24f, 0.28f, 0.4f);
        private static readonly Color DaySky = new Color(0.55f, 0.65f, 0.8f);
        private static readonly Color DayEquator = new Color(0.55f, 0.58f, 0.6f);
        private static readonly Color DuskSky = new Color(0.45f, 0.35f, 0.4f);
        private static readonly Color DuskEquator = new Color(0.75f, 0.45f, 0.3f);

        /// <summary>
        /// Static and shared by all instances; each Awake clears it, so it holds the window
        /// materials of whichever instance woke last.
        /// </summary>
        private static readonly HashSet<Material> windowSet = new HashSet<Material>();

        /// <summary>Aktuelle Nacht-Intensität 0 = heller Tag, 1 = finstere Nacht.</summary>
        public static float Night { get; private set; }

        /// <summary>Sonnenhöhe in Grad; negativ abends/nachts.</summary>
        public static float SunElevation { get; private set; }

        /// <summary>True, wenn das Material zu den nachts leuchtenden Fenster-Materialien gehört.</summary>
        public static bool IsWindowMaterial(Material m)
        {
            return m != null && windowSet.Contains(m);
        }

        private void Awake()
        {
            windowSet.Clear();
            if (windowMaterials == null) return;
            foreach (Material m in windowMaterials)
            {
                if (m != null) windowSet.Add(m);
            }
        }

        private void Start()
        {
            skybox = RenderSettings.skybox;
            if (skybox != null && skybox.HasProperty("_Exposure"))
            {
                baseExposure = skybox.GetFloat("_Exposure");
            }

            // Trilight mode makes the sky, equator and ground colours set in Update take effect.
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            if (sun != null) RenderSettings.sun = sun;
        }

        private void Update()
        {
            // Without a clock, lights, ambient and emission keep whatever values they last had.
            if (clock == null) return;
            float t = clock.TimeOfDay;

            // Sonne auf dem 6h..18h-Bogen; außerhalb wird die Höhe negativ
            float cycle = (t - 6f) / 12f; // 0 am Aufgang, 0.5 Mittag, 1 Untergang
            // Example: t=12 gives cycle 0.5 and elevation 58; t=0 gives cycle -0.5 and elevation
            // -58, so the sun sits below the horizon all night.
            float elevation = maxSunElevation * Mathf.Sin(cycle * Mathf.PI);
            // Lerp clamps cycle, so the azimuth holds at 90 before sunrise and at 270 after
            // sunset.
            float azimuth = Mathf.Lerp(90f, 270f, cycle); // Ost → Süd → West
            SunElevation = elevation;

            // Day ramps between elevations -6 and 8; at elevation 1, InverseLerp gives 0.5, so day
            // and Night are both 0.5.
            float day = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-6f, 8f, elevation));
            Night = 1f - day;
            // Peaks at 1 at elevation 4 and falls to 0 at -10 or 18 degrees.
            float golden = Mathf.Clamp01(1f - Mathf.Abs(elevation - 4f) / 14f);

            if (sun != null)
            {
                // Pitch is clamped at -10 so the light does not swing far beneath the ground at
                // night.
                sun.transform.rotation = Quaternion.Euler(Mathf.Max(elevation, -10f), azimuth + 180f, 0f);
                sun.intensity = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-3f, 12f, elevation)) * 2.3f;
                sun.color = Color.Lerp(new Color(1f, 0.92f, 0.84f), new Color(1f, 0.5f, 0.25f), golden);
                // Shadows switch off once the sun has almost faded.
                sun.shadows = sun.intensity > 0.05f ? LightShadows.Soft : LightShadows.None;
            }

            if (moon != null)
            {
                // Mond in der Gegenphase der Sonne; Intensität skaliert mit der Nacht
                float moonCycle = (t - 18f + 24f) % 24f / 12f;
                float moonElevation = 55f * Mathf.Sin(moonCycle * Mathf.PI);
                // Pitch is held at 8 or more, so the moon always shines from above the horizon
                // even when its computed elevation is negative.
                moon.transform.rotation = Quaternion.Euler(
                    Mathf.Max(moonElevation, 8f),
                    Mathf.Lerp(100f, 260f, moonCycle) + 180f,
                    0f);
                moon.color = new Color(0.72f, 0.8f, 1f);
                moon.shadows = LightShadows.Soft;
                // Rises from 1.35 to 2 as the moon climbs to 30 degrees and is then scaled by
                // Night, so it is zero in full day.
                moon.intensity = Mathf.Lerp(1.35f, 2f, Mathf.InverseLerp(0f, 30f, moonElevation)) * Night;
                moon.enabled = moon.intensity > 0.01f;
            }

            RenderSettings.ambientSkyColor = Blend(NightSky, DuskSky, DaySky, day, golden);
            RenderSettings.ambientEquatorColor = Blend(NightEquator, DuskEquator, DayEquator, day, golden);
            RenderSettings.ambientGroundColor = Color.Lerp(NightGround, new Color(0.3f, 0.28f, 0.25f), day);
            RenderSettings.fogColor = Blend(NightFog, new Color(0.8f, NightSkyExposure, 0.4f), new Color(0.7f, 0.78f, 0.87f), day, golden);

            if (skybox != null && skybox.HasProperty("_Exposure"))
            {
                skybox.SetFloat("_Exposure", Mathf.Lerp(NightSkyExposure, baseExposure, day));
            }

            // Leuchtende Materialien: warmes Glimmen in der Nacht.
            float glow = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.85f, Night));
            SetEmission(windowMaterials, windowColor * (glow * 2.2f));
            // Lamps never go dark: 0.25 times lampColor by day, up to 3.75 times at Night 1.
            SetEmission(lampMaterials, lampColor * (0.25f + Night * 3.5f));
        }

        private static Color Blend(Color night, Color dusk, Color dayColor, float day, float golden)
        {
            // Golden hour pulls the day/night mix at most 60 percent toward the dusk colour.
            return Color.Lerp(Color.Lerp(night, dayColor, day), dusk, golden * 0.6f);
        }

        /// <summary>
        /// Sets the property on the material asset itself, so every renderer using that material
        /// shows the change.
        /// </summary>
        private static void SetEmission(Material[] materials, Color color)
        {
            if (materials == null) return;
            foreach (Material m in materials)
            {
                if (m != null) m.SetColor(EmissionColor, color);
            }
        }

        private void OnDisable()
        {
            // Windows go dark and lamps keep a fixed glow of twice lampColor, independent of the
            // time.
            SetEmission(windowMaterials, Color.black);
            SetEmission(lampMaterials, lampColor * 2f);
            if (skybox != null && skybox.HasProperty("_Exposure"))
            {
                skybox.SetFloat("_Exposure", baseExposure);
            }
        }
    }
}
