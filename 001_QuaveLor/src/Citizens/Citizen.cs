using QuaveLor.Building;
using UnityEngine;
using System.Collections.Generic;
namespace QuaveLor.Citizens
{
    public class Citizen
    {
        public int Id; public int HouseholdId;
        public float RentBurden; // Anteil des Nettos für die Warmmiete
        public string FirstName, LastName;
        public int Age; public bool Female;
        public LifeStage Stage;
        public Personality Personality;
        public Vehicle Vehicle;
        public bool Religious; // geht wohl zur kirche/moschee/synagoge
        public bool Green;     // fährt wo möglich mit tram/bus statt auto
        public PlacedBuilding Home, Work;
        public PlacedBuilding School;          // Kita / Grundschule / Uni, falls vergeben
        public bool NightShift;
        public Activity Activity;
        public PlacedBuilding Location;        // null → auf dem Zuhause


        public int HospitalDays;  // Tage bis zur Entlassung (liegt dort auf der Station)
        public PlacedBuilding Hospital;
        public bool WaitingForDoctor;
        public int NoBedUntil;
        public int BirthWithoutHelpUntil;
        public float Grade; // Noten 1 (sehr gut) … 5 (ungenügend) — nur bei Schulkindern/Studenten
        public Education Education = Education.Ohne;
        public int PartnerId;
        public Relationship Relation;
        public bool FamilyKnown;
        public LifeStage LoggedStage;     // letzte protokollierte Lebensphase (Heirat/Scheidung)
        public int GriefUntil, JoyUntil;   // Trauer-/Freude-Marker (Tooltip)
        public List<LifeEvent> Log;        // ein Leben in Tooltips

        // Leiter: Einsteiger(0) → Fachkraft(1) → Teamleitung(2) → Führungskraft(3).
        public int JobLevel;
        public float Experience;
        public int JobSince;       // Tag, an dem die aktuelle Stelle angetreten wurde
        public int JobSearchUntil;
        public bool SelfEmployed;
        public int DebtUntil;
        public string WorkName; // MenschenSicht: Firmenname statt Marke ("Von der Firma Backpfeiffe")
        public string Trip;     // MenschenSicht: als was ein Tabu-Ausflug heute läuft
        /// <summary>
        /// int.MinValue means no trip yet. Subtracting it from a day number overflows, so compare
        /// instead.
        /// </summary>
        public int LastTripDay = int.MinValue; // ...und wann der letzte war
        public string Complaint;
        public string Wish;

        public float WorkStart = 8f; // feste Schichtzeit, wenn angestellt
        public float Happiness = 60f;
        public float Talent = 0.5f;

        // Grundbedürfnisse 0–100: Essen, Hygiene, Toilette, Gesundheit, Schlaf, Arbeit, Verkehr
        public readonly float[] Needs = { 60f, 60f, 60f, 60f, 60f, 60f, 60f };
        public float Performance = 0.5f; // aktuelle Traglast der Arbeit, 0–1
        public int UnemployedSince = -1; // Tag, an dem die Arbeitslosigkeit begann (-1 = nicht arbeitslos)
        public int AwayUntil = -1;       // Tag, bis zu dem ein Citizen auf Reisen ist (-1 = da)
        public bool HasCar => Vehicle != Vehicle.Keins;
        public float NeedAverage
        {
            // Mean of all seven needs; with the starting values it is 60.
            get { float s = 0; foreach (var n in Needs) s += n; return s / Needs.Length; }
        }
        /// <summary>
        /// The comparison is strictly greater: with AwayUntil = 5 the citizen is away through day 4
        /// and back on day 5. The default -1 never counts as away for days 0 and up.
        /// </summary>
        public bool IsAway(int today) => AwayUntil > today;

        const int MaxLog = 12;
        public void Remember(string date, string text)
        {
            // Log stays null until the first Remember, so anything reading it must handle null.
            Log ??= new List<LifeEvent>();
            Log.Add(new LifeEvent { date = date, text = text });
            // Add the new entry first, then drop the oldest, so the 13th call removes the first
            // event and the list stays at 12.
            if (Log.Count > MaxLog) Log.RemoveAt(0);
        }

        public string FullName => FirstName + " " + LastName;
        /// <summary>
        /// Any level other than 1–3, including negative values or values above 3, reads as
        /// Einsteiger.
        /// </summary>
        public string LevelName => JobLevel switch { 1 => "Fachkraft", 2 => "Teamleitung", 3 => "Führungskraft", _ => "Einsteiger" };
        public string RelationName => Relation switch
        {
            Relationship.Partnerschaft => "in einer Beziehung",
            Relationship.Verheiratet => "verheiratet",
            Relationship.Geschieden => "geschieden",
            Relationship.Verwitwet => Female ? "verwitwet (Witwe)" : "verwitwet (Witwer)",
            _ => "ledig",
        };
        public bool WantsJob => Stage == LifeStage.Erwachsener; // Rentner, Schüler, Kinder suchen keine Arbeit
        /// <summary>
        /// Studium allows tier 3, no degree allows tier 1, and Abitur or Ausbildung allows tier 2.
        /// </summary>
        public int MaxJobTier => Education == Education.Studium ? 3 : (Education == Education.Ohne ? 1 : 2);
        public string EducationName => Education switch
        {
            Education.Studium => "Studium",
            Education.Abitur => "Abitur",
            Education.Ausbildung => "Berufsausbildung",
            _ => "ohne Abschluss",
        };
        /// <summary>
        /// Self-employed citizens count as employed even without a Work building.
        /// </summary>
        public bool Employed => Work != null || SelfEmployed;
        public bool NeedsSchool => Stage == LifeStage.Kitakind || Stage == LifeStage.Schulkind || Stage == LifeStage.Student;

        // Lebens- bzw. Berufsbeschreibung — für Steckbrief und Tooltips
        public string Occupation
        {
            get
            {
                // Erwachsener and any stage not listed here fall through to default.
                switch (Stage)
                {
                    case LifeStage.Kleinkind: return "Kleinkind";
                    case LifeStage.Kitakind: return School != null ? "Kita-Kind (" + School.Definition.displayName + ")" : "Kind, ohne Kitaplatz";
                    case LifeStage.Schulkind: return School != null ? (Female ? "Schülerin" : "Schüler") + " (" + School.Definition.displayName + ")" : "Schulkind ohne Schulplatz";
                    case LifeStage.Student: return School != null ? (Female ? "Studentin" : "Student") + " (" + School.Definition.displayName + ")" : (Female ? "Studentin ohne Studienplatz" : "Student ohne Studienplatz");
                    case LifeStage.Rentner: return Female ? "Rentnerin" : "Rentner";
                    default:
                        // Self-employment is checked before Work, so level and night shift are
                        // never shown for the self-employed.
                        if (SelfEmployed) return Work != null ? "Selbstständig: " + Work.Definition.displayName : "Selbstständig";
                        if (Work != null) return LevelName + ": " + Work.Definition.displayName + (NightShift ? " (Nachtschicht)" : "");
                        return "Arbeitssuchend";
                }
            }
        }
    }
}
