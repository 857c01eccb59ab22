/*
 * Simulates the town's weather over game time and turns it into lighting, fog, sky, particles, a
 * cloud mesh, a dome, cloud shadows, lightning, ambient sound and road materials. The clock's
 * HourPassed event counts HoursLeft down and, at zero, promotes Next to Current and draws a new
 * Next from season-weighted odds, while DayPassed rolls a daily temperature offset. Each Update
 * eases Cloud, Fog, Wind, Rain, Snow, Wetness and Temperature towards Current's profile by the
 * game hours that passed, and LateUpdate pushes those values into the scene in a fixed order.
 * Start builds the generated objects and captures the scene values that later frames blend from,
 * and RestoreAssets writes some of them back on disable. Other systems read the eased values
 * through the static Instance and factors, and saves go through Capture and Restore.
 */
using System.Collections;
using QuaveLor.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace QuaveLor.World
{
    /// <summary>
    /// The town's weather as one living system instead of a switch. The clock drives
    /// every value someone might ask for: a temperature that follows the season and
    /// the hour, a sky that runs between clear and overcast, rain and snow, fog,
    /// wind, and lightning with thunder during storms.
    /// Because it is a signal and not a destination, positions don't live here — the
    /// traffic reads the factors below, the lightning picks a bearing on its own.
    /// </summary>
    public class WeatherSystem : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake; the static factors and properties below return a neutral value (1, or
        /// null for the material) while it is still null.
        /// </summary>
        public static WeatherSystem Instance { get; private set; }

        /// <summary>Shifts the whole thermometer up or down; above six degrees it also
        /// pulls the monthly mean towards a milder climate.</summary>
        public static float ClimateOffset;

        // ---- Output signals -------------------------------------------------

        public float Rain { get; private set; }   // rate of rain, 0..1
        /// <summary>
        /// Rain and Snow share a profile's Precip: a Schnee or Schneesturm profile feeds only Snow
        /// and any other feeds only Rain, so at most one has a target above zero, though both can
        /// be non-zero while one eases out.
        /// </summary>
        public float Snow { get; private set; }   // rate of snow, 0..1
        public float Fog { get; private set; }    // how thick the town holds it, 0..1
        /// <summary>
        /// Rises while Rain exceeds 0.05 and dries at a rate set by cloud and daylight in Update;
        /// Restore overwrites it with the saved value.
        /// </summary>
        public float Wetness { get; private set; } // how wet the roads hold, 0..1

        /// <summary>
        /// Requires Rain above 0.5 as well as Gewitter, so lightning, the darker lighting and the
        /// traffic penalties wait until the eased rain has built up; a Schneesturm is never a
        /// Storm.
        /// </summary>
        public bool Storm => Current == WeatherType.Gewitter && Rain > 0.5f;

        // What the drivers answer to — 1 while Instance is null.
        public static float SpeedFactor => Instance == null ? 1f
            : Mathf.Clamp(1f - 0.12f * Instance.Wetness - 0.28f * Instance.Snow - 0.18f * Instance.Fog
                - 0.2f * (SeasonSystem.Instance != null ? SeasonSystem.Instance.RoadSnow : 0f)
                - 0.25f * (WeatherEffects.Instance != null ? WeatherEffects.Instance.Ice : 0f)
                - (Instance.Storm ? 0.08f : 0f), 0.5f, 1f);

        /// <summary>
        /// Unlike SpeedFactor, which is clamped to 0.5..1, this multiplier has no cap. For a
        /// settled Schneesturm on dry roads with nothing from SeasonSystem or WeatherEffects, Snow
        /// 1 and Fog 0.45 give 1 + 1.5 + 0.36 = 2.86, while SpeedFactor there is 1 - 0.28 - 0.081 =
        /// 0.639.
        /// </summary>
        public static float AccidentFactor => Instance == null ? 1f
            : 1f + 0.8f * Instance.Wetness + 1.5f * Instance.Snow + 0.8f * Instance.Fog
                + 1.2f * (SeasonSystem.Instance != null ? SeasonSystem.Instance.RoadSnow : 0f)
                + 2.5f * (WeatherEffects.Instance != null ? WeatherEffects.Instance.Ice : 0f)
                + (Instance.Storm ? 0.5f : 0f);

        /// <summary>The shared cloud material, for anything else that wants to match the sky.</summary>
        public static Material CloudMaterial => Instance != null ? Instance.cloudMaterial : null;

        /// <summary>How open the sky is overhead, 1 for blue sky, 0 beneath heavy cloud.</summary>
        public static float SkyClear => Instance == null ? 1f
            : Mathf.Clamp01(1f - Mathf.Pow(Instance.Cloud, 1.5f) * 1.1f);

        // ---- Wiring ----------------------------------------------------------

        [SerializeField] private GameClock clock;
        /// <summary>
        /// Falls back to RenderSettings.sun in Start; its intensity, shadow strength and cookie are
        /// changed every frame.
        /// </summary>
        [SerializeField] private Light sun;
        [SerializeField] private Light moon;

        [Header("Partikel")]
        [SerializeField] private Material rainMaterial;
        [SerializeField] private Material snowMaterial;
        /// <summary>
        /// Used for the cloud deck and copied for the dome; BuildDome skips the dome when it is
        /// null.
        /// </summary>
        [SerializeField] private Material cloudMaterial;
        [SerializeField] private Material boltMaterial;

        [Header("Geräusche")]
        [SerializeField] private AudioClip rainLight;
        [SerializeField] private AudioClip rainMedium;
        [SerializeField] private AudioClip rainHeavy;
        [SerializeField] private AudioClip stormWind;
        [SerializeField] private AudioClip winterWind;
        [SerializeField] private AudioClip birds;
        [SerializeField] private AudioClip crickets;
        [SerializeField] private AudioClip strike;
        /// <summary>
        /// One clip is chosen at random per thunderclap or gust; a null or empty array just skips
        /// that sound.
        /// </summary>
        [SerializeField] private AudioClip[] thunder;
        [SerializeField] private AudioClip[] gusts;

        /// <summary>
        /// Shared materials whose _Smoothness rises with Wetness; their starting values are
        /// captured in Start and written back on disable.
        /// </summary>
        [Header("Nasse Straßen")]
        [Tooltip("Asphalt und Pflaster: glänzen bei Nässe")]
        [SerializeField] private Material[] wetMaterials;

        // ---- State -----------------------------------------------------------

        struct Profile
        {
            /// <summary>
            /// One weather type's targets, all in 0..1; Precip becomes Rain or Snow depending on
            /// whether the type is Schnee or Schneesturm. Profiles below is indexed by
            /// (int)WeatherType, so its ten rows must follow the order listed above it.
            /// </summary>
            public float Cloud, Precip, Fog, Wind;
            public Profile(float cloud, float precip, float fog, float wind)
            { Cloud = cloud; Precip = precip; Fog = fog; Wind = wind; }
        }

        // Cloud, precipitation, fog, wind for Klar Heiter Bewölkt Bedeckt Nebel Niesel Regen Gewitter Schnee Schneesturm
        static readonly Profile[] Profiles =
        {
            new Profile(0.04f, 0f, 0f, 0.15f),
            new Profile(0.3f, 0f, 0f, 0.25f),
            new Profile(0.58f, 0f, 0f, 0.35f),
            new Profile(0.92f, 0f, 0.08f, 0.4f),
            new Profile(0.75f, 0f, 1f, 0.05f),
            new Profile(0.88f, 0.22f, 0.2f, 0.3f),
            new Profile(0.96f, 0.62f, 0.12f, 0.5f),
            new Profile(1.0f, 1f, 0.08f, 0.9f),
            new Profile(0.92f, 0.5f, 0.25f, 0.3f),
            new Profile(1.0f, 1f, 0.45f, 1f)
        };

        // Daily mean in Celsius — cold January up to a warm end of summer.
        static readonly float[] MonthTemperature = { 0.5f, 1.5f, 5f, 9f, 13.5f, 16.5f, 18.5f, 18f, 14.5f, 10f, 5f, 1.5f };

        /// <summary>
        /// Current selects the profile Update eases towards; Next is what it becomes when HoursLeft
        /// runs out in OnHour.
        /// </summary>
        public WeatherType Current { get; private set; } = WeatherType.Heiter;
        public WeatherType Next { get; private set; } = WeatherType.Heiter;
        /// <summary>
        /// Counted down by one per HourPassed; the switch happens on the first hour it reaches zero
        /// or below, so 7.3 hours left switches after 8 hours.
        /// </summary>
        public float HoursLeft { get; private set; } = 8f;

        /// <summary>Degrees right now (°C) — month, hour, the day's offset and the weather.</summary>
        public float Temperature { get; private set; } = 12f;
        /// <summary>
        /// Cloud and Wind start at the Heiter profile's values; Update eases them from there.
        /// </summary>
        public float Cloud { get; private set; } = 0.3f;
        public float Wind { get; private set; } = 0.25f;

        /// <summary>
        /// Negative until the first Update, which then uses a span of zero instead of measuring
        /// from an unknown previous time.
        /// </summary>
        double lastElapsed = -1;
        /// <summary>
        /// Rolled in OnDay within -4..4 °C; BaseTemperature reads it, and through it Freeze does
        /// too.
        /// </summary>
        float dayOffset;           // whole thermometer up or down for the day
        /// <summary>
        /// Cloud value the shadow texture was last built for; -1 forces the first build.
        /// </summary>
        float cookieCover = -1f;
        Camera cam;
        ParticleSystem rain, snow;
        Material skybox;
        /// <summary>
        /// Each wet material's _Smoothness as found in Start, 0 for a null entry or one without
        /// that property; same length and order as wetMaterials.
        /// </summary>
        float[] baseSmoothness;

        /// <summary>
        /// Runs before any Start in the scene, so other components can read Instance from their own
        /// Start onwards.
        /// </summary>
        void Awake() => Instance = this;

        void OnEnable()
        {
            // Subscribes only when a clock was set in the Inspector; otherwise Start looks up
            // GameClock.Instance and subscribes there. Re-enabling later subscribes here again
            // because clock is set by then.
            if (clock != null) { clock.HourPassed += OnHour; clock.DayPassed += OnDay; }
        }

        void OnDisable()
        {
            // Unsubscribes, then writes the captured material and skybox values back.
            if (clock != null) { clock.HourPassed -= OnHour; clock.DayPassed -= OnDay; }
            RestoreAssets();
        }

        void Start()
        {
            // Reached only without an Inspector clock, when OnEnable subscribed nothing, so this
            // is the single subscription.
            if (clock == null)
            {
                clock = GameClock.Instance;
                if (clock != null) { clock.HourPassed += OnHour; clock.DayPassed += OnDay; }
            }
            if (sun == null) sun = RenderSettings.sun;

            // Captured before ApplyLighting first writes fogDensity, because each frame sets
            // fogDensity to baseFog plus the weather's share; a scene with zero fog density falls
            // back to 0.0018.
            baseFog = RenderSettings.fogDensity > 0 ? RenderSettings.fogDensity : 0.0018f;
            skybox = RenderSettings.skybox;
            // Tint and atmosphere thickness are read once so ApplyLighting blends from these bases
            // instead of from its own output, and RestoreAssets can put them back.
            if (skybox != null && skybox.HasProperty(SkyTintId)) baseSkyTint = skybox.GetColor(SkyTintId);
            if (skybox != null && skybox.HasProperty(ThicknessId)) baseThickness = skybox.GetFloat(ThicknessId);

            if (wetMaterials != null)
            {
                baseSmoothness = new float[wetMaterials.Length];
                for (int i = 0; i < wetMaterials.Length; i++)
                    baseSmoothness[i] = wetMaterials[i] != null && wetMaterials[i].HasProperty(SmoothnessId)
                        ? wetMaterials[i].GetFloat(SmoothnessId) : 0f;
            }

            // The URP light data carries the cookie size and offset UpdateCookie sets; it stays
            // null without a sun.
            if (sun != null) sunData = sun.GetComponent<UniversalAdditionalLightData>();

            // Both emitters start playing with a zero emission rate; UpdatePrecipitation sets the
            // rate every frame.
            rain = Precipitation("Regen", rainMaterial, flakes: false);
            snow = Precipitation("Schnee", snowMaterial, flakes: true);
            BuildClouds();
            BuildDome();
            BuildCookie();
            BuildLightning();
            BuildAudio();

            // OnDay runs first so dayOffset is rolled before Pick, whose Freeze check reads
            // BaseTemperature. With Current and Next both at their Heiter defaults, the check
            // below draws a fresh Next.
            OnDay();
            if (Next == Current) Next = Pick();
            // Snap puts every signal straight onto Current's profile so the first frame does not
            // ease in from the defaults; Temperature then starts at the hour's base value using
            // the snapped Cloud and Rain.
            Snap();
            Temperature = BaseTemperature(clock != null ? clock.TimeOfDay : 12f);
        }

        // ---- Weather timeline -------------------------------------------------

        void OnHour()
        {
            // At the switch Next becomes Current before Pick runs, so Pick's 0.6 damping applies
            // to the weather now in force; the new profile then eases in through Update instead of
            // snapping.
            HoursLeft -= 1f;
            if (HoursLeft > 0f) return;
            Current = Next;
            Next = Pick();
            HoursLeft = Random.Range(4f, 16f);
        }

        /// <summary>
        /// Shifts the day's whole temperature curve by a uniform -4..4 °C.
        /// </summary>
        void OnDay() => dayOffset = Random.Range(-4f, 4f);

        WeatherType Pick()
        {
            // Dynamisches Wetter aus — the town stays where it is.
            var s = GameSettings.Data;
            // With dynamic weather off every pick is Heiter, so each later switch lands on Heiter.
            if (s != null && !s.dynamicWeather) return WeatherType.Heiter;
            // Without a clock the month defaults to 6, which counts as summer.
            int month = clock != null ? clock.Month : 6;
            bool winter = month == 12 || month <= 2;
            bool spring = month >= 3 && month <= 5;
            bool summer = month >= 6 && month <= 8;

            // Base weights indexed like the profiles. Indices 8 and 9 keep zero weight in every
            // season, so they are never drawn directly; snow arrives only through Freeze.
            float[] w = { 3f, 4f, 3f, 2f, 0.8f, 1.5f, 2f, 0.5f, 0f, 0f };
            // In summer the weights become 6, 6, 3, 2, 0.3, 1.5, 2, 1.8, 0, 0, a total of 22.6.
            // Months 9 to 11 fall through to the last branch.
            if (summer) { w[0] += 3f; w[1] += 2f; w[7] += 1.3f; w[4] = 0.3f; }
            else if (winter) { w[3] += 2f; w[4] += 1.5f; w[6] += 1f; w[7] = 0.05f; w[0] -= 1f; }
            else if (spring) { w[5] += 1f; w[6] += 1f; w[1] += 1f; w[7] += 0.4f; }
            else { w[4] += 2f; w[6] += 1.5f; w[3] += 1.5f; }

            float hour = clock != null ? clock.TimeOfDay : 8f;
            // Index 4, the profile with fog 1, is cut to a quarter between 11 and 19 o'clock.
            if (hour > 11f && hour < 19f) w[4] *= 0.25f;
            // In summer with Current Heiter this drops 6 to 3.6 and the total to 20.2.
            w[(int)Current] *= 0.6f; // and it rarely stops where it is

            float total = 0f;
            // Negative weights count as zero here and in the loop below.
            foreach (float v in w) total += Mathf.Max(0f, v);
            // Roulette selection: pick lands in 0..total and weights are subtracted in order until
            // it reaches zero. With total 20.2 and pick 7.0, index 0 (6) leaves 1.0 and index 1
            // (3.6) crosses zero, so Heiter goes to Freeze.
            float pick = Random.value * total;
            for (int i = 0; i < w.Length; i++)
            {
                pick -= Mathf.Max(0f, w[i]);
                if (pick <= 0f) return Freeze((WeatherType)i);
            }
            // Reached only if rounding leaves pick above zero after the last weight; this fallback
            // does not pass through Freeze.
            return WeatherType.Heiter;
        }

        /// <summary>Rain in the cold falls as snow: below 1.5 °C drizzle and rain
        /// become snow and a thunderstorm becomes a snowstorm.</summary>
        WeatherType Freeze(WeatherType t)
        {
            // Tests the base temperature at the current hour, not the hour the weather will start;
            // types other than Gewitter, Regen and Niesel pass through unchanged.
            if (BaseTemperature(clock != null ? clock.TimeOfDay : 12f) > 1.5f) return t;
            switch (t)
            {
                case WeatherType.Gewitter: return WeatherType.Schneesturm;
                case WeatherType.Regen: case WeatherType.Niesel: return WeatherType.Schnee;
            }
            return t;
        }

        // ---- Ambient temperature --------------------------------------------

        /// <summary>The temperature the weather tends towards at this hour.</summary>
        float BaseTemperature(float hour)
        {
            // Without a clock the month is 6, a mean of 16.5.
            int month = clock != null ? clock.Month : 6;
            // A large climate offset pulls the monthly mean towards ten degrees
            // before the offset itself is added on top.
            float pull = Mathf.Clamp01((ClimateOffset - 6f) / 6f) * 0.7f;
            // pull is 0 up to an offset of 6 and reaches 0.7 at 12. January (0.5) with
            // ClimateOffset 9 gives pull 0.35, a mean of 0.5 + 9.5 × 0.35 = 3.825 and baseT
            // 12.825.
            float baseT = Mathf.Lerp(MonthTemperature[Mathf.Clamp(month - 1, 0, 11)], 10f, pull) + ClimateOffset;
            // Cloud 0.3 gives a swing of ±4.1, full overcast ±2.
            float diurnal = 5f - Cloud * 3f; // peaks mid-afternoon, smaller swing under cloud
            // The sine is zero at 9 and 21 o'clock, highest at 15 and lowest at 3; rain lowers the
            // result by up to 2 degrees. baseT 12.825, dayOffset 0, swing 4.1 and no rain at 15:00
            // give 16.925.
            return baseT + dayOffset + diurnal * Mathf.Sin((hour - 9f) / 24f * Mathf.PI * 2f) - Rain * 2f;
        }

        /// <summary>Switches straight to the named weather and picks what follows it.</summary>
        public void ForceWeather(string name)
        {
            // Case-insensitive parse of an enum name; an unknown name returns with nothing
            // changed. The forced type is not run through Freeze.
            if (!System.Enum.TryParse(name, true, out WeatherType t)) return;
            Current = t;
            Next = Pick();
            // A shorter stay than OnHour's 4..16 hours; Snap then applies the new profile at once.
            HoursLeft = Random.Range(4f, 10f);
            Snap();
        }

        /// <summary>Jump straight to the current weather's profile, without easing.</summary>
        void Snap()
        {
            // Roads start 0.8 wet only when the snapped Rain is above 0.2, which holds for the
            // 0.22, 0.62 and 1 precipitation profiles unless they are snow types.
            var p = Profiles[(int)Current];
            Cloud = p.Cloud;
            Fog = p.Fog;
            Wind = p.Wind;
            bool frozen = Current == WeatherType.Schnee || Current == WeatherType.Schneesturm;
            Rain = frozen ? 0f : p.Precip;
            Snow = frozen ? p.Precip : 0f;
            // Reads the Rain just set above, so these lines must stay in this order.
            Wetness = Rain > 0.2f ? 0.8f : 0f;
        }

        // ---- Every frame ------------------------------------------------------

        void Update()
        {
            // Without a clock nothing eases and cloudDrift stands still.
            if (clock == null) return;
            double elapsed = clock.ElapsedDays;
            // span is game hours since the last frame, clamped to 0..2 so a clock jump or long
            // stall moves the weather at most two hours' worth at once.
            float span = lastElapsed < 0
                ? 0f
                : Mathf.Clamp((float)(elapsed - lastElapsed) * 24f, 0f, 2f);
            lastElapsed = elapsed;

            var p = Profiles[(int)Current];
            bool frozen = Current == WeatherType.Schnee || Current == WeatherType.Schneesturm;

            // Brewing and easing: nothing changes abruptly.
            float rate = 1f - Mathf.Exp(-span * 1.6f);
            // rate = 1 - e^(-1.6 × span): one game hour closes about 80% of the gap whatever the
            // frame rate, since two half-hour steps leave the same e^-1.6 remainder.
            Cloud = Mathf.Lerp(Cloud, p.Cloud, rate);
            Fog = Mathf.Lerp(Fog, p.Fog, rate);
            Wind = Mathf.Lerp(Wind, p.Wind, rate);

            // Precipitation follows the deck, not the pick: it only starts once the cloud has built up.
            float precipitating = Cloud > p.Cloud - 0.15f ? p.Precip : 0f;
            // Precip targets zero until Cloud is within 0.15 of the profile's cloud. Going from
            // Heiter (0.3) to Regen (0.96), rain starts once Cloud passes 0.81, about 0.93 game
            // hours in.
            Rain = Mathf.Lerp(Rain, frozen ? 0f : precipitating, rate);
            Snow = Mathf.Lerp(Snow, frozen ? precipitating : 0f, rate);

            // Roads wet quickly while it rains and dry faster by day under a clear sky.
            float drying = 0.12f + 0.25f * (1f - Cloud) * (1f - DayNightCycle.Night);
            // Wetting moves 1.5 × Rain per game hour, so Regen (0.62) wets dry roads in about 1.1
            // hours. A clear day (Cloud 0.04, Night 0) dries at 0.36 per hour, under 3 hours from
            // full; the 0.12 floor alone takes over 8.
            Wetness = Rain > 0.05f
                ? Mathf.MoveTowards(Wetness, 1f, span * Rain * 1.5f)
                : Mathf.MoveTowards(Wetness, 0f, span * drying);

            // Eases at 1 - e^(-2 × span), a little faster than the sky, towards the base
            // temperature for the clock's hour.
            Temperature = Mathf.Lerp(Temperature, BaseTemperature(clock.TimeOfDay), 1f - Mathf.Exp(-span * 2f));

            // Uses real seconds, not game hours: the (0.8, 0.45) vector is scaled by 6 + 26 ×
            // Wind, so a Wind of 1 moves the deck 32 times that vector per second.
            cloudDrift += new Vector2(0.8f, 0.45f) * (6f + Wind * 26f) * Time.deltaTime;
        }

        void LateUpdate()
        {
            // The scene is left untouched without a clock.
            if (clock == null) return;
            // Camera.main is looked up again whenever the cached camera is gone or disabled.
            if (cam == null || !cam.isActiveAndEnabled) cam = Camera.main;
            // fx gates rain, snow, cloud quads and the bolt line; lighting, fog, dome, flash and
            // sound run regardless, and cloud shadows have their own setting.
            bool fx = GameSettings.Data == null || GameSettings.Data.weatherEffects;
            // Runs first because UpdateDome tints the dome with the fogColor set here. Without a
            // camera, precipitation, clouds and dome are skipped.
            ApplyLighting();
            if (cam != null)
            {
                UpdatePrecipitation(fx);
                UpdateClouds(fx);
                UpdateDome();
            }
            UpdateCookie();
            UpdateLightning(fx);
            UpdateAudio();
            UpdateWetMaterials();
        }

        // ---- Light, fog and sky ----------------------------------------------

        void ApplyLighting()
        {
            // Cloud^1.4 keeps light cloud from dimming much: 0.58 gives about 0.47, 0.96 about
            // 0.94.
            float overcast = Mathf.Pow(Cloud, 1.4f);
            // Reaches 0.75 in a full Storm, 0.5 from precipitation plus 0.25.
            float weather = Mathf.Max(Rain, Snow) * 0.5f + (Storm ? 0.25f : 0f);

            if (sun != null)
            {
                // Scales whatever intensity the sun holds at this point in the frame: full
                // overcast alone quarters it, and a full Storm takes another 30% off.
                sun.intensity *= Mathf.Lerp(1f, 0.25f, overcast) * (1f - weather * 0.4f);
                sun.shadowStrength = Mathf.Lerp(1f, 0.2f, overcast);
                if (sun.intensity < 0.05f) sun.shadows = LightShadows.None;
            }
            if (moon != null) moon.intensity *= Mathf.Lerp(1f, 0.35f, overcast);

            // Ambient colours move towards grey by up to 70% under overcast; blanket brightens
            // them up to 1.3× under daytime overcast and dims them by weather × 0.25.
            float neutral = overcast * 0.7f;
            float blanket = (1f - weather * 0.25f) * Mathf.Lerp(1f, 1.3f, overcast * (1f - DayNightCycle.Night));
            RenderSettings.ambientSkyColor = Grey(RenderSettings.ambientSkyColor, neutral) * blanket;
            RenderSettings.ambientEquatorColor = Grey(RenderSettings.ambientEquatorColor, neutral) * blanket;
            // Thick fog greys the fog colour by up to 80% even without cloud.
            RenderSettings.fogColor = Grey(RenderSettings.fogColor, Mathf.Max(neutral, Fog * 0.8f))
                                               * Mathf.Lerp(1f, 0.85f, weather);

            // Fog and falling weather thin with the camera's height above the ground.
            float height = cam != null
                ? Mathf.Max(0f, cam.transform.position.y - RoadsGround()) : 0f;
            // thin is 0.5 at 120 units above the ground and 0.25 at 360; the precipitation share
            // thins less and keeps at least half.
            float thin = 1f / (1f + height / 120f);
            // At ground level Nebel (Fog 1) adds 0.011 to baseFog; Regen (Rain 0.62, Fog 0.12)
            // adds about 0.00132 + 0.00155.
            float density = Fog * 0.011f * thin
                          + (Rain * 0.0025f + Snow * 0.004f) * Mathf.Lerp(1f, 0.5f, 1f - thin);
            RenderSettings.fogDensity = baseFog + density;

            if (skybox != null)
            {
                if (skybox.HasProperty(ExposureId))
                    skybox.SetFloat(ExposureId, skybox.GetFloat(ExposureId)
                                                * Mathf.Lerp(1f, 0.55f, overcast) * (1f - weather * 0.3f));
                // Tint blends from the captured base towards a fixed grey and thickness from base
                // to 1.8× base, so these two do not build on earlier frames.
                if (skybox.HasProperty(SkyTintId))
                    skybox.SetColor(SkyTintId, Color.Lerp(baseSkyTint, new Color(0.42f, 0.44f, 0.47f), overcast));
                if (skybox.HasProperty(ThicknessId))
                    skybox.SetFloat(ThicknessId, Mathf.Lerp(baseThickness, baseThickness * 1.8f, overcast));
            }
        }

        /// <summary>Terrain height under the camera, 0 without terrain or camera.</summary>
        float RoadsGround()
        {
            // SampleHeight is relative to the terrain, so the terrain's own y is added.
            var t = Terrain.activeTerrain;
            return t != null && cam != null
                ? t.SampleHeight(cam.transform.position) + t.transform.position.y
                : 0f;
        }

        /// <summary>
        /// Luminance with 0.3/0.59/0.11 weights; the grey target is 4% bluer and keeps the input
        /// alpha.
        /// </summary>
        static Color Grey(Color c, float amount)
        {
            float l = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            return Color.Lerp(c, new Color(l, l, l * 1.04f, c.a), amount);
        }

        // ---- Rain and snow ------------------------------------------------------

        ParticleSystem Precipitation(string name, Material material, bool flakes)
        {
            // Creates a child emitter that is moved to the camera every frame; flakes selects the
            // slow, drifting, billboarded snow setup over fast stretched rain.
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before configuring, then played at the end with a zero rate, so
            // only UpdatePrecipitation's rate makes it emit.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation keeps falling particles where they are when the emitter follows the
            // camera.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Particles move only through velocityOverLifetime: rain falls 19..24 units per second
            // for 1.7 s, about 32 to 41 units, snow 1.2..2 for 12 s, about 14 to 24 units.
            main.startSpeed = 0f;
            main.maxParticles = flakes ? 6000 : 9000;
            main.startLifetime = flakes ? 12f : 1.7f;
            main.startSize = flakes ? new ParticleSystem.MinMaxCurve(0.08f, 0.2f)
                                    : new ParticleSystem.MinMaxCurve(0.04f, 0.07f);
            main.startColor = flakes ? new Color(1f, 1f, 1f, 1f) : new Color(0.8f, 0.85f, 0.92f, 0.6f);
            main.startRotation = flakes ? new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f)
                                        : new ParticleSystem.MinMaxCurve(0f);

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Flat box emitters, 70×70 for rain and 90×90 for snow.
            shape.scale = flakes ? new Vector3(90f, 1f, 90f) : new Vector3(70f, 1f, 70f);

            var emission = ps.emission;
            emission.rateOverTime = 0f;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            // x and z start at zero; Place replaces them each frame with the wind.
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = flakes ? new ParticleSystem.MinMaxCurve(-1.2f, -2.0f)
                           : new ParticleSystem.MinMaxCurve(-19f, -24f);

            if (flakes)
            {
                // Noise and spin make flakes wander and tumble as they fall.
                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.7f;
                noise.frequency = 0.35f;
                noise.scrollSpeed = 0.3f;
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-1f, 1f);
            }

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = material;
            r.renderMode = flakes ? ParticleSystemRenderMode.Billboard : ParticleSystemRenderMode.Stretch;
            // Stretched rain lengthens with speed: at 22 units per second a drop is drawn about 1
            // unit long.
            r.velocityScale = flakes ? 0f : 0.045f;
            r.lengthScale = 1f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            ps.Play();
            return ps;
        }

        void UpdatePrecipitation(bool fx)
        {
            // precipitationDensity scales both emission rates; without settings it is 1.
            float density = GameSettings.Data != null ? GameSettings.Data.precipitationDensity : 1f;
            bool indoors = Indoors();
            Vector3 p = cam.transform.position;
            // Emitters sit 12 units ahead along the camera's horizontal view direction, rain 26
            // units and snow 16 units above it.
            Vector3 ahead = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up) * 12f;
            Vector3 wind = new Vector3(0.8f, 0f, 0.45f) * Wind;
            // Full Rain emits 7000 drops per second and full Snow 3200 flakes, times density; fx
            // off or being indoors sets the rate to zero.
            Place(rain, p + ahead + Vector3.up * 26f, fx && !indoors ? Rain * 7000f * density : 0f, wind * 7f);
            Place(snow, p + ahead + Vector3.up * 16f, fx && !indoors ? Snow * 3200f * density : 0f, wind * 5f);
        }

        /// <summary>
        /// Each particle gets a horizontal speed between 85% and 115% of the wind vector, so drops
        /// do not fall in lockstep.
        /// </summary>
        static void Place(ParticleSystem ps, Vector3 pos, float rate, Vector3 wind)
        {
            if (ps == null) return;
            ps.transform.position = pos;
            var emission = ps.emission;
            emission.rateOverTime = rate;
            var vel = ps.velocityOverLifetime;
            vel.x = new ParticleSystem.MinMaxCurve(wind.x * 0.85f, wind.x * 1.15f);
            vel.z = new ParticleSystem.MinMaxCurve(wind.z * 0.85f, wind.z * 1.15f);
        }

        /// <summary>
        /// True while Player.ShopVisit or Player.MayorHome reports Inside; it stops precipitation
        /// and cuts weather sound to a quarter.
        /// </summary>
        bool Indoors() =>
            (Player.ShopVisit.Instance != null && Player.ShopVisit.Instance.Inside) ||
            (Player.MayorHome.Instance != null && Player.MayorHome.Instance.Inside);

        // ---- The sky deck -----------------------------------------------------

        // Whole patches, not puffs: fields of ten clouds each, drifting over slowly
        // and wrapping around a tile instead of spawning in at the edge.
        const int CloudCount = 900;
        /// <summary>
        /// The deck wraps on a 5200-unit square; with area at half that, each cloud shows at its
        /// copy nearest the camera.
        /// </summary>
        const float CloudTile = 5200f;
        Mesh cloudMesh;
        Vector3[] cloudVerts;
        Color[] cloudColors;
        int[] cloudTris;
        int[] cloudOrder;
        float[] cloudDepth;
        Vector3[] cloudOffset;   // each patch's base point in the tile
        float[] cloudRank;       // coverage above which it is shown
        float[] cloudSize;
        float[] cloudSpin;
        Vector2 cloudDrift;      // the whole deck's slow progress across the town

        /// <summary>
        /// Allocates one quad per cloud, 4 vertices and 6 indices, in a single mesh and lays out
        /// the seeded fields. Indices start all zero, so nothing draws until UpdateClouds fills
        /// them.
        /// </summary>
        void BuildClouds()
        {
            var go = new GameObject("Wolken");
            go.transform.SetParent(transform, false);
            cloudMesh = new Mesh { name = "Wolken" };
            // Marked dynamic because UpdateClouds rewrites vertices, colours and indices every
            // frame.
            cloudMesh.MarkDynamic();
            cloudVerts = new Vector3[CloudCount * 4];
            cloudColors = new Color[CloudCount * 4];
            var uvs = new Vector2[CloudCount * 4];
            cloudTris = new int[CloudCount * 6];
            for (int c = 0; c < CloudCount; c++)
            {
                uvs[c * 4] = new Vector2(0, 0);
                uvs[c * 4 + 1] = new Vector2(1, 0);
                uvs[c * 4 + 2] = new Vector2(1, 1);
                uvs[c * 4 + 3] = new Vector2(0, 1);
            }
            cloudMesh.vertices = cloudVerts;
            cloudMesh.uv = uvs;
            cloudMesh.colors = cloudColors;
            cloudMesh.triangles = cloudTris;
            go.AddComponent<MeshFilter>().sharedMesh = cloudMesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = cloudMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;

            // Fixed seeds give the same deck layout on every run.
            var rng = new System.Random(77);
            cloudOffset = new Vector3[CloudCount];
            cloudRank = new float[CloudCount];
            cloudSize = new float[CloudCount];
            cloudSpin = new float[CloudCount];
            cloudOrder = new int[CloudCount];
            cloudDepth = new float[CloudCount];

            // Seeded fields: centre, radius and a rank shared by their clouds.
            const int fields = 91;
            // Each field holds its centre's x and z in the tile, a radius of 260..560 and a rank
            // base in 0..1 in w. Cloud c belongs to field c / 10, so clouds 0..899 use fields 0 to
            // 89.
            var field = new Vector4[fields];
            var fr = new System.Random(4711);
            for (int f = 0; f < fields; f++)
                field[f] = new Vector4((float)fr.NextDouble() * CloudTile, (float)fr.NextDouble() * CloudTile,
                    Mathf.Lerp(260f, 560f, (float)fr.NextDouble()),
                    (float)fr.NextDouble());

            // Ten clouds per field, scattered around its centre; those near the
            // centre sit higher and grow larger.
            for (int c = 0; c < CloudCount; c++)
            {
                var f = field[c / 10];
                float x0 = f.x, z0 = f.y, half = f.z;
                // ox and oz are uniform in -1..1; close is 1 at the centre and 0 at or beyond unit
                // distance, so corner offsets get 0.
                float ox = (float)(rng.NextDouble() - 0.5) * 2f;
                float oz = (float)(rng.NextDouble() - 0.5) * 2f;
                float close = 1f - Mathf.Clamp01(Mathf.Sqrt(ox * ox + oz * oz));
                // Height above the deck reaches 200 only near the centre, and the z spread is 0.7
                // of the radius, making fields longer in x.
                cloudOffset[c] = new Vector3(x0 + ox * half, close * (float)rng.NextDouble() * 200f,
                                             z0 + oz * half * 0.7f);
                // One smooth probability — no threshold steps anywhere: each cloud has
                // a rank and fades in as coverage grows past it.
                float density = Mathf.Clamp01(f.w * 0.9f + (float)rng.NextDouble() * 0.1f);
                // The field's base × 0.9 plus up to 0.1 per cloud, so a field's clouds appear
                // within 0.1 of coverage of each other.
                cloudRank[c] = density;
                // 260..620, times 0.7 at the rim up to 1.2 at the centre.
                cloudSize[c] = Mathf.Lerp(260f, 620f, (float)rng.NextDouble())
                               * Mathf.Lerp(0.7f, 1.2f, close);
                cloudSpin[c] = (float)rng.NextDouble() * Mathf.PI * 2f;
            }
        }

        /// <summary>
        /// Rebuilds the deck each frame: collect visible clouds, sort them far to near, then write
        /// camera-facing quads into the first slots and empty triangles into the rest.
        /// </summary>
        void UpdateClouds(bool fx)
        {
            if (cloudMesh == null) return;
            Vector3 c = cam.transform.position;
            Vector3 right = cam.transform.right;
            Vector3 up = cam.transform.up;
            // The deck sits well above the ground and rises when the camera flies.
            float alt = Mathf.Max(RoadsGround() + 520f, c.y + 260f);

            // Patches fade out towards the edge, so they never pop at the far plane.
            float reach = cam.farClipPlane * 0.93f;
            const float area = 2600f;
            // night holds 1 - DayNightCycle.Night; daylight blends from a dark blue-grey towards
            // half the sun's colour as it rises.
            float night = 1f - DayNightCycle.Night;
            Color sunColor = sun != null ? sun.color : Color.white;
            Color daylight = Color.Lerp(new Color(0.16f, 0.18f, 0.26f),
                                        Color.Lerp(Color.white, sunColor, 0.5f), night);
            // A full Storm with Rain 1 and Cloud 1 gives 0.75 + 0.25 + 0.18, clamped to 1, so
            // shade falls to 42%.
            float enclosed = Mathf.Clamp01(Mathf.Max(Rain, Snow) * 0.75f + (Storm ? 0.25f : 0f)
                                           + Mathf.Max(0f, Cloud - 0.7f) * 0.6f);
            Color shade = daylight * Mathf.Lerp(1f, 0.42f, enclosed);
            // The whole deck is at least 80% opaque, fully at Cloud 1.
            float deckAlpha = Mathf.Lerp(0.8f, 1f, Cloud);

            int count = 0;
            for (int k = 0; k < CloudCount; k++)
            {
                // (Cloud - rank) / 0.12 + 0.5 makes a cloud half shown when Cloud equals its rank,
                // full 0.06 above and gone 0.06 below. Rank 0.5 at Cloud 0.3 gives -1.17, so it is
                // skipped; with fx off every cloud is.
                float threshold = fx ? Mathf.SmoothStep(0, 1, (Cloud - cloudRank[k]) / 0.12f + 0.5f) : 0f;
                if (threshold <= 0.01f) continue;
                // Repeat maps the offset into -2600..2600 around the camera: a cloud 3000 units
                // east wraps to 2200 west.
                float dx = Mathf.Repeat(cloudOffset[k].x + cloudDrift.x - c.x + area, CloudTile) - area;
                float dz = Mathf.Repeat(cloudOffset[k].z + cloudDrift.y - c.z + area, CloudTile) - area;
                float d2 = dx * dx + dz * dz;
                // Clouds beyond reach on the ground plane are dropped; comparing squares avoids a
                // root.
                if (d2 > reach * reach) continue;
                cloudOrder[count] = k;
                // Negative square distance as the key sorts the farthest first, so quads are
                // written back to front for blending.
                cloudDepth[count] = -d2;
                count++;
            }
            // Only the first count entries are sorted, and cloudOrder moves with its keys.
            System.Array.Sort(cloudDepth, cloudOrder, 0, count);

            for (int idx = 0; idx < CloudCount; idx++)
            {
                int q = idx * 4, p = idx * 6;
                // Slots past count get all-zero indices, a degenerate triangle that draws nothing.
                if (idx >= count)
                {
                    cloudTris[p] = cloudTris[p + 1] = cloudTris[p + 2] =
                    cloudTris[p + 3] = cloudTris[p + 4] = cloudTris[p + 5] = 0;
                    continue;
                }
                int k = cloudOrder[idx];
                float dx = Mathf.Repeat(cloudOffset[k].x + cloudDrift.x - c.x + area, CloudTile) - area;
                float dz = Mathf.Repeat(cloudOffset[k].z + cloudDrift.y - c.z + area, CloudTile) - area;
                // edge is 1 inside 60% of reach and eases to 0 at reach.
                float edge = 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(reach * 0.6f, reach,
                                                    Mathf.Sqrt(dx * dx + dz * dz)));
                float threshold = fx ? Mathf.SmoothStep(0, 1, (Cloud - cloudRank[k]) / 0.12f + 0.5f) : 0f;
                Vector3 center = new Vector3(c.x + dx, alt + cloudOffset[k].y, c.z + dz);
                // Clouds grow from 80% to 115% of their size as Cloud rises.
                float half = cloudSize[k] * Mathf.Lerp(0.8f, 1.15f, Cloud) * 0.5f;
                float cs = Mathf.Cos(cloudSpin[k]) * half, sn = Mathf.Sin(cloudSpin[k]) * half;
                // The camera's right and up rotated by the cloud's spin and scaled by half its
                // size, so each quad lies in the camera plane.
                Vector3 ex = right * cs + up * sn, ey = up * cs - right * sn;
                cloudVerts[q] = center - ex - ey;
                cloudVerts[q + 1] = center + ex - ey;
                cloudVerts[q + 2] = center + ex + ey;
                cloudVerts[q + 3] = center - ex + ey;
                // Higher clouds are brighter, 0.7 at the deck's base to 1.05 at 200 up, with a
                // fixed per-cloud Perlin variation of up to 8%.
                float fill = Mathf.Lerp(0.7f, 1.05f, cloudOffset[k].y / 200f)
                             * (0.92f + 0.08f * Mathf.PerlinNoise(k * 0.37f, 0.5f));
                Color col = shade * fill;
                // Alpha combines deck opacity, coverage fade and edge fade.
                col.a = deckAlpha * threshold * edge;
                cloudColors[q] = cloudColors[q + 1] = cloudColors[q + 2] = cloudColors[q + 3] = col;
                cloudTris[p] = q; cloudTris[p + 1] = q + 2; cloudTris[p + 2] = q + 1;
                cloudTris[p + 3] = q; cloudTris[p + 4] = q + 3; cloudTris[p + 5] = q + 2;
            }
            cloudMesh.vertices = cloudVerts;
            cloudMesh.colors = cloudColors;
            cloudMesh.triangles = cloudTris;
            // Bounds centred on the camera and 2.5 × reach wide keep the deck from being culled as
            // a whole.
            cloudMesh.bounds = new Bounds(c, Vector3.one * reach * 2.5f);
        }

        // ---- The weather dome ------------------------------------------------

        Transform dome;
        /// <summary>
        /// Copy of cloudMaterial used only by the dome.
        /// </summary>
        Material domeMaterial;
        /// <summary>
        /// Share of the dome's horizon cover that reaches the zenith, set in UpdateDome.
        /// </summary>
        float zenithCover;

        /// <summary>
        /// Without cloudMaterial there is no dome and UpdateDome returns at once; renderQueue 2990
        /// places the copy just before Unity's transparent range at 3000.
        /// </summary>
        void BuildDome()
        {
            if (cloudMaterial == null) return;
            var go = new GameObject("Wetterkuppel");
            go.transform.SetParent(transform, false);
            dome = go.transform;

            // A copy of the cloud material, drawn as a tinted veil around the camera.
            domeMaterial = new Material(cloudMaterial)
            {
                name = "Wetterkuppel",
                renderQueue = 2990
            };
            // Not the cloud texture — the dome is a flat white bank tinted by its colour.
            domeMaterial.SetTexture("_BaseMap", Texture2D.whiteTexture);

            var mf = go.AddComponent<MeshFilter>();
            // 32 segments around and 12 rings from just below the horizon to the zenith.
            mf.sharedMesh = DomeMesh(32, 12);
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = domeMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        /// <summary>A unit dome with white vertex colours: opaque at and just below the
        /// horizon, fading to transparent towards the zenith.</summary>
        static Mesh DomeMesh(int segments, int rings)
        {
            // Builds (rings + 1) × (segments + 1) vertices; each ring repeats its first vertex at
            // 2π so the seam has its own. With 32 and 12 that is 429 vertices and 768 triangles.
            var verts = new System.Collections.Generic.List<Vector3>();
            var cols = new System.Collections.Generic.List<Color>();
            var tris = new System.Collections.Generic.List<int>();
            for (int ring = 0; ring <= rings; ring++)
            {
                // -0.25 rad carries the bank a touch below the horizon.
                float elev = Mathf.Lerp(-0.25f, Mathf.PI * 0.5f, ring / (float)rings);
                for (int s = 0; s <= segments; s++)
                {
                    float ang = s / (float)segments * Mathf.PI * 2f;
                    verts.Add(new Vector3(Mathf.Cos(elev) * Mathf.Cos(ang),
                                          Mathf.Sin(elev),
                                          Mathf.Cos(elev) * Mathf.Sin(ang)));
                    // Alpha 1 - sin(elevation), 1 below the horizon; RecolorDome replaces these on
                    // the first UpdateDome because lastZenith starts at -1.
                    cols.Add(new Color(1f, 1f, 1f, 1f - Mathf.Clamp01(Mathf.Sin(Mathf.Max(0f, elev)))));
                }
            }
            for (int ring = 0; ring < rings; ring++)
            {
                for (int s = 0; s < segments; s++)
                {
                    // a is this ring's vertex s, b the same column on the next ring; two triangles
                    // span each cell.
                    int a = ring * (segments + 1) + s;
                    int b = a + segments + 1;
                    tris.Add(a); tris.Add(a + 1); tris.Add(b);
                    tris.Add(a + 1); tris.Add(b + 1); tris.Add(b);
                }
            }
            var mesh = new Mesh { name = "Wetterkuppel" };
            mesh.SetVertices(verts);
            mesh.SetColors(cols);
            mesh.SetTriangles(tris, 0);
            // Unit bounds; UpdateDome scales the transform out to the far plane.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2f);
            return mesh;
        }

        void UpdateDome()
        {
            if (dome == null) return;
            dome.position = cam.transform.position;
            // Just inside the far plane, so nothing of it is clipped as a hard edge.
            dome.localScale = Vector3.one * cam.farClipPlane * 0.9f;

            // Overall cover of the dome from cloud, fog and falling weather.
            float banking = Mathf.Clamp01(Mathf.Pow(Cloud, 2f));
            // Bedeckt (Cloud 0.92, Fog 0.08) gives 0.92² × 0.95 ≈ 0.80; a profile with Fog 1 gives
            // 1.
            float alpha = Mathf.Clamp01(Mathf.Max(
                banking * 0.95f,
                Fog,
                Mathf.Max(Rain, Snow) * 0.9f));
            // How much of that cover reaches the zenith: the front rolls in over the
            // horizon first, so the sky straight above stays clearer for longer.
            float zenith = Mathf.Clamp01(Mathf.Max(
                Mathf.InverseLerp(0.7f, 1f, Cloud) * 0.85f,
                Fog * 0.9f,
                Mathf.Max(Rain, Snow) * 0.6f));
            // Tinted with the fog colour ApplyLighting set this frame, so the dome blends into the
            // fog.
            Color tone = RenderSettings.fogColor;
            tone.a = alpha;
            domeMaterial.SetColor("_BaseColor", tone);
            // Below 0.01 the dome is hidden entirely.
            dome.gameObject.SetActive(alpha > 0.01f);

            // The colours rarely move — recolour only when the zenith share
            // actually changed, not every frame.
            zenithCover = alpha > 0.001f ? zenith / alpha : 0f;
            // For Bedeckt the zenith cover is 0.733 × 0.85 ≈ 0.62, a share of about 0.78 of alpha;
            // mesh colours are rebuilt only when the share moves by more than 0.02.
            if (Mathf.Abs(zenithCover - lastZenith) > 0.02f)
            {
                lastZenith = zenithCover;
                RecolorDome(zenithCover);
            }
        }

        /// <summary>
        /// -1 forces the first RecolorDome.
        /// </summary>
        float lastZenith = -1f;

        /// <summary>Recolours the dome: full cover at the horizon, easing to the given
        /// share towards the top — never a hard ring.</summary>
        void RecolorDome(float zenithShare)
        {
            // Edits the dome's shared mesh in place; the vertices property returns a copy, so
            // colours are rebuilt from positions each time.
            var mesh = dome.GetComponent<MeshFilter>().sharedMesh;
            var verts = mesh.vertices;
            var cols = new Color[verts.Length];
            for (int v = 0; v < verts.Length; v++)
            {
                // On the unit dome y is the sine of the elevation; below the horizon it clamps to
                // 0 and keeps full cover.
                float sin = Mathf.Clamp01(verts[v].y);
                // t reaches 1 at sin 0.625, about 39° up, so the upper dome carries just the
                // zenith share.
                float t = Mathf.SmoothStep(0f, 1f, sin * 1.6f);
                cols[v] = new Color(1, 1, 1, Mathf.Lerp(1f, Mathf.Clamp01(zenithShare), t));
            }
            mesh.colors = cols;
        }

        // ---- Cloud shadows across the ground --------------------------------------

        const int CookieSize = 128;
        /// <summary>
        /// Tiling shadow texture for the sun, refilled from cookieNoise when Cloud moves.
        /// </summary>
        Texture2D cookie;
        /// <summary>
        /// Row-major noise, index y × 128 + x, averaged over octaves.
        /// </summary>
        float[] cookieNoise;
        UniversalAdditionalLightData sunData;

        void BuildCookie()
        {
            cookieNoise = new float[CookieSize * CookieSize];
            float seed = 13.7f;
            for (int y = 0; y < CookieSize; y++)
                for (int x = 0; x < CookieSize; x++)
                {
                    // Four octaves of value noise stitched to tile seamlessly.
                    float nx = x / (float)CookieSize, ny = y / (float)CookieSize;
                    // Octaves at frequencies 4, 8, 16 and 32 with amplitudes 1, 0.5, 0.25 and
                    // 0.125; dividing by their sum, 1.875, keeps the result on a single octave's
                    // range.
                    float v = 0f, amp = 1f, ampSum = 0f;
                    for (int o = 0; o < 4; o++)
                    {
                        float f = 4f * (1 << o);
                        float a = Mathf.PerlinNoise(seed + nx * f, seed + ny * f);
                        // b, c and d sample the same noise one tile left, below and diagonally;
                        // blending them by nx and ny makes the right edge meet the left and the
                        // top meet the bottom.
                        float b = Mathf.PerlinNoise(seed + (nx - 1f) * f, seed + ny * f);
                        float c = Mathf.PerlinNoise(seed + nx * f, seed + (ny - 1f) * f);
                        float d = Mathf.PerlinNoise(seed + (nx - 1f) * f, seed + (ny - 1f) * f);
                        float top = Mathf.Lerp(a, b, nx), bottom = Mathf.Lerp(c, d, nx);
                        v += Mathf.Lerp(top, bottom, ny) * amp;
                        ampSum += amp;
                        amp *= 0.5f;
                    }
                    cookieNoise[y * CookieSize + x] = v / ampSum;
                }
            // RGBA32 with mipmaps and repeat wrapping, so the pattern tiles across the ground.
            cookie = new Texture2D(CookieSize, CookieSize, TextureFormat.RGBA32, true)
            {
                name = "Wolkenschatten",
                wrapMode = TextureWrapMode.Repeat
            };
        }

        void UpdateCookie()
        {
            // World size the shadow texture covers.
            const float cookieSize = 2400f;

            if (sun == null || cookie == null) return;
            bool fx = GameSettings.Data == null || GameSettings.Data.cloudShadows;
            // Shadows only show under a broken sky: a clear sky casts none and a full
            // overcast is shade everywhere anyway.
            float cookieStrength = 4f * Cloud * (1f - Cloud);
            // 4 × Cloud × (1 - Cloud) peaks at 1 when Cloud is 0.5 and stays under 0.15 only below
            // about 0.039 or above about 0.961, so Klar (0.04) and Regen (0.96) still get a cookie
            // once settled while Gewitter (1.0) removes it.
            if (!fx || cookieStrength < 0.15f)
            {
                if (sun.cookie != null) sun.cookie = null;
                return;
            }

            // Pixels are rebuilt only when Cloud has moved more than 0.03 since the last build.
            if (Mathf.Abs(Cloud - cookieCover) > 0.03f)
            {
                cookieCover = Cloud;
                var pixels = new Color32[cookieNoise.Length];
                // The threshold falls from 0.62 to 0.38 as Cloud rises, so more of the noise
                // counts as cloud.
                float threshold = Mathf.Lerp(0.62f, 0.38f, Cloud);
                for (int i = 0; i < pixels.Length; i++)
                {
                    // mass eases from 0 to 1 across a 0.07 band around the threshold: at Cloud 0.5
                    // (threshold 0.5) a noise value of 0.5 gives mass 0.5 and shade 255 × 0.64 ≈
                    // 163.
                    float mass = Mathf.SmoothStep(0, 1, (cookieNoise[i] - threshold) / 0.07f + 0.5f);
                    // Fully clouded pixels keep 28% of the light, a byte value of about 71.
                    byte shade = (byte)(255f * (1f - mass * 0.72f));
                    pixels[i] = new Color32(shade, shade, shade, shade);
                }
                cookie.SetPixels32(pixels);
                // Apply(true) also rebuilds the mip levels.
                cookie.Apply(true);
            }

            sun.cookie = cookie;
            if (sunData != null)
            {
                sunData.lightCookieSize = new Vector2(cookieSize, cookieSize);
                // Offsetting by minus the deck's drift slides the shadows at the drift's speed;
                // the pattern itself is separate noise, not the cloud quads.
                sunData.lightCookieOffset = -cloudDrift;
            }
        }

        // ---- Lightning --------------------------------------------------------

        Light flash;
        /// <summary>
        /// Intensity of the flash light, set by Strike and decayed in UpdateLightning.
        /// </summary>
        float flashLevel;
        LineRenderer bolt;
        /// <summary>
        /// Seconds since the bolt appeared.
        /// </summary>
        float boltTime;
        /// <summary>
        /// Time.time values; the earliest strike is 10 seconds in, the earliest gust 6.
        /// </summary>
        float nextStrike = 10f;
        float nextGust = 6f;

        /// <summary>
        /// Creates a disabled directional flash light and a disabled bolt line; Strike aims and
        /// enables them.
        /// </summary>
        void BuildLightning()
        {
            var go = new GameObject("Blitzlicht");
            go.transform.SetParent(transform, false);
            flash = go.AddComponent<Light>();
            flash.type = LightType.Directional;
            flash.color = new Color(0.8f, 0.85f, 1f);
            flash.shadows = LightShadows.None;
            flash.intensity = 0f;
            flash.enabled = false;

            var bo = new GameObject("Blitz");
            bo.transform.SetParent(transform, false);
            bolt = bo.AddComponent<LineRenderer>();
            bolt.sharedMaterial = boltMaterial;
            bolt.useWorldSpace = true;
            // Points run from the top down, so the bolt tapers from width 4 at the cloud to 1.4 at
            // the ground.
            bolt.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.35f));
            bolt.widthMultiplier = 4f;
            bolt.numCapVertices = 2;
            bolt.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            bolt.receiveShadows = false;
            bolt.startColor = bolt.endColor = new Color(0.85f, 0.9f, 1f, 1f);
            bolt.enabled = false;
        }

        void UpdateLightning(bool fx)
        {
            bool calm = GameSettings.Data != null && GameSettings.Data.reduceFlashing;
            // Strikes need Storm and a camera; the next comes 5..22 real seconds later times 1.4 -
            // 0.4 × Rain, a factor between 1.0 and 1.2 because Storm needs Rain above 0.5.
            if (Storm && cam != null && Time.time >= nextStrike)
            {
                nextStrike = Time.time + Random.Range(5f, 22f) * (1.4f - Rain * 0.4f);
                Strike(fx, calm);
            }

            if (bolt != null && bolt.enabled)
            {
                boltTime += Time.deltaTime;
                // The flicker is a second bright flash — the reduced version shows one steady flash.
                bool lit = calm
                    ? boltTime < 0.25f
                    : boltTime < 0.08f || (boltTime > 0.13f && boltTime < 0.24f);
                // Normal mode lights the bolt for 0..0.08 s and 0.13..0.24 s, calm mode steadily
                // for 0.25 s; width 0 hides it between, and after 0.3 s it is switched off.
                bolt.widthMultiplier = lit ? 4f : 0f;
                if (boltTime > 0.3f) bolt.enabled = false;
            }

            if (flash != null)
            {
                // Fades at 6 per second, 1.5 when calm: the brightest flash, 4.55 close by at
                // night, is gone in about 0.76 s, and its calm quarter-strength version fades in
                // the same time.
                flashLevel = Mathf.MoveTowards(flashLevel, 0f, Time.deltaTime * (calm ? 1.5f : 6f));
                flash.intensity = flashLevel;
                flash.enabled = flashLevel > 0.01f;
            }
        }

        /// <summary>
        /// The strike lands on a random bearing 250..3000 units from the camera; flash and thunder
        /// happen even with effects off, only the bolt line depends on it.
        /// </summary>
        void Strike(bool effects, bool calm)
        {
            Vector3 origin = cam.transform.position;
            Vector2 d = Random.insideUnitCircle.normalized * Random.Range(250f, 3000f);
            var t = Terrain.activeTerrain;
            // It hits the ground, which is not level at all.
            Vector3 ground = new Vector3(origin.x + d.x, 0f, origin.z + d.y);
            // Terrain height plus the terrain's y, or 0 without terrain.
            ground.y = t != null ? t.SampleHeight(ground) + t.transform.position.y : 0f;
            // Straight-line distance including the camera's height; it sets flash brightness and
            // thunder delay and volume.
            float hitDist = Vector3.Distance(origin, ground);

            if (effects)
            {
                var pts = new System.Collections.Generic.List<Vector3>();
                // The bolt starts 650 units above the ground point, shifted up to 80 units
                // sideways, and runs down in 22 segments.
                Vector3 top = ground + Vector3.up * 650f + new Vector3(Random.Range(-80f, 80f), 0f, Random.Range(-80f, 80f));
                int segs = 22;
                for (int i = 0; i <= segs; i++)
                {
                    float f = i / (float)segs;
                    Vector3 p = Vector3.Lerp(top, ground, f);
                    // Interior points jitter up to 22 units in x and z; both ends stay fixed.
                    if (i > 0 && i < segs) p += new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)) * 22f;
                    pts.Add(p);
                }
                bolt.positionCount = pts.Count;
                bolt.SetPositions(pts.ToArray());
                bolt.enabled = true;
                boltTime = 0f;
            }

            if (flash != null)
            {
                // The light shines from 400 units above the strike point towards the camera.
                Vector3 from = (origin - (ground + Vector3.up * 400f)).normalized;
                flash.transform.rotation = Quaternion.LookRotation(from);
                // The reduced flash is a quarter as bright — it reads as lightning without the glare.
                float bright = Mathf.Lerp(3.5f, 1.0f, hitDist / 3000f)
                             * (DayNightCycle.Night > 0.5f ? 1.3f : 0.8f);
                // Brightness falls from 3.5 at the camera to 1.0 at 3000 units, × 1.3 when Night
                // is above 0.5 and × 0.8 otherwise: 1500 units by day gives 2.25 × 0.8 = 1.8.
                flashLevel = calm ? bright * 0.25f : bright;
            }

            StartCoroutine(Thunder(hitDist));
        }

        IEnumerator Thunder(float dist)
        {
            // 343 is the speed of sound in metres per second, so a strike 1715 units away is heard
            // after 5 seconds.
            yield return new WaitForSeconds(dist / 343f);
            if (oneShot == null) yield break;
            // Volume falls from 1 to 0.35 over 3000 units, times the Umgebung volume read when the
            // sound plays, not when the strike happened.
            float vol = Mathf.Lerp(1f, 0.35f, dist / 3000f) * Ambience();
            // The close crack plays only within 700 units, layered with a random thunder clip.
            if (dist < 700f && strike != null) oneShot.PlayOneShot(strike, vol);
            if (thunder != null && thunder.Length > 0)
                oneShot.PlayOneShot(thunder[Random.Range(0, thunder.Length)], vol);
        }

        // ---- Sound ------------------------------------------------------------

        AudioSource rainA, rainB, rainC, windSource, winterSource, birdSource, cricketSource, oneShot;

        /// <summary>
        /// Seven looping 2D sources start silent and stopped, and Set fades them in and starts
        /// them; oneShot carries thunder and gusts.
        /// </summary>
        void BuildAudio()
        {
            rainA = Loop(rainLight);
            rainB = Loop(rainMedium);
            rainC = Loop(rainHeavy);
            windSource = Loop(stormWind);
            winterSource = Loop(winterWind);
            birdSource = Loop(birds);
            cricketSource = Loop(crickets);
            oneShot = gameObject.AddComponent<AudioSource>();
            oneShot.playOnAwake = false;
            oneShot.spatialBlend = 0f;
        }

        AudioSource Loop(AudioClip clip)
        {
            var s = gameObject.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            s.volume = 0f;
            return s;
        }

        /// <summary>
        /// Volume of the Umgebung channel from GameSettings; it scales every weather sound.
        /// </summary>
        static float Ambience() => GameSettings.Volume("Umgebung");

        /// <summary>
        /// Computes each loop's target volume every frame; Set eases towards it, so sudden target
        /// changes still fade.
        /// </summary>
        void UpdateAudio()
        {
            float amb = Ambience();
            // Being indoors muffles the weather.
            float indoors = Indoors() ? 0.25f : 1f;

            // Birds and crickets fade as the camera rises above the ground.
            float camAlt = cam != null
                ? Mathf.Max(0f, cam.transform.position.y - RoadsGround()) : 0f;
            // calm halves at 160 units above the ground and is 0.25 at 480.
            float calm = 1f / (1f + camAlt / 160f);

            // Three rain loops crossfade band by band with the rain's heaviness.
            float heaviness = Rain;
            // Light rain peaks at Rain 0.175, medium at 0.5, heavy ramps in from 0.6. Rain 0.22
            // gives light 0.74 × 0.7 and no medium; Rain 0.62 gives medium 0.52 × 0.8 and heavy
            // 0.05 × 0.9, before amb and indoors.
            Set(rainA, Band(heaviness, 0f, 0.35f) * 0.7f * amb * indoors);
            Set(rainB, Band(heaviness, 0.25f, 0.75f) * 0.8f * amb * indoors);
            Set(rainC, Mathf.InverseLerp(0.6f, 1f, heaviness) * 0.9f * amb * indoors);
            // Storm wind starts above Wind 0.45 and gives way to the winter loop as Snow rises;
            // Snow 1 with Wind 1 plays only the winter loop, at 0.8.
            Set(windSource, Mathf.InverseLerp(0.45f, 1f, Wind) * (1f - Snow) * 0.6f * amb * indoors);
            Set(winterSource, Snow * Mathf.Lerp(0.3f, 0.8f, Wind) * amb * indoors);

            int month = clock != null ? clock.Month : 6;
            // Birds sing at full level in months 4 to 9 and at 0.3 otherwise, only by day, and
            // less in rain, snow or fog.
            bool birdSeason = month >= 4 && month <= 9;
            float daylight = 1f - DayNightCycle.Night;
            Set(birdSource, (birdSeason ? 1f : 0.3f) * daylight * (1f - Mathf.Max(heaviness, Snow))
                    * (1f - Fog * 0.5f) * 0.45f * amb * indoors * calm);
            // Crickets need Temperature above 12 °C, follow Night and fall silent with rain.
            Set(cricketSource, (Temperature > 12f ? 1f : 0f) * DayNightCycle.Night
                    * (1f - heaviness) * 0.35f * amb * indoors * calm);

            // Gusts: occasional rustles and creaks while the wind is up, louder the stronger it blows.
            if (Wind > 0.4f && Time.time >= nextGust && gusts != null && gusts.Length > 0 && oneShot != null)
            {
                // Gusts come 7..20 seconds apart at half the wind's strength; nextGust only
                // advances when one plays, so the first gust after a calm spell can come as soon
                // as Wind passes 0.4.
                nextGust = Time.time + Random.Range(7f, 20f);
                oneShot.PlayOneShot(gusts[Random.Range(0, gusts.Length)], Wind * 0.5f * amb * indoors);
            }
        }

        /// <summary>Triangular crossfade across intensity: 0 outside lo..hi, 1 at mid.</summary>
        static float Band(float x, float lo, float hi)
        {
            // Band(0.22, 0, 0.35): mid is 0.175, x lies above it, so InverseLerp(0.35, 0.175,
            // 0.22) ≈ 0.74.
            if (x <= lo || x >= hi) return 0f;
            float mid = (lo + hi) * 0.5f;
            return x < mid ? Mathf.InverseLerp(lo, mid, x) : Mathf.InverseLerp(hi, mid, x);
        }

        /// <summary>
        /// Moves volume by at most 0.5 per real second, using unscaled time so fades go on while
        /// the time scale is zero; sources play above 0.001 and stop at or below it, and one
        /// without a clip is ignored.
        /// </summary>
        static void Set(AudioSource s, float volume)
        {
            if (s == null || s.clip == null) return;
            s.volume = Mathf.MoveTowards(s.volume, volume, Time.unscaledDeltaTime * 0.5f);
            if (s.volume > 0.001f && !s.isPlaying) s.Play();
            else if (s.volume <= 0.001f && s.isPlaying) s.Stop();
        }

        // ---- Wet roads ----------------------------------------------------------

        static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");

        void UpdateWetMaterials()
        {
            if (wetMaterials == null || baseSmoothness == null) return;
            for (int i = 0; i < wetMaterials.Length; i++)
            {
                if (wetMaterials[i] == null || !wetMaterials[i].HasProperty(SmoothnessId)) continue;
                // Lerps from the captured smoothness towards 0.78 by Wetness, leaving a material
                // already above 0.78 unchanged; base 0.3 at Wetness 0.5 gives 0.54.
                wetMaterials[i].SetFloat(SmoothnessId, Mathf.Lerp(baseSmoothness[i],
                    Mathf.Max(baseSmoothness[i], 0.78f), Wetness));
            }
        }

        // ---- Back to normal ----------------------------------------------------

        static readonly int SkyTintId = Shader.PropertyToID("_SkyTint");
        static readonly int ThicknessId = Shader.PropertyToID("_AtmosphereThickness");
        static readonly int ExposureId = Shader.PropertyToID("_Exposure");
        /// <summary>
        /// Defaults used until Start captures the skybox's own values.
        /// </summary>
        Color baseSkyTint = new Color(0.5f, 0.5f, 0.5f);
        float baseThickness = 1f;
        float baseFog = 0.0018f;

        /// <summary>
        /// Writes back the captured smoothness, sky tint and atmosphere thickness and removes the
        /// sun's cookie; if Start has not run, at most the cookie is cleared.
        /// </summary>
        void RestoreAssets()
        {
            if (wetMaterials != null && baseSmoothness != null)
                for (int i = 0; i < wetMaterials.Length && i < baseSmoothness.Length; i++)
                    if (wetMaterials[i] != null && wetMaterials[i].HasProperty(SmoothnessId))
                        wetMaterials[i].SetFloat(SmoothnessId, baseSmoothness[i]);
            if (skybox != null)
            {
                if (skybox.HasProperty(SkyTintId)) skybox.SetColor(SkyTintId, baseSkyTint);
                if (skybox.HasProperty(ThicknessId)) skybox.SetFloat(ThicknessId, baseThickness);
            }
            if (sun != null) sun.cookie = null;
        }

        // ---- In the journal and on the notice board ----------------------------

        public static string Name(WeatherType t)
        {
            // Maps a type to a translation key through GameSettings.T; Klar's key is Sonnig, and
            // any value not listed falls to the last key.
            switch (t)
            {
                case WeatherType.Klar: return GameSettings.T("Sonnig");
                case WeatherType.Heiter: return GameSettings.T("Heiter");
                case WeatherType.Bewoelkt: return GameSettings.T("Bewölkt");
                case WeatherType.Bedeckt: return GameSettings.T("Bedeckt");
                case WeatherType.Nebel: return GameSettings.T("Nebel");
                case WeatherType.Niesel: return GameSettings.T("Nieselregen");
                case WeatherType.Regen: return GameSettings.T("Regen");
                case WeatherType.Gewitter: return GameSettings.T("Gewitter");
                case WeatherType.Schnee: return GameSettings.T("Schnee");
                default: return GameSettings.T("Schneesturm");
            }
        }

        /// <summary>The weather, the temperature and any lying snow, in one line.</summary>
        public string Summary()
        {
            // Klar reads as Sonnig by day and as Klar when Night is above 0.5.
            string w = (Current == WeatherType.Klar && DayNightCycle.Night > 0.5f)
                ? GameSettings.T("Klar") : Name(Current);
            // Metric unless the settings turn it off; 20 °C reads as 68 °F.
            string temp = GameSettings.Data == null || GameSettings.Data.metric
                ? $"{Mathf.RoundToInt(Temperature)} °C"
                : $"{Mathf.RoundToInt(Temperature * 1.8f + 32f)} °F";
            var seasons = SeasonSystem.Instance;
            // Lying snow from SeasonSystem is appended only at 1 cm or more.
            string snow = seasons != null && seasons.SnowDepthCm >= 1
                ? $" · {seasons.SnowDepthCm} cm Schnee" : "";
            return $"{w} · {temp}{snow}";
        }

        /// <summary>The coming weather and roughly when it arrives.</summary>
        public string Forecast() =>
            GameSettings.T("Vorhersage") + ": " + Name(Next) + " " + GameSettings.T("in etwa") + " "
            + Mathf.Max(1, Mathf.RoundToInt(HoursLeft)) + " h";

        // ---- Save / load -------------------------------------------------------

        [System.Serializable]
        public class State
        {
            /// <summary>
            /// Serializable save record holding the types as ints; the eased cloud, fog, wind and
            /// precipitation are not saved and come back from the profile in Restore.
            /// </summary>
            public int current, next;
            public float hoursLeft;
            public float dayOffset, wetness;
            public float temperature;
        }

        public State Capture() => new State
        {
            current = (int)Current,
            next = (int)Next,
            hoursLeft = HoursLeft,
            dayOffset = dayOffset,
            wetness = Wetness,
            temperature = Temperature
        };

        /// <summary>
        /// Stored indices are clamped into the profile range, so an out-of-range value loads as the
        /// first or last profile. Snap runs before Wetness and Temperature are applied because it
        /// overwrites Wetness; after it the sky matches Current at once.
        /// </summary>
        public void Restore(State s)
        {
            if (s == null) return;
            Current = (WeatherType)Mathf.Clamp(s.current, 0, Profiles.Length - 1);
            Next = (WeatherType)Mathf.Clamp(s.next, 0, Profiles.Length - 1);
            HoursLeft = s.hoursLeft;
            dayOffset = s.dayOffset;
            Snap();
            Wetness = s.wetness;
            Temperature = s.temperature;
        }
    }
}
