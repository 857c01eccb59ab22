/*
 * A serializable set of public fields with defaults that holds every main-menu setting, grouped by
 * display, graphics, lighting, post-processing, climate, quality, sound, game and accessibility.
 * Fields without an initializer start at 0, false or the first enum member, and several integer
 * fields encode choices by index as their inline comments describe.
 */
using System;

namespace QuaveLor.Core
{
    /// <summary>
    /// Alle Einstellungen aus dem Hauptmenü: Anzeige, Grafik, Sound, Spiel und Barrierefreiheit.
    /// </summary>
    [Serializable]
    public class SettingsData
    {
        // Anzeige
        public int resolution = -1; // -1 = aktuelle Auflösung
        /// <summary>
        /// Defaults to 0, which means fullscreen.
        /// </summary>
        public int windowMode;      // 0 Vollbild, 1 Randlos, 2 Fenster
        /// <summary>
        /// Defaults to 0, which means no frame limit.
        /// </summary>
        public int fpsLimit;        // 30 / 60 / 120 / 0 unbegrenzt
        public bool vSync = true;

        // Grafik
        public float renderScale = 1f; // Rendering-Skalierung
        public float fieldOfView = 60f;
        public int antiAliasing = 2;   // 0 aus, 1 FXAA, 2 MSAA
        /// <summary>
        /// No initializer, so it starts at 0, separate from the antiAliasing mode above.
        /// </summary>
        public int msaa;
        public int anisotropic = 2;    // 0 aus, 1 an, 2 forciert
        public float lodBias = 1.5f;
        public bool hdr = true;

        // Licht & Schatten (Umgebung)
        public bool shadows = true;
        public bool softShadows = true;
        /// <summary>
        /// The default of 2 falls between Low (0) and Ultra (3).
        /// </summary>
        public int shadowResolution = 2; // 0 Niedrig … 3 Ultra
        public float shadowDistance = 250f;
        /// <summary>
        /// The default of 2 lies between none (0) and four (3).
        /// </summary>
        public int shadowCascades = 2;   // 0 keine … 3 vier
        public int additionalLights = 8;
        /// <summary>
        /// This and the next two start at 0, the middle of their −1 to 1 range.
        /// </summary>
        public float brightness;   // -1..1
        public float contrast;     // -1..1
        public float saturation;   // -1..1

        // Nachbearbeitung
        public bool postProcessing = true;
        public bool motionBlur;
        public bool ambientOcclusion = true;
        public bool bloom = true;
        public bool vignette = true;
        public bool depthOfField;
        public bool filmGrain;

        // Klima
        public bool fog = true;
        public bool weatherEffects = true;
        public float precipitationDensity = 1f;
        public bool cloudShadows = true;

        // Qualität
        public float viewDistance = 3000f;
        public float treeDistance = 1600f;
        public int textureQuality;
        public float terrainDetail = 2.5f;
        public float grassDensity = 1f;
        public float vehicleDistance = 600f;

        // Sound
        public bool muteAll;
        /// <summary>
        /// Defaults to 0, which means stereo.
        /// </summary>
        public int speakerMode;           // 0 Stereo, 1 Mono
        public float masterVolume = 0.8f;
        public float musicVolume = 0.6f;
        public float ambienceVolume = 0.8f;
        public float trafficVolume = 0.7f;
        public float effectsVolume = 0.8f;
        public float voicesVolume = 0.9f;
        public float uiVolume = 0.7f;
        public float sirensVolume = 0.8f;
        public bool muteInBackground = true;

        // Spiel
        public int autosaveMinutes = 5;
        public bool clock24h = true;
        /// <summary>
        /// Defaults to metric units.
        /// </summary>
        public bool metric = true; // km / °C, sonst mi / °F
        /// <summary>
        /// Enum fields without an initializer start at their zero value.
        /// </summary>
        public Currency currency;
        public Language language;
        public float mouseSensitivity = 1f;
        public bool invertMouseY;
        public float buildCameraSpeed = 1f;
        public bool edgeScrolling;
        public bool showHints = true;
        public bool dynamicWeather = true;
        public bool pauseInMenus = true;
        public float uiScale = 1f;
        public float textScale = 1f;
        public float messageDuration = 1f;
        public float doubleClickTime = 0.3f;
        public float needsSpeed = 1f;

        // Barrierefreiheit
        public bool highContrast;
        /// <summary>
        /// Starts at the enum's zero value.
        /// </summary>
        public ColorBlindMode colorBlind;
        public bool reduceFlashing;
        public bool reduceMotion;
        public bool largeCursor;
        public bool visualSoundCues;
        public bool monoAudio;
        public bool toggleRun;
        public bool holdToInteract;
        public bool stickyKeys;
        /// <summary>
        /// All accessibility switches default to false, so each must be enabled explicitly.
        /// </summary>
        public bool mayorInvulnerable;
        public bool autoPauseOnEvents;
        public bool simpleMode;
    }
}
