/*
 * Keeps a snow cover between 0 and 1 and two seasonal weights, Autumn and Bare, up to date each
 * frame from the game clock and the weather, then calls Apply and steers a falling-leaf particle
 * emitter. Snow grows while it snows below 1.5 degrees and otherwise melts above 1 degree, at a
 * rate built from temperature, rain and clear daylight, both scaled by the clock step since the
 * previous frame. Remember caches each material's original base color and a texture-averaged
 * color, and ApplySnow relies on that cache to tint a material toward snow or swap in a snow
 * texture. Every five real seconds it checks for a BuildingRole.Strassenmeisterei building, which
 * lowers RoadSnow. Only the snow cover goes into a save state; the seasonal weights are recomputed
 * from the clock on the next Update.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Roads;
using UnityEngine;

namespace QuaveLor.World
{
    /// <summary>
    /// Winter und Herbst. Bei Schneefall und Kälte legt sich Schnee auf den Boden, bei
    /// Wärme, Sonne und Regen schmilzt er wieder ab. Im Herbst fällt Laub, und der Boden
    /// färbt sich ins Kahle.
    ///
    /// Auf den Straßen bleibt weniger Schnee liegen, sobald es eine Straßenmeisterei gibt.
    /// </summary>
    public partial class SeasonSystem : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and never cleared, so if several instances exist, the one that woke last is
        /// reachable here.
        /// </summary>
        public static SeasonSystem Instance { get; private set; }

        /// <summary>Schneebedeckung 0–1.</summary>
        public float SnowCover { get; private set; }
        /// <summary>Schneehöhe in Zentimetern.</summary>
        public int SnowDepthCm => Mathf.RoundToInt(SnowCover * 15f);
        /// <summary>
        /// Set each Update by Window over the day of year: 0 before day 245, rising to 1 at day
        /// 285, full until 310 and back to 0 at day 335.
        /// </summary>
        public float Autumn { get; private set; }
        /// <summary>
        /// The larger of a ramp from day 305 to 340 and a falling ramp from day 85 to 60; for
        /// example, day 70 gives InverseLerp(85, 60, 70) = 0.6.
        /// </summary>
        public float Bare { get; private set; }

        [SerializeField] private GameClock clock;
        [SerializeField] private Material leaves;
        [SerializeField] private SnowGroup[] groups;

        [System.Serializable]
        public class SnowGroup
        {
            public string name;
            public Material[] materials;
            [Range(0, 1)] public float strength = 1f;
        }

        /// <summary>
        /// The first base color seen for each material; Remember never overwrites an entry, so
        /// later tinting cannot corrupt it.
        /// </summary>
        private readonly Dictionary<Material, Color> original = new Dictionary<Material, Color>();

        [SerializeField] private Material leafParticle;

        private Texture2D snowTexture;
        private Texture2D leafTexture;
        private const float LeafMean = 0.7f; // mittlere Blattfarbe ~180/255
        /// <summary>
        /// Snow amount at which ApplySnow stops tinting and switches to the snow texture; below it,
        /// the tint strength scales with amount / 0.55.
        /// </summary>
        private const float SnowSwap = 0.55f;


        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly Color SnowColor = new Color(0.86f, 0.89f, 0.93f);

        /// <summary>
        /// Average texture color times base color, each channel at least 0.05, so Ratio never
        /// divides by zero.
        /// </summary>
        private readonly Dictionary<Material, Color> average = new Dictionary<Material, Color>();
        /// <summary>
        /// The _BaseMap a material had when ApplySnow first saw it, or null, so the texture can be
        /// put back once the snow amount drops below the threshold.
        /// </summary>
        private readonly Dictionary<Material, Texture> originalTexture = new Dictionary<Material, Texture>();

        private Texture2D[] layerTexture;
        private TerrainLayer[] layers;
        private Vector4[] layerOriginal;
        private Color[] layerAverage;

        private ParticleSystem fallingLeaves;
        private bool winterService;
        /// <summary>
        /// Unscaled time of the next poll for winter service; it starts at 0, so the first Update
        /// polls at once.
        /// </summary>
        private float nextServiceCheck;

        private void Awake() { Instance = this; }
        private void OnDisable() { Restore(); }

        private void Remember(Material m)
        {
            // Skips null materials, materials already cached (keeping the true original) and
            // materials without _BaseColor, which ApplySnow could not tint.
            if (m == null || original.ContainsKey(m) || !m.HasProperty(BaseColor)) return;
            original[m] = m.GetColor(BaseColor);
            Texture t = m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap") : null;
            // Without a base map AverageOf returns white, so the average is then just the base
            // color.
            Color a = AverageOf(t) * original[m];
            average[m] = new Color(Mathf.Max(0.05f, a.r), Mathf.Max(0.05f, a.g), Mathf.Max(0.05f, a.b), a.a);
        }

        // Durchschnitt des Materials, ermittelt auf der GPU: ein winziges Abbild
        // des Grundfarbenbilds einlesen, die 16 Felder mitteln.
        private static Color AverageOf(Texture tex)
        {
            if (tex == null) return Color.white;
            // A 4x4 sRGB target: the Blit shrinks the whole texture into 16 pixels whose mean
            // approximates the texture's average color.
            var rt = RenderTexture.GetTemporary(4, 4, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(tex, rt);
            // ReadPixels reads from the active render target, so this one is made active briefly
            // and the previous one is restored right after.
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var small = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            small.ReadPixels(new Rect(0, 0, 4, 4), 0, 0);
            small.Apply();
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Color sum = Color.clear;
            foreach (Color px in small.GetPixels()) sum += px;
            // The readback texture is only needed for the sum, so it is destroyed here rather than
            // kept.
            Destroy(small);
            // 16 is the 4x4 pixel count; the floor of 0.05 and alpha of 1 below match what
            // Remember expects.
            sum /= 16f;
            return new Color(Mathf.Max(0.05f, sum.r), Mathf.Max(0.05f, sum.g), Mathf.Max(0.05f, sum.b), 1f);
        }

        private void Update()
        {
            if (clock == null) return;
            double now = clock.ElapsedDays;
            // The first frame (lastElapsed still -1) gives 0; afterwards the ElapsedDays
            // difference times 24, clamped to 0..6, so a clock jump moves snow by at most 6 steps
            // and a backward jump by nothing; 0.01 days gives 0.24.
            float realDays = lastElapsed < 0 ? 0f : Mathf.Clamp((float)(now - lastElapsed) * 24f, 0f, 6f);
            lastElapsed = now;

            var weather = WeatherSystem.Instance;
            // Without a weather system it is 10 degrees with no snowfall, so any snow cover melts.
            float temp = weather != null ? weather.Temperature : 10f;
            float snow = weather != null ? weather.Snow : 0f;
            // Schneit es bei Kälte, wächst die Decke; über 1 Grad schmilzt sie.
            if (snow > 0.05f && temp < 1.5f) SnowCover = Mathf.MoveTowards(SnowCover, 1f, realDays * snow * 0.35f);
            else if (temp > 1f)
            {
                // Sonneneinstrahlung zählt nur bei klarem Himmel am Tag.
                float radiation = weather != null ? (1f - weather.Cloud) * (1f - DayNightCycle.Night) : 0.5f;
                // Example at 5 degrees, no rain, clear sky at noon: 0.04 + 4 × 0.025 + 0 + 1 ×
                // 0.05 = 0.19; with a step of 0.24 the cover drops by about 0.046. Between 1 and
                // 1.5 degrees with snowfall the growth branch wins.
                float melt = 0.04f + Mathf.Max(0f, temp - 1f) * 0.025f + (weather != null ? weather.Rain * 0.25f : 0f) + radiation * 0.05f;
                SnowCover = Mathf.MoveTowards(SnowCover, 0f, realDays * melt);
            }

            // Jahreszeit: Monate zu 30 Tagen.
            float x = (clock.Month - 1) * 30f + clock.Day;
            // Day 265 lies halfway up the rising edge, so Autumn is 0.5.
            Autumn = Window(x, 245f, 285f, 310f, 335f);
            Bare = Mathf.Clamp01(Mathf.Max(Mathf.InverseLerp(305f, 340f, x), Mathf.InverseLerp(85f, 60f, x)));

            // Unscaled time keeps the five-second poll interval independent of pause or game
            // speed.
            if (Time.unscaledTime >= nextServiceCheck)
            {
                nextServiceCheck = Time.unscaledTime + 5f;
                // Winter service exists as long as CityStats finds at least one building with this
                // role.
                winterService = CityStats.First(BuildingRole.Strassenmeisterei) != null;
            }

            Apply();
            UpdateLeafParticles(weather);
        }

        /// <summary>Steigt von a bis b an, bleibt bis c voll und fällt bis d wieder ab.</summary>
        private static float Window(float x, float a, float b, float c, float d)
        {
            // At x == a or x == d the InverseLerp results are 0, so the window has no jumps at its
            // ends.
            if (x < a || x > d) return 0f;
            if (x < b) return Mathf.InverseLerp(a, b, x);
            if (x < c) return 1f;
            return Mathf.InverseLerp(d, c, x);
        }

        /// <summary>Schneeanteil auf den Straßen. Mit Winterdienst bleibt nur ein Teil liegen.</summary>
        public float RoadSnow => SnowCover * (winterService ? 0.3f : 1f);

        /// <summary>
        /// amount runs from 0 to 1; below SnowSwap the material keeps its texture and is tinted,
        /// and from SnowSwap on it shows the snow texture and a snow color instead.
        /// </summary>
        private void ApplySnow(Material m, Color baseColor, float amount)
        {
            // Cached once per material, so later calls still know the original base map after it
            // has been replaced by snow.
            if (!originalTexture.ContainsKey(m)) originalTexture[m] = m.HasProperty("_BaseMap") ? m.GetTexture("_BaseMap") : null;
            // Only materials that originally had a base map get the snow texture; untextured ones
            // are always tinted.
            bool useSnow = amount >= SnowSwap && snowTexture != null && originalTexture[m] != null;
            // Outside the snow regime the original map goes back, which undoes the swap once the
            // snow amount falls again.
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", useSnow ? snowTexture : originalTexture[m]);
            // Brightness example: amount 0.775 gives InverseLerp 0.5, so the snow color is
            // multiplied by 0.925.
            if (useSnow)
            {
                // Schneetextur, die Helligkeit wächst mit der Menge.
                m.SetColor(BaseColor, SnowColor * Mathf.Lerp(0.85f, 1f, Mathf.InverseLerp(SnowSwap, 1f, amount)));
                return;
            }
            // Unterhalb der Schwelle: die Grundfarbe Richtung Schneeton einfärben.
            Color avg = average[m];
            Color mult = Multiply(baseColor, avg, Light(avg));
            // The blend reaches at most 0.8 at the threshold; amount 0.275 gives 0.5 × 0.8 = 0.4
            // of the way to the snow-tinted color.
            m.SetColor(BaseColor, Color.Lerp(baseColor, mult, Mathf.Clamp01(amount / SnowSwap) * 0.8f));
        }
        /// <summary>
        /// Luminance with weights 0.3, 0.59 and 0.11, a blue channel raised by 4%, then mixed
        /// halfway toward SnowColor, so bright materials give bright snow.
        /// </summary>
        private static Color Light(Color avg)
        {
            // Helligkeit des Materials, halb zum Schneeton gemischt.
            float gray = avg.r * 0.3f + avg.g * 0.59f + avg.b * 0.11f;
            return Color.Lerp(new Color(gray, gray, gray * 1.04f), SnowColor, 0.5f);
        }
        // Was das Ziel gegenüber dem Material verändert, nach den Kanälen.

        private static Color Ratio(Color avg, Color target)
        {
            // Per-channel factor that turns the material's average color into the target; the
            // divisors are at least 0.05 thanks to the floor in Remember.
            return new Color(target.r / avg.r, target.g / avg.g, target.b / avg.b, 1f);
        }

        // Liegen die Kanäle weiter als Faktor 1,6 auseinander, wird die Spreizung auf 1,6 zurückgefahren.
        private static Color Clamp(Color m)
        {
            // Example ratio (2, 1, 1): lo 1, hi 2 exceeds 1.6; gray = √2, exp = ln 1.6 / ln 2 ≈
            // 0.678, giving about (1.79, 1.12, 1.12), which is exactly 1.6 apart and keeps the
            // geometric mean.
            float lo = Mathf.Min(m.r, Mathf.Min(m.g, m.b)), hi = Mathf.Max(m.r, Mathf.Max(m.g, m.b));
            if (hi <= lo * 1.6f) return m;
            float gray = Mathf.Sqrt(lo * hi);
            float exp = Mathf.Log(1.6f) / Mathf.Log(hi / lo);
            return new Color(gray * Mathf.Pow(m.r / gray, exp), gray * Mathf.Pow(m.g / gray, exp), gray * Mathf.Pow(m.b / gray, exp), m.a);
        }

        /// <summary>Grundfarbe mit dem Verhältnis Ziel/Durchschnitt des Urmusters	</summary>
        private static Color Multiply(Color baseColor, Color avg, Color target)
        {
            // Applying the limited ratio to the base color rather than replacing it keeps the
            // material's own texture contrast; alpha stays that of the base color.
            Color ratio = Clamp(Ratio(avg, target));
            return new Color(baseColor.r * ratio.r, baseColor.g * ratio.g, baseColor.b * ratio.b, baseColor.a);
        }

        /// <summary>
        /// Kachelbare Schneetextur aus drei Oktaven Perlin-Rauschen.
        /// Etwa 0,4 Prozent der Bildpunkte sind funkelnde Weißpunkte,
        /// ein leichter Blauton lässt den Schnee kühl wirken.
        /// </summary>
        private static Texture2D SnowTexture(int size)
        {
            // Built with mipmaps and Repeat wrapping so it can tile across large surfaces.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Schnee" };
            tex.wrapMode = TextureWrapMode.Repeat;
            var pix = new Color32[size * size];
            // Fixed seed, so the sparkle pattern is the same on every run.
            var rng = new System.Random(17);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (float)x / size, v = (float)y / size;
                    // Drei Oktaven, kachelbar über Sinus und Kosinus
                    float n = 0f;
                    for (int o = 0; o < 3; o++)
                    {
                        // Octave scales 4, 8 and 16 with weights 1, 1/2 and 1/4, so the sum
                        // reaches about 1.75, which is why it is divided by 1.75 below.
                        float scale = 4f * (1 << o);
                        // The sample coordinates come from the sine and cosine of u and v, so u =
                        // 0 and u = 1 give the same value and the texture repeats without a seam.
                        n += Mathf.PerlinNoise(Mathf.Cos(u * Mathf.PI * 2) * scale + 7 + Mathf.Sin(v * Mathf.PI * 2) * 0.3f,
                            Mathf.Sin(u * Mathf.PI * 2) * scale + Mathf.Cos(v * Mathf.PI * 2) * scale + 3) / (1 << o);
                    }
                    // Brightness stays between roughly 0.9 and 1.0, so the snow is nearly white
                    // with faint structure.
                    float brightness = 0.9f + 0.1f * (n / 1.75f);
                    if (rng.NextDouble() < 0.004) brightness = 1f;  // Funkelnde Punkte
                    // Red and green are scaled to 0.97 and 0.98 of blue, which gives the cool
                    // tint.
                    byte r = (byte)(255 * brightness * 0.97f), g = (byte)(255 * brightness * 0.98f), b = (byte)(255 * brightness);
                    pix[y * size + x] = new Color32(r, g, b, 255);
                }
            }
            tex.SetPixels32(pix);
            // Apply(true) rebuilds the mipmaps from the new pixels.
            tex.Apply(true);
            return tex;
        }

        /// <summary>
        /// Kachelbare Laubtextur in Graustufen; die Farbe kommt vom Material.
        /// </summary>
        private static Texture2D LeafTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "Laubstruktur" };
            tex.wrapMode = TextureWrapMode.Repeat;
            var pix = new Color32[size * size];
            var rng = new System.Random(23);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (float)x / size, v = (float)y / size;
                    // Zwei Rauschschichten, grob und fein, für die Laubgruppierung.
                    float n1 = Mathf.PerlinNoise(Mathf.Cos(u * 6.2832f) * 6f + 11, Mathf.Sin(u * 6.2832f) * 6f + Mathf.Sin(v * 6.2832f) * 6f + 5);
                    float n2 = Mathf.PerlinNoise(Mathf.Cos(v * 6.2832f) * 14f + 2, Mathf.Sin(v * 6.2832f) * 14f + Mathf.Cos(u * 6.2832f) * 14f + 9);
                    // Base 0.38, plus up to 0.35 and 0.3 from the two noise layers, plus ±0.06 of
                    // seeded jitter, clamped to 0..1.
                    float v01 = Mathf.Clamp01(0.38f + n1 * 0.35f + n2 * 0.3f + ((float)rng.NextDouble() - 0.5f) * 0.12f);
                    byte b = (byte)(v01 * 255f);   // nur Helligkeit - die Farbe kommt vom Material
                    pix[y * size + x] = new Color32(b, b, b, 255);
                }
            }
            tex.SetPixels32(pix);
            tex.Apply(true);
            return tex;
        }

        // Fallendes Laub

        private void BuildLeafParticles()
        {
            // Falls back to the weather's cloud material; if neither exists, fallingLeaves stays
            // null and UpdateLeafParticles does nothing.
            Material mat = leafParticle != null ? leafParticle : WeatherSystem.CloudMaterial;
            if (mat == null) return;
            var go = new GameObject("Laubfall");
            go.transform.SetParent(transform, false);
            fallingLeaves = go.AddComponent<ParticleSystem>();
            // Stopped and cleared first so the emitter starts empty under the settings below.
            fallingLeaves.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = fallingLeaves.main;
            // World space keeps leaves already in the air where they are while the emitter follows
            // the camera each frame.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = 9f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.22f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
            main.maxParticles = 600;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.85f, 0.50f, 0.12f), new Color(0.65f, 0.22f, 0.08f)) { mode = ParticleSystemGradientMode.RandomColor };
            var shape = fallingLeaves.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Leaves spawn over a flat 60 × 60 area around the emitter.
            shape.scale = new Vector3(60f, 1f, 60f);
            var vel = fallingLeaves.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);
            // All leaves sink between 0.9 and 1.6 units per second and drift toward positive x and
            // z.
            vel.y = new ParticleSystem.MinMaxCurve(-0.9f, -1.6f);
            vel.z = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
            var noise = fallingLeaves.noise;
            noise.enabled = true;
            noise.strength = 1.2f;
            noise.frequency = 0.5f;
            var rot = fallingLeaves.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-3f, 3f);
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            var emission = fallingLeaves.emission;
            // Emission starts at zero; UpdateLeafParticles sets the rate each frame.
            emission.rateOverTime = 0f;
            fallingLeaves.Play();
        }

        private void UpdateLeafParticles(WeatherSystem weather)
        {
            if (fallingLeaves == null) return;
            var cam = Camera.main;
            if (cam == null) return;
            // Camera height above the ground under it; above 80 no leaves are emitted.
            float altitude = cam.transform.position.y - Roads.RoadCurve.Ground(cam.transform.position);
            // Je weiter der Herbst fortgeschritten ist, desto mehr Laub fällt.
            float autumn = Autumn * Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(280f, 320f, (clock.Month - 1) * 30f + clock.Day));
            float wind = weather != null ? weather.Wind : 0.3f;
            // Missing settings count as weather effects switched on.
            bool enabled = GameSettings.Data == null || GameSettings.Data.weatherEffects;
            var em = fallingLeaves.emission;
            // Example: autumn 0.65 and wind 0.5 give 0.65 × (8 + 20) = 18.2 leaves per second.
            em.rateOverTime = enabled && altitude < 80f ? autumn * (8f + wind * 40f) : 0f;
            // The emitter sits 14 units above the camera and ahead of it along the forward vector
            // flattened onto the ground plane. That vector is not normalized, so the more steeply
            // the camera looks down, the shorter this offset becomes.
            fallingLeaves.transform.position = cam.transform.position + Vector3.up * 14f + Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up) * 15f;
        }

        // Speicherstand

        [System.Serializable]
        public class State { public float snowCover; }
        /// <summary>
        /// Only the snow cover is saved; Autumn and Bare follow from the clock.
        /// </summary>
        public State Capture() => new State { snowCover = SnowCover };
        /// <summary>
        /// A null state leaves the cover unchanged; loaded values are clamped to 0..1.
        /// </summary>
        public void Restore(State s) { if (s == null) return; SnowCover = Mathf.Clamp01(s.snowCover); }
        /// <summary>Setzt die Schneedecke sofort.</summary>
        public void SetSnow(float cover) { SnowCover = Mathf.Clamp01(cover); Apply(); }

        /// <summary>
        /// -1 means no earlier clock sample, so the first Update makes no snow step.
        /// </summary>
        private double lastElapsed = -1;
    }
}
