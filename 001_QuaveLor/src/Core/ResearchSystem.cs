/*
 * Runs the city's research: the player picks one project, and each in-game day adds a thirtieth of
 * the monthly points from research buildings to its progress. When progress reaches the project's
 * cost, the project is recorded as done. Other code reads the result through the static Factor,
 * which returns a finished project's Bonus and 1 otherwise. Progress depends on the GameClock day
 * event subscribed in Start, so research never advances without a clock. Capture and Restore copy
 * the done set, current project and progress to and from a serializable State. Changed fires after
 * every choice, completion or restore, and Message fires only on completion.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using UnityEngine;

namespace QuaveLor.Core
{
    /// <summary>
    /// Städtische Forschung. Wissenschaftliche Gebäude erzeugen Punkte, ein
    /// gewähltes Projekt braucht sie. Jedes Projekt gibt jeweils einem Gewerk
    /// seiner Domäne einen Bonus.
    ///
    /// Punkte kommen aus den wissenschaftlichen Einrichtungen.
    /// </summary>
    public class ResearchSystem : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake; static members such as Factor read it and treat a missing instance as
        /// no research done.
        /// </summary>
        public static ResearchSystem Instance { get; private set; }

        /// <summary>
        /// A catalogue entry; Requires is null when no other project must be finished first,
        /// otherwise it names a prerequisite Id.
        /// </summary>
        public sealed class Project
        {
            public string Id;
            public string Name;
            public int Cost;
            public float Bonus;
            public string Effect;
            public string Requires;
        }

        /// <summary>
        /// Available filters this fixed catalogue by done ids and prerequisites; Find returns the
        /// first entry whose Id matches.
        /// </summary>
        public static readonly Project[] Projects =
        {
            new() { Id = "elektrobusse", Name = "Elektrobusse", Cost = 60, Bonus = 0.8f,
                    Effect = "Nahverkehr: −20 % Unterhalt der Fahrzeuge" },
            new() { Id = "erneuerbare", Name = "Bessere Rotoren & Solarzellen", Cost = 80, Bonus = 1.2f,
                    Effect = "Wind und Sonne: +20 % Leistung" },
            new() { Id = "klaertechnik", Name = "Membranfilter", Cost = 70, Bonus = 1.25f,
                    Effect = "Klärwerke und Abwasser: +25 % Kapazität" },
            new() { Id = "medizin", Name = "Moderne Medizin", Cost = 90, Bonus = 0.8f,
                    Effect = "Bürger werden 20 % seltener krank", Requires = "klaertechnik" },
            new() { Id = "glasfaser", Name = "Glasfaser 2.0", Cost = 70, Bonus = 1.3f,
                    Effect = "Funkmasten und Glasfaserknoten: +30 % Kapazität" },
            new() { Id = "industrie", Name = "Industrie 4.0", Cost = 100, Bonus = 1.25f,
                    Effect = "Produktionsbetriebe: +25 % Ausstoß", Requires = "glasfaser" },
            new() { Id = "verwaltung", Name = "Digitale Verwaltung", Cost = 120, Bonus = 0.9f,
                    Effect = "Unterhalt aller Gebäude −10 %", Requires = "glasfaser" },
            new() { Id = "landwirtschaft", Name = "Präzisionslandwirtschaft", Cost = 60, Bonus = 1.25f,
                    Effect = "Höfe und Felder: +25 % Ernte" },
            new() { Id = "museen", Name = "Digitale Ausstellungen", Cost = 80, Bonus = 1.25f,
                    Effect = "Theater und Museen: +25 % Besucher" },
        };

        /// <summary>
        /// These constants spell the same Id strings as the catalogue entries, for callers of
        /// Factor and IsDone.
        /// </summary>
        public const string Elektrobusse = "elektrobusse";
        public const string Erneuerbare = "erneuerbare";
        public const string Klaertechnik = "klaertechnik";
        public const string Medizin = "medizin";
        public const string Glasfaser = "glasfaser";
        public const string Industrie = "industrie";
        /// <summary>No other project requires this id; Verwaltung itself requires glasfaser.</summary>
        public const string Verwaltung = "verwaltung";
        public const string Landwirtschaft = "landwirtschaft";
        public const string DigitaleMuseen = "museen";

        /// <summary>
        /// Example: before erneuerbare is finished, or with no ResearchSystem in the scene, this
        /// returns 1; afterwards it returns 1.2. An id that is done but not in the catalogue also
        /// yields 1.
        /// </summary>
        public static float Factor(string id)
        {
            if (Instance == null || !Instance.done.Contains(id)) return 1f;
            foreach (var p in Projects)
                if (p.Id == id) return p.Bonus;
            return 1f;
        }

        public bool IsDone(string id) => done.Contains(id);
        public int DoneCount => done.Count;

        /// <summary>
        /// For example, medizin becomes available only once klaertechnik is in the done set; a
        /// finished project is never available again.
        /// </summary>
        public bool Available(Project p)
            => !done.Contains(p.Id) && (p.Requires == null || done.Contains(p.Requires));

        public string Current { get; private set; }
        public float Progress { get; private set; }

        /// <summary>
        /// A set, so restoring a list with a repeated id keeps only one entry.
        /// </summary>
        readonly HashSet<string> done = new HashSet<string>();

        /// <summary>
        /// Example: one Forschungsinstitut and two Universitaet buildings give 12 + 2×6 = 24 points
        /// per month.
        /// </summary>
        public float PointsPerMonth
            => CityStats.WithRole(BuildingRole.Forschungsinstitut).Count * 12f
             + CityStats.WithRole(BuildingRole.Universitaet).Count * 6f
             + CityStats.WithRole(BuildingRole.Bibliothek).Count * 1f;

        public static Project Find(string id)
            => System.Array.Find(Projects, p => p.Id == id);

        public event Action<string> Message;
        public event Action Changed;

        void Awake()
        {
            Instance = this;
        }

        void Start()
        {
            clock = GameClock.Instance;
            // Start runs after the Awake calls, so the clock singleton is looked up once here; the
            // reference is kept in clock so OnDestroy unsubscribes from the same object.
            if (clock != null) clock.DayPassed += OnDay;
        }

        void OnDestroy()
        {
            if (clock != null) clock.DayPassed -= OnDay;
        }

        public void Choose(string id)
        {
            var p = Find(id);
            // Choosing the current project again is ignored, so its progress is kept; switching to
            // another project starts that one at zero and drops the old progress.
            if (p == null || !Available(p) || Current == id) return;
            Current = id;
            Progress = 0f;
            Changed?.Invoke();
        }

        void OnDay()
        {
            if (Current == null) return;
            var p = Find(Current);
            // A current id with no catalogue entry, as can come from Restore, is cleared instead
            // of accumulating points.
            if (p == null)
            {
                Current = null;
                return;
            }
            // With 24 points per month this adds 0.8 per day, so a project costing 60 finishes on
            // day 75.
            Progress += PointsPerMonth / 30f; // ein Tag = ein Dreißigstel Monat

            // Points beyond Cost on the finishing day are lost because Progress is reset to zero.
            if (Progress < p.Cost) return;
            done.Add(p.Id);
            Current = null;
            Progress = 0f;
            Message?.Invoke("Forschung abgeschlossen: " + p.Name + " – " + p.Effect);
            Changed?.Invoke();
        }

        GameClock clock;

        /// <summary>Tage bis zur Fertigstellung; unendlich ohne Punkte.</summary>
        public float DaysLeft
        {
            get
            {
                var p = Current != null ? Find(Current) : null;
                float rate = PointsPerMonth / 30f;
                // Example: cost 80, progress 20 and rate 0.8 give 75 days; with no current project
                // or a zero rate the result is infinity.
                return p != null && rate > 0 ? (p.Cost - Progress) / rate : float.PositiveInfinity;
            }
        }

        #region Save

        [Serializable]
        public class State
        {
            public List<string> done = new List<string>();
            public string current;
            public float progress;
        }

        /// <summary>
        /// The done set is copied into a new list, so later research does not change a captured
        /// State.
        /// </summary>
        public State Capture() => new State
        {
            done = new List<string>(done),
            current = Current,
            progress = Progress,
        };

        public void Restore(State s)
        {
            if (s == null) return;
            done.Clear();
            foreach (var id in s.done) done.Add(id);
            // An empty current string becomes null, so OnDay sees no selected project.
            Current = string.IsNullOrEmpty(s.current) ? null : s.current;
            Progress = s.progress;
            Changed?.Invoke();
        }

        #endregion
    }
}
