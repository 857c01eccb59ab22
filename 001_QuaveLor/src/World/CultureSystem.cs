/*
 * Follows the city's theaters, museums and libraries through CityStats role queries. Each day,
 * OnDay turns population and daily tourists into ticket sales, capped by seat capacity and scaled
 * by buzz and a research factor, and adds them to monthly totals that only ResetMonth clears.
 * Plays rotate every 10 to 14 days and exhibitions monthly; each change raises Message and a buzz
 * boost that fades daily. Static helpers give other systems coverage checks and a tourism bonus.
 * Capture and Restore keep only the rotation state.
 */
using System;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Traffic;
using UnityEngine;

namespace QuaveLor.World
{
    /// <summary>
    /// Kulturstandorte: Theater, Museen und Bibliotheken. Theater und Museen ziehen
    /// Bürger an, Tagestouristen füllen zusätzlich die Museen.
    /// </summary>
    public class CultureSystem : MonoBehaviour
    {
        /// <summary>
        /// Reach used by CoverageAt and LibraryNear.
        /// </summary>
        public const float TheaterRadius = 1000f;
        public const float MuseumRadius = 800f;
        public const float LibraryRadius = 500f;

        /// <summary>
        /// Capacity per building; ticket prices are per visitor and go into MonthIncome.
        /// </summary>
        const int TheaterSeats = 450;
        const int MuseumCapacity = 350;
        const int TheaterTicket = 28;
        const int MuseumTicket = 12;

        /// <summary>
        /// Indexed modulo the length, so the rotation wraps after the last title.
        /// </summary>
        static readonly string[] Plays =
        {
            "Faust", "Nathan der Weise", "Die Räuber", "Woyzeck", "Der zerbrochne Krug",
            "Kabale und Liebe", "Die Dreigroschenoper", "Ein Sommernachtstraum", "Hamlet",
            "Der Besuch der alten Dame", "Emilia Galotti", "Die Physiker"
        };
        static readonly string[] Exhibitions =
        {
            "Die Geschichte unserer Stadt", "Meister des Expressionismus", "Dinosaurier – Giganten der Urzeit",
            "Fotografie der 20er Jahre", "Schätze aus dem Hafen", "Design und Alltag",
            "Römer am Fluss", "Licht und Farbe – Impressionismus", "Technik, die bewegt"
        };

        public static CultureSystem Instance { get; private set; }

        GameClock clock;
        /// <summary>
        /// -1 means nothing has shown yet, and the Current properties return null.
        /// </summary>
        int playIndex = -1, exhibitionIndex = -1;
        int nextPremiereDay;
        /// <summary>
        /// Boosted to 1.45 and 1.35 when a premiere or exhibition starts, then eased back toward 1
        /// each day.
        /// </summary>
        float buzz = 1f, exhibitionBuzz = 1f;

        public string CurrentPlay => playIndex < 0 ? null : Plays[playIndex % Plays.Length];
        public string CurrentExhibition => exhibitionIndex < 0 ? null : Exhibitions[exhibitionIndex % Exhibitions.Length];
        public int VisitorsToday { get; private set; }
        public int MonthVisitors { get; private set; }
        public int MonthIncome { get; private set; }
        public int MonthTourists { get; private set; }
        public float TheaterOccupancy { get; private set; }
        public event Action<string> Message;

        public static bool IsCulture(BuildingRole r)
        {
            return r == BuildingRole.Theater || r == BuildingRole.Museum || r == BuildingRole.Bibliothek;
        }
        public int Theaters => CityStats.WithRole(BuildingRole.Theater).Count;
        public int Museums => CityStats.WithRole(BuildingRole.Museum).Count;
        public int Libraries => CityStats.WithRole(BuildingRole.Bibliothek).Count;

        /// Kulturnachfrage: genutzte Sparten im Umkreis (Theater + Museum).
        public static int CoverageAt(Vector3 p)
        {
            // Result is 0, 1 or 2, one point per kind in range; libraries count separately.
            int c = 0;
            if (CityStats.Nearest(BuildingRole.Theater, p, TheaterRadius) != null) c++;
            if (CityStats.Nearest(BuildingRole.Museum, p, MuseumRadius) != null) c++;
            return c;
        }
        public static bool LibraryNear(Vector3 p)
        {
            return CityStats.Nearest(BuildingRole.Bibliothek, p, LibraryRadius) != null;
        }

        void Awake() { Instance = this; }

        void Start()
        {
            // Taken from the singleton in Start, so the clock must have set its Instance by then.
            clock = GameClock.Instance;
            if (clock != null)
            {
                clock.DayPassed += OnDay;
                clock.MonthPassed += OnMonth;
            }
        }

        void OnDestroy()
        {
            if (clock != null)
            {
                clock.DayPassed -= OnDay;
                clock.MonthPassed -= OnMonth;
            }
        }

        public void ResetMonth()
        {
            MonthVisitors = MonthIncome = MonthTourists = 0;
        }

        /// <summary>
        /// Adds airport tourists and a quarter of harbor passengers, then divides by the day of
        /// month (at least 1, or 15 without a clock). Example: 900 + 400/4 = 1000, on day 10 gives
        /// 100 per day; integer division drops remainders.
        /// </summary>
        static int TouristsPerDay()
        {
            int monthly = 0;
            if (AirportSystem.Instance != null) monthly += AirportSystem.Instance.MonthTourists;
            if (HarborSystem.Instance != null) monthly += HarborSystem.Instance.MonthPassengers / 4;
            int days = GameClock.Instance != null ? Mathf.Max(1, GameClock.Instance.Day) : 15;
            return monthly / days;
        }

        void OnDay()
        {
            int theaters = Theaters, museums = Museums;

            // Premieren- und Ausstellungswechsel
            int today = clock != null ? (int)clock.ElapsedDays : 0;
            // nextPremiereDay starts at 0, so the first day with a theater opens a play; later
            // gaps are 10 to 14 days.
            if (theaters > 0 && today >= nextPremiereDay)
            {
                playIndex++;
                nextPremiereDay = today + 10 + UnityEngine.Random.Range(0, 5);
                buzz = 1.45f;
                PlacedBuilding t = CityStats.First(BuildingRole.Theater);
                Message?.Invoke("Premiere im " + (t != null ? t.Definition.displayName : "Theater") + ": „" + CurrentPlay + "“ – ausverkauft!");
            }
            // Only starts the first exhibition; later ones come from OnMonth.
            if (museums > 0 && exhibitionIndex < 0) StartExhibition();

            float history = QuaveLor.Core.ResearchSystem.Factor("museen");
            int pop = CityStats.Population;
            int tourists = TouristsPerDay();
            // Example: 20000 residents, 100 tourists, buzz 1.45: (240 + 20) × 1.45 ≈ 377, under
            // 450 seats, so one theater runs at about 84 %.
            float theaterDemand = (pop * 0.012f + tourists * 0.2f) * buzz * history;
            int seats = theaters * TheaterSeats;
            int sold = Mathf.Min(seats, Mathf.RoundToInt(theaterDemand));
            TheaterOccupancy = seats > 0 ? (float)sold / seats : 0f;

            float museumDemand = (pop * 0.006f + tourists * 0.5f) * exhibitionBuzz * history;
            int capacity = museums * MuseumCapacity;
            int mSold = Mathf.Min(capacity, Mathf.RoundToInt(museumDemand));

            // Fades after today's sales: a 1.45 buzz returns to 1 after 9 days, and exhibition
            // buzz from 1.35 after about 18.
            buzz = Mathf.MoveTowards(buzz, 1f, 0.05f);
            exhibitionBuzz = Mathf.MoveTowards(exhibitionBuzz, 1f, 0.02f);

            VisitorsToday = sold + mSold;
            MonthVisitors += VisitorsToday;
            // At most half the museum visitors count as tourists.
            MonthTourists += Mathf.Min(tourists, mSold / 2);
            MonthIncome += sold * TheaterTicket + mSold * MuseumTicket;
        }

        void OnMonth()
        {
            if (Museums > 0) StartExhibition();
        }

        void StartExhibition()
        {
            exhibitionIndex++;
            exhibitionBuzz = 1.35f;
            Message?.Invoke("Neue Sonderausstellung im Museum: „" + CurrentExhibition + "“");
        }

        /// Kultur-Image als Tourismusbonus.
        public static float TourismBonus
        {
            // 0.15 per theater or museum, so two theaters and one museum give 0.45.
            get { return Instance == null ? 0f : (Instance.Theaters + Instance.Museums) * 0.15f; }
        }

        // ----- Save -----
        [Serializable] public class State { public int play = -1, exhibition = -1, nextPremiere; }
        /// <summary>
        /// Buzz and monthly totals are not part of the saved state.
        /// </summary>
        public State Capture()
        {
            return new State { play = playIndex, exhibition = exhibitionIndex, nextPremiere = nextPremiereDay };
        }
        public void Restore(State s)
        {
            if (s == null) return;
            playIndex = s.play; exhibitionIndex = s.exhibition; nextPremiereDay = s.nextPremiere;
        }
    }
}
