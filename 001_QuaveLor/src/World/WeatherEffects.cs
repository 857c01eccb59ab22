/*
 * Turns the current weather into hourly gameplay measures: ice, comfort, outdoor share, and heat
 * and cold levels. It also adds monthly averages for customers, climate costs and tourism, plus
 * daily building wear and random storm and flood damage. The game clock drives it: each hour
 * recomputes values and adds to the running sums, each day wears buildings, and each month clears
 * the sums. Static properties give other systems neutral defaults while no instance exists. Only
 * ice and the rain streak are saved.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Politics;
using UnityEngine;

namespace QuaveLor.World
{
    /// <summary>
    /// Macht das Wetter messbar: Glätte-Index (eingefrorener Nässe), Stimmungsbeitrag,
    /// Kundschaft, Heiz- und Kühlkosten sowie Unwetterschäden an Gebäuden.
    /// </summary>
    public class WeatherEffects : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so whichever instance woke last is the one the static factors read.
        /// </summary>
        public static WeatherEffects Instance {
            get;
            private set;
        }

        // 0..1 – Eisschild auf Straßen und Dächern
        public float Ice {
            get;
            private set;
        }

        // −1 unangenehm … 0 neutral … 1 angenehm
        public float Comfort {
            get;
            private set;
        }

        // 0..1 – stehende Hitze / Kälte
        public float Heat {
            get;
            private set;
        }
        public float Cold {
            get;
            private set;
        }

        // Anteil der Menschen, die draußen unterwegs sind
        public float Outdoor {
            get;
            private set;
        } = 1f;

        // ────────────────────────────────────────────────
        // Zeige- / Berechnungspunkte (lesend für UI & Wirtschaft)
        // ────────────────────────────────────────────────
        public event Action<string> Message;

        // Stimmungsbeitrag für die Zufriedenheit
        public static float Mood {
            get {
                // Bad weather weighs more than good. Comfort −0.5 gives −2 points, while +0.5
                // gives only +1.5.
                if (!(Instance == null)) {
                    if (!(Instance.Comfort >= 0f))
                        return Instance.Comfort * 4f;
                    return Instance.Comfort * 3f;
                }
                return 0f;
            }
        }

        // Gesundheits-Faktor für Sterblichkeit & Epidemien
        public static float HealthFactor(int age)
        {
            if (!(Instance == null))
                return 1f + Instance.Cold * 0.35f + Instance.Heat * (age >= 65 ? 0.45f : 0.15f);
            return 1f;
        }

        // Anteil der Menschen, die vor die Tür gehen
        public static float OutdoorFactor {
            get {
                if (!(Instance == null))
                    return Instance.Outdoor;
                return 1f;
            }
        }

        // Gehtempo
        public static float WalkFactor {
            get {
                WeatherSystem instance = WeatherSystem.Instance;
                if (Instance == null || instance == null)
                    return 1f;
                // Rain raises walking speed and snow, ice and heat lower it, kept within 0.6..1.2.
                // Rain 1 alone gives 1.15.
                return Mathf.Clamp(1f + 0.15f * instance.Rain - 0.25f * instance.Snow - 0.3f * Instance.Ice - 0.2f * Instance.Heat, 0.6f, 1.2f);
            }
        }

        // Kundschaft in Geschäften
        public static float CustomerFactor {
            get {
                // Mean of the hourly customer values added this month, each already clamped to
                // 0.8..1.05. It returns 1 until the first hour after a reset.
                if (!(Instance == null) && Instance.hoursThisMonth != 0)
                    return Instance.customerSum / (float)Instance.hoursThisMonth;
                return 1f;
            }
        }

        // Heiz- und Kühlkosten
        public static float ClimateCostFactor {
            get {
                if (!(Instance == null) && Instance.hoursThisMonth != 0)
                    return 1f + (Instance.heatingSum * 0.12f + Instance.coolingSum * 0.08f) / (float)Instance.hoursThisMonth;
                return 1f;
            }
        }

        // Tourismus: gutes Wetter lockt Besucher an
        public static float TourismFactor {
            get {
                if (!(Instance == null) && Instance.hoursThisMonth != 0)
                    return Mathf.Lerp(0.85f, 1.1f, (Instance.comfortSum / (float)Instance.hoursThisMonth + 1f) * 0.5f);
                return 1f;
            }
        }

        /// <summary>
        /// Counts every Damage call since the last monthly reset, so a building hit twice counts
        /// twice.
        /// </summary>
        public int DamagedThisMonth {
            get;
            private set;
        }

        void Awake()
        {
            Instance = this;
        }

        void Start()
        {
            clock = QuaveLor.Core.GameClock.Instance;
            // Without a clock the component stays static after the first update: no hourly, daily
            // or monthly events.
            if (clock != null)
            {
                clock.HourPassed += OnHour;
                clock.DayPassed += OnDay;
                clock.MonthPassed += OnMonth;
            }
            // Fills the values right away so readers don't see defaults before the first hour.
            // This also counts as one hour in the sums.
            OnHour();
        }

        void OnDestroy()
        {
            // Unsubscribes so the clock holds no handlers of a destroyed component.
            if (clock != null)
            {
                clock.HourPassed -= OnHour;
                clock.DayPassed -= OnDay;
                clock.MonthPassed -= OnMonth;
            }
        }

        // Wetter → messbare Größen
        void OnHour()
        {
            WeatherSystem weather = WeatherSystem.Instance;
            // With no weather nothing changes, and hoursThisMonth does not grow either.
            if (weather == null)
                return;
            float temperature = weather.Temperature;
            // Heat rises from 0 at 27°C to 1 at 37°C. Cold rises from 0 at 2°C to 1 at −12°C.
            Heat = Mathf.Clamp01((temperature - 27f) / 10f);
            Cold = Mathf.Clamp01((2f - temperature) / 14f);
            float target = temperature <= 1f ? Mathf.Max(weather.Wetness, weather.Snow) : 0f;
            // Above 3°C ice melts by 0.25 per hour. At or below 1°C it grows by 0.2 per hour
            // towards the larger of wetness and snow. In between the target is 0, so it thaws by
            // 0.2.
            Ice = ((temperature > 3f) ? Mathf.MoveTowards(Ice, 0f, 0.25f) : Mathf.MoveTowards(Ice, target, 0.2f));
            // Full comfort runs from 15 to 25°C. Below that it loses 0.1 per degree (5°C → 0, −5°C
            // → −1); above that it loses 1/8 per degree (33°C → 0).
            float temperatureComfort = ((temperature < 15f || temperature > 25f) ? ((temperature < 15f) ? Mathf.Clamp(1f - (15f - temperature) / 10f, -1f, 1f) : Mathf.Clamp(1f - (temperature - 25f) / 8f, -1f, 1f)) : 1f);
            float skyComfort = 1f - weather.Cloud * 0.6f;
            // Example: 20°C, clear sky and no rain, fog or storm gives 0.5 + 0.4 = 0.9.
            Comfort = Mathf.Clamp(temperatureComfort * 0.5f + skyComfort * 0.4f - weather.Rain * 0.8f - weather.Snow * 0.4f - (weather.Storm ? 0.6f : 0f) - weather.Fog * 0.2f, -1f, 1f);
            // Never falls below 0.3, so some people always go outside.
            Outdoor = Mathf.Clamp(1f - 0.5f * weather.Rain - 0.45f * weather.Snow - (weather.Storm ? 0.4f : 0f) - 0.35f * Heat - 0.3f * Cold, 0.3f, 1f);
            customerSum += Mathf.Clamp(0.97f + Comfort * 0.08f - (weather.Storm ? 0.1f : 0f), 0.8f, 1.05f);
            comfortSum += Comfort;
            heatingSum += Cold;
            coolingSum += Heat;
            hoursThisMonth++;

            if (weather.Storm && weather.Wind > 0.6f)
                StormDamage(weather);
            // Counts consecutive hours of heavy rain; one lighter hour resets it.
            rainyHours = (weather.Rain > 0.75f) ? (rainyHours + 1) : 0;
            // Uses == rather than >=, so flooding fires once per streak, on its eighth hour, even
            // if the rain keeps going.
            if (rainyHours == 8)
                Flood();
        }

        void OnDay()
        {
            WeatherSystem instance = WeatherSystem.Instance;

            // 需要维修: Verfall + Kälte-Risse + Hitze-Verwitterung
            // erfordert Wartung: Verwitterung durch Kälte / Hitze
            float wearPerDay = 0.00018f + ((Cold > 0.1f && instance != null && instance.Wetness > 0.3f) ? 0.0003f : 0f) + Heat * 0.0002f;
            foreach (PlacedBuilding placedBuilding in CityStats.Complete)
            {
                if (!(placedBuilding == null) && !(placedBuilding.Definition == null))
                {
                    if (placedBuilding.Definition.kind != BuildingKind.Road)
                        placedBuilding.Condition -= wearPerDay * (0.8f + (float)((placedBuilding.GetHashCode() & int.MaxValue) % 8) * 0.05f);
                }
            }
        }

        void OnMonth()
        {
            // After this the monthly factors fall back to 1 until the next hourly update.
            customerSum = (comfortSum = (heatingSum = (coolingSum = 0f)));
            hoursThisMonth = 0;
            DamagedThisMonth = 0;
        }

        void Damage(PlacedBuilding b, float amount)
        {
            // Roads are immune to every kind of weather damage and are not counted.
            if (b == null || b.Definition == null || b.Definition.kind == BuildingKind.Road)
                return;
            b.Condition -= amount;
            DamagedThisMonth++;
        }

        // ところどころ建物が損傷を受けると、通知が来る
        void StormDamage(WeatherSystem w)
        {
            int damaged = 0;
            // Hail is possible only above 12°C, with a 25% chance each storm hour, and it doubles
            // the hit chance.
            bool hail = w.Temperature > 12f && UnityEngine.Random.value < 0.25f;
            float hitChance = 0.012f * w.Wind * (hail ? 2f : 1f);
            foreach (PlacedBuilding placedBuilding in CityStats.Complete)
            {
                if (!(placedBuilding == null) && !(placedBuilding.Definition == null))
                {
                    // Risk runs from 1 up, adding up to 1 for height (full at 40) and more for
                    // worse condition. Height 20 with condition 0.5 gives 2. At wind 0.8 without
                    // hail that means a 0.0192 hit chance.
                    float riskFactor = 1f + Mathf.Clamp01(placedBuilding.Definition.height / 40f) + (1f - placedBuilding.Condition);
                    if (!(UnityEngine.Random.value > hitChance * riskFactor))
                    {
                        Damage(placedBuilding, UnityEngine.Random.Range(0.05f, hail ? 0.2f : 0.15f));
                        damaged++;
                    }
                }
            }
            // Fewer than three hits cause damage silently, with no message or media report.
            if (damaged < 3)
                return;
            string kind = (hail ? "Hagel" : "Sturm");
            Message?.Invoke(string.Format("{0} richtet Schäden an: {1} Gebäude beschädigt.", kind, damaged));
            MediaSystem.Instance?.Report(kind + " über QuaveLor", string.Format("{0} Gebäude wurden beschädigt – Dächer, Fenster, Fassaden.", damaged), -0.1f);
        }

        // 洪水 · 低地の建物が浸水する
        void Flood()
        {
            Terrain activeTerrain = UnityEngine.Terrain.activeTerrain;
            if (activeTerrain == null)
                return;
            int flooded = 0;
            foreach (PlacedBuilding placedBuilding in CityStats.Complete)
            {
                // Compares the terrain height under the building in world space with 2.5. Lower or
                // equal ground floods.
                if (!(placedBuilding == null) && activeTerrain.SampleHeight(placedBuilding.transform.position) + activeTerrain.transform.position.y <= 2.5f)
                {
                    Damage(placedBuilding, UnityEngine.Random.Range(0.1f, 0.25f));
                    flooded++;
                }
            }
            // If no building stands low enough, nothing is reported.
            if (flooded == 0)
                return;
            Message?.Invoke(string.Format("Hochwasser! {0} tief gelegene Gebäude am Wasser stehen unter Wasser.", flooded));
            MediaSystem.Instance?.Report("Hochwasser nach Dauerregen", string.Format("{0} Gebäude in Ufernähe sind vollgelaufen. Die Feuerwehr pumpt Keller aus.", flooded), -0.2f, toast: true);
        }

        // Aktuelles Wetter: Kurzhinweise
        public string Hints()
        {
            WeatherSystem instance = WeatherSystem.Instance;
            List<string> list = new List<string>();
            if (Ice > 0.3f)
                list.Add("Glatteis!");
            if (Heat > 0.3f)
                list.Add("Hitze");
            if (Cold > 0.5f)
                list.Add("strenger Frost");
            if (instance != null && instance.Storm)
                list.Add("Unwetter");
            // Returns an empty string when no threshold is crossed.
            return string.Join(" · ", list);
        }

        public string Details()
        {
            List<string> list = new List<string>();
            list.Add($"Stimmung durch das Wetter: {(Mood >= 0f ? "+" : "")}{Mood:0.0} Punkte");
            list.Add($"Draußen unterwegs: {Outdoor * 100f:0} %");
            // The section format shows an explicit plus or minus sign on the percentage change.
            list.Add($"Kundschaft im Handel (Monat): {(CustomerFactor - 1f) * 100f:+0;−0} %");
            list.Add($"Heiz- und Klimakosten (Monat): +{(ClimateCostFactor - 1f) * 100f:0} %");
            if (Ice > 0.05f)
                list.Add($"Glatteis: {Ice * 100f:0} % – mehr Unfälle, langsamer Verkehr");
            if (DamagedThisMonth > 0)
                list.Add(string.Format("Unwetterschäden diesen Monat: {0} Gebäude", DamagedThisMonth));
            return string.Join("\n", list);
        }
        [Serializable]
        public class State
        {
            // Speicherdaten: Glätte & Regenzähler
            public float ice;
            /// <summary>
            /// Heat, Cold, Comfort and Outdoor are not stored because the next hourly update
            /// recomputes them. The monthly sums are not stored either.
            /// </summary>
            public int rainyHours;
        }

        public State Capture()
        {
            return new State { ice = Ice, rainyHours = rainyHours };
        }

        public void Restore(State s)
        {
            // A null state keeps the current values.
            if (s != null)
            {
                Ice = s.ice;
                rainyHours = s.rainyHours;
            }
        }
        // こちらの時計
        private GameClock clock;

        // ────────────────────────────────────────────────
        // Sammel-Zähler für Kennzahlen
        // ────────────────────────────────────────────────
        private int rainyHours;
        /// <summary>
        /// Running totals since the last monthly reset. The static factors divide them by
        /// hoursThisMonth.
        /// </summary>
        private float customerSum;
        private float comfortSum;
        private float heatingSum;
        private float coolingSum;
        private int hoursThisMonth;
    }
}
