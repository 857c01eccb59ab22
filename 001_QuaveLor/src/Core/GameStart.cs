using QuaveLor.Player;
using QuaveLor.World;

namespace QuaveLor.Core
{
    /// <summary>
    /// Die Wahl aus dem Hauptmenü, die in die Stadt-Szene mitgenommen wird: was gestartet wird
    /// (neues Spiel, Spielstand, Szenario, online), mit welcher Karte, Schwierigkeit und Figur.
    /// GameBootstrap liest sie beim Start der Stadt.
    /// </summary>
    public static class GameStart
    {
        /// <summary>None means the city scene was opened without a menu start.</summary>
        public enum Mode { None, NewGame, Load, Scenario, Online }

        /// <summary>
        /// The order matches the difficulty segments of the main menu, which casts the index.
        /// </summary>
        public enum Difficulty { Leicht, Normal, Schwer, Experte }

        public static Mode Requested = Mode.None;
        public static Difficulty Level = Difficulty.Normal;
        public static MapSettings Map;
        public static string ScenarioId;
        public static string LoadSlot;
        public static CharacterProfile Character;
        public static bool CharacterChosen;

        /// <summary>Startkapital der Stadtkasse je Schwierigkeit.</summary>
        public static int StartMoney(Difficulty difficulty)
        {
            switch (difficulty)
            {
                case Difficulty.Leicht: return 500000;
                case Difficulty.Schwer: return 100000;
                case Difficulty.Experte: return 30000;
                default: return 250000;
            }
        }

        /// <summary>Kurzbeschreibung der Schwierigkeit (deutscher Text, übersetzt wird beim Anzeigen).</summary>
        public static string DifficultyText(Difficulty difficulty)
        {
            switch (difficulty)
            {
                case Difficulty.Leicht: return "Viel Startkapital, Fehler verzeiht die Stadtkasse.";
                case Difficulty.Schwer: return "Knappe Kasse: jede Ausgabe will überlegt sein.";
                case Difficulty.Experte: return "Fast pleite von Anfang an. Für Profis.";
                default: return "Ausgewogen – so ist das Spiel gedacht.";
            }
        }
    }
}
