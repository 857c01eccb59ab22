using QuaveLor.Core;
using UnityEngine;

namespace QuaveLor.Modding
{
    /// <summary>
    /// Gibt Ereignisse der Spielwelt an Mods weiter (liegt in der Stadt-Szene,
    /// wird beim Laden der Stadt vom ModManager angelegt).
    /// Fehler zählen pro Mod; nach 5 wird sie abgeschaltet.
    /// </summary>
    internal class ModRunner : MonoBehaviour
    {
        GameClock clock;

        void OnEnable()
        {
            GameBootstrap.CityReady += OnCityReady;
        }

        void Start()
        {
            // Falls back to a scene search when no instance is registered. Without a clock, no day
            // or month events reach mods.
            clock = GameClock.Instance ?? FindAnyObjectByType<GameClock>();
            if (clock != null)
            {
                clock.DayPassed += OnDay;
                clock.MonthPassed += OnMonth;
            }
        }

        void OnCityReady() => ModManager.Broadcast(m => m.OnCityStarted(), "OnCityStarted");
        void OnDay() => ModManager.Broadcast(m => m.OnNewDay(), "OnNewDay");
        void OnMonth() => ModManager.Broadcast(m => m.OnNewMonth(), "OnNewMonth");

        void Update()
        {
            // Unscaled time keeps mod updates independent of Time.timeScale.
            float dt = Time.unscaledDeltaTime;
            ModManager.Broadcast(m => m.OnUpdate(dt), "OnUpdate");
        }

        void OnDisable()
        {
            GameBootstrap.CityReady -= OnCityReady;
            if (clock != null)
            {
                clock.DayPassed -= OnDay;
                clock.MonthPassed -= OnMonth;
            }
        }

        void OnDestroy()
        {
            // Stadt wird geschlossen: Mods benachrichtigen, Anpassungen zurücknehmen.
            ModManager.Broadcast(m => m.OnCityClosed(), "OnCityClosed");
            // This runs after the broadcast, so mods still see their tweaks applied during
            // OnCityClosed.
            ModContent.RestoreTweaks();
        }
    }
}
