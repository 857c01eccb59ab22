/*
 * Drives game time. Frame time, scaled by the speed multiplier, feeds a calendar of 30-day months
 * and 12-month years. A separate day–night phase runs at its own rate and sets the displayed time
 * of day. Advance moves both in steps of at most one game hour. It raises HourPassed when the
 * displayed hour changes, DayPassed on each calendar day, and MonthPassed on a month change just
 * before that day's DayPassed. Speed is set only through SetSpeed, which remembers the last
 * running speed for the pause key and limits online sessions to speed 1.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.Core
{
    /// <summary>
    /// Spielzeit: ein Monat sind 30 Tage mit je 24 Stunden, ein Jahr 360 Tage
    /// (fester Verwaltungskalender).
    /// </summary>
    public class GameClock : MonoBehaviour
    {
        [Tooltip("Echtzeit-Sekunden je Kalendertag bei Tempo 1")]
        [SerializeField] private float secondsPerDay = 24f;
        [Tooltip("Echtzeit-Sekunden für einen ganzen Tag-Nacht-Durchlauf bei Tempo 1")]
        [SerializeField] private float secondsPerDayNightCycle = 600f;
        [SerializeField] private int startYear = 2026;
        [SerializeField, Range(0f, 24f)] private float startHour = 8f;

        /// <summary>
        /// Fraction of the current calendar day, from 0 to under 1.
        /// </summary>
        private float calendarProgress;
        /// <summary>
        /// Phase of the day–night cycle from 0 to 1. It is independent of the calendar day and is
        /// the basis of TimeOfDay and HourPassed.
        /// </summary>
        private float dayProgress;
        private int lastHour;

        /// <summary>
        /// The last nonzero speed, restored when the pause key is pressed again.
        /// </summary>
        private int resumeSpeed = 1;

        public static GameClock Instance { get; private set; }
        public int Day { get; private set; } = 1;
        public int Month { get; private set; } = 1;
        public int Year { get; private set; }
        public int Speed { get; private set; } = 1;
        public float TimeOfDay => dayProgress * 24f;

        /// <summary>Vergangene Spielzeit in Tagen seit Spielstart – Maßstab für Laufzeiteffekte.</summary>
        public double ElapsedDays { get; private set; }

        public event Action HourPassed;
        public event Action DayPassed;
        public event Action MonthPassed;
        public event Action SpeedChanged;

        public string DateText => $"{Day:00}.{Month:00}.{Year}";
        public string TimeText => $"{Mathf.FloorToInt(TimeOfDay):00}:{Mathf.FloorToInt(TimeOfDay % 1f * 60f):00}";

        // 0–3: Pause sowie ×1, ×3, ×8
        private static readonly float[] Multipliers = { 0f, 1f, 3f, 8f };

        private void Awake()
        {
            Instance = this;
            Year = startYear;
            dayProgress = startHour / 24f;
            lastHour = Mathf.FloorToInt(TimeOfDay);
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            // The pause key is ignored while a text field has focus.
            if (keyboard != null && !UiFocus.IsTyping && keyboard.pKey.wasPressedThisFrame)
                SetSpeed(Speed == 0 ? resumeSpeed : 0);

            if (Speed == 0) return;

            // At speed 3 and a 0.02 s frame this advances 0.02 × 3 / 24 = 0.0025 days.
            Advance(Time.deltaTime * Multipliers[Speed] / secondsPerDay);
        }

        /// <summary>
        /// Schreitet die Spielzeit in Schritten von höchstens einer Stunde voran.
        /// </summary>
        public void Advance(float days)
        {
            // With the defaults this is 24 / 600 = 0.04, so one full day–night cycle spans 25
            // calendar days. The Max guards against division by zero.
            float nightProgress = secondsPerDay / Mathf.Max(1f, secondsPerDayNightCycle);
            while (days > 0f)
            {
                // Because a step is at most 1/24 day, calendarProgress crosses 1 at most once per
                // step, so each step adds at most one day.
                float step = Mathf.Min(days, 1f / 24f);
                days -= step;
                calendarProgress += step;
                ElapsedDays += step;
                if (calendarProgress >= 1f)
                {
                    calendarProgress -= 1f;
                    AdvanceDay();
                }

                dayProgress = Mathf.Repeat(dayProgress + step * nightProgress, 1f);
                int hour = Mathf.FloorToInt(TimeOfDay);
                // Compares against the last reported hour, so the event fires at most once per
                // step.
                if (hour != lastHour)
                {
                    lastHour = hour;
                    HourPassed?.Invoke();
                }
            }
        }

        /// <summary>Stellt eine gespeicherte Spielzeit wieder her.</summary>
        public void Restore(int day, int month, int year, float timeOfDay, double elapsedDays)
        {
            Day = Mathf.Clamp(day, 1, 30);
            Month = Mathf.Clamp(month, 1, 12);
            Year = year;
            dayProgress = Mathf.Repeat(timeOfDay / 24f, 1f);
            // The fraction of the current calendar day is not restored and starts again at 0.
            calendarProgress = 0f;
            ElapsedDays = elapsedDays;
            lastHour = Mathf.FloorToInt(TimeOfDay);
            // Raises DayPassed so listeners refresh for the restored date. MonthPassed is not
            // raised.
            DayPassed?.Invoke();
        }

        public void SetSpeed(int speed)
        {
            // Im Online-Betrieb ist höchstens Tempo ×1 erlaubt.
            speed = Mathf.Clamp(speed, 0, Online.OnlineSession.Active || Online.OnlineSession.Starting ? 1 : Multipliers.Length - 1);
            // Stored before the equality check, so a repeated call with the same speed still
            // updates it.
            if (speed > 0) resumeSpeed = speed;
            if (speed == Speed) return;
            Speed = speed;
            SpeedChanged?.Invoke();
        }

        private void AdvanceDay()
        {
            Day++;
            if (Day > 30)
            {
                Day = 1;
                Month++;
                if (Month > 12)
                {
                    Month = 1;
                    Year++;
                }
                // Fires before DayPassed, so monthly settlement happens ahead of the first day's
                // handlers of the new month.
                MonthPassed?.Invoke();
            }
            DayPassed?.Invoke();
        }
    }
}
