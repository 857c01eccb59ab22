using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace QuaveLor.Core
{
    /// <summary>
    /// Besitzt die Einstellungen des Spielers (<see cref="SettingsData"/>): beim ersten Zugriff aus
    /// settings.json im Datenordner gelesen, mit <see cref="Save"/> zurückgeschrieben. Dazu die
    /// Helfer für Übersetzung, Geld, Entfernung, Uhrzeit und Lautstärke. Die Komponente liegt in
    /// beiden Szenen und setzt die Einstellungen mit <see cref="Apply"/> in Kraft.
    /// </summary>
    public class GameSettings : MonoBehaviour
    {
        public static GameSettings Instance { get; private set; }

        static SettingsData data;

        /// <summary>
        /// Read from the settings file on first use, so static helpers work before any scene
        /// object exists. A missing or unreadable file gives the defaults.
        /// </summary>
        public static SettingsData Data
        {
            get
            {
                if (data == null) data = Load();
                return data;
            }
        }

        static string FilePath => Path.Combine(Application.persistentDataPath, "settings.json");

        void Awake()
        {
            Instance = this;
        }

        void Start()
        {
            // Applied in Start, so the scene's camera exists by then.
            Apply();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        static SettingsData Load()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var loaded = JsonUtility.FromJson<SettingsData>(File.ReadAllText(FilePath));
                    if (loaded != null) return loaded;
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("Einstellungen konnten nicht gelesen werden: " + e.Message);
            }
            return new SettingsData();
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(Application.persistentDataPath);
                File.WriteAllText(FilePath, JsonUtility.ToJson(Data, true));
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Back to the defaults, language included. The options window saves when it closes.
        /// </summary>
        public static void ResetToDefaults()
        {
            data = new SettingsData();
            Instance?.Apply();
        }

        /// <summary>
        /// Puts the settings into effect on the engine. The channel volumes need nothing here:
        /// the audio scripts read <see cref="Volume"/> every frame.
        /// </summary>
        public void Apply()
        {
            var s = Data;
            var cam = Camera.main;
            if (cam != null) cam.fieldOfView = s.fieldOfView;
            Application.targetFrameRate = s.fpsLimit > 0 ? s.fpsLimit : -1;
            QualitySettings.vSyncCount = s.vSync ? 1 : 0;
            QualitySettings.lodBias = s.lodBias;
            QualitySettings.shadowDistance = s.shadows ? s.shadowDistance : 0f;
            // windowMode: 0 full screen, 1 borderless, 2 window; resolution -1 keeps the current size.
            FullScreenMode mode = s.windowMode == 0 ? FullScreenMode.ExclusiveFullScreen
                : s.windowMode == 1 ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            Resolution[] sizes = Screen.resolutions;
            if (s.resolution >= 0 && s.resolution < sizes.Length) Screen.SetResolution(sizes[s.resolution].width, sizes[s.resolution].height, mode);
            else Screen.fullScreenMode = mode;
            // speakerMode: 0 Stereo, 1 Mono, 2 Surround 5.1; mono audio sends the same to both ears.
            // Reset restarts the audio output, so only on a change.
            AudioConfiguration audio = AudioSettings.GetConfiguration();
            AudioSpeakerMode speakers = s.monoAudio || s.speakerMode == 1 ? AudioSpeakerMode.Mono
                : s.speakerMode == 2 ? AudioSpeakerMode.Mode5point1 : AudioSpeakerMode.Stereo;
            if (audio.speakerMode != speakers)
            {
                audio.speakerMode = speakers;
                AudioSettings.Reset(audio);
            }
        }

        // ----------------------------------------------------------------- Texte und Formate

        /// <summary>
        /// The German text is the key; in English it is looked up in <see cref="Localization"/>,
        /// and a text without an entry stays German.
        /// </summary>
        public static string T(string text)
        {
            if (text == null || Data.language != Language.English) return text;
            return Localization.English.TryGetValue(text, out string english) ? english : text;
        }

        static NumberFormatInfo numbersDe;
        static NumberFormatInfo numbersEn;

        /// <summary>German groups with "." and uses "," for decimals, English the other way round.</summary>
        static NumberFormatInfo Numbers()
        {
            if (Data.language == Language.English)
            {
                if (numbersEn == null)
                {
                    numbersEn = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
                    numbersEn.NumberGroupSeparator = ",";
                    numbersEn.NumberDecimalSeparator = ".";
                }
                return numbersEn;
            }
            if (numbersDe == null)
            {
                numbersDe = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
                numbersDe.NumberGroupSeparator = ".";
                numbersDe.NumberDecimalSeparator = ",";
            }
            return numbersDe;
        }

        static string CurrencySymbol(Currency currency)
        {
            switch (currency)
            {
                case Currency.Dollar: return "$";
                case Currency.Pfund: return "£";
                case Currency.Franken: return "CHF";
                case Currency.Yen: return "¥";
                default: return "€";
            }
        }

        /// <summary>
        /// A sum in the chosen currency, whole by default and with cents when decimals is set.
        /// German puts the symbol behind ("1.250 €"), English in front ("€1,250", "CHF 1,250").
        /// </summary>
        public static string Money(double amount, bool decimals = false)
        {
            double value = Math.Round(amount, decimals ? 2 : 0, MidpointRounding.AwayFromZero);
            string number = Math.Abs(value).ToString(decimals ? "N2" : "N0", Numbers());
            string sign = value < 0 ? "-" : "";
            string symbol = CurrencySymbol(Data.currency);
            if (Data.language != Language.English) return sign + number + " " + symbol;
            return sign + symbol + (symbol.Length > 1 ? " " : "") + number;
        }

        /// <summary>
        /// Metric: "850 m", from 1 km on "1,5 km". Imperial: feet below 1000 ft, then miles.
        /// </summary>
        public static string Distance(float meters)
        {
            NumberFormatInfo nf = Numbers();
            if (Data.metric)
            {
                if (Mathf.Abs(meters) < 1000f) return Mathf.RoundToInt(meters).ToString("N0", nf) + " m";
                return (meters / 1000f).ToString("N1", nf) + " km";
            }
            float feet = meters * 3.28084f;
            if (Mathf.Abs(feet) < 1000f) return Mathf.RoundToInt(feet).ToString("N0", nf) + " ft";
            return (meters / 1609.344f).ToString("N1", nf) + " mi";
        }

        /// <summary>
        /// Hour of the day (18.5 is half past six in the evening) as "18:30", or "6:30 PM" with
        /// the 12 h clock.
        /// </summary>
        public static string ClockText(float hour)
        {
            int minutes = ((Mathf.FloorToInt(hour * 60f) % 1440) + 1440) % 1440;
            int h = minutes / 60;
            int m = minutes % 60;
            if (Data.clock24h) return $"{h:00}:{m:00}";
            int h12 = h % 12 == 0 ? 12 : h % 12;
            return $"{h12}:{m:00} {(h < 12 ? "AM" : "PM")}";
        }

        /// <summary>
        /// Volume of one channel from 0 to 1: master times channel, 0 when everything is muted.
        /// An unknown channel gets the master volume.
        /// </summary>
        public static float Volume(string channel)
        {
            var s = Data;
            if (s.muteAll) return 0f;
            float v;
            switch (channel)
            {
                case "Musik": v = s.musicVolume; break;
                case "Verkehr": v = s.trafficVolume; break;
                case "Umgebung": v = s.ambienceVolume; break;
                case "Sirenen": v = s.sirensVolume; break;
                case "Effekte": v = s.effectsVolume; break;
                case "Oberfläche": v = s.uiVolume; break;
                default: v = 1f; break;
            }
            return Mathf.Clamp01(s.masterVolume * v);
        }
    }
}
