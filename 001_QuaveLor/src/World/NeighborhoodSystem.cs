/*
 * Groups completed homes into square grid cells, rates each populated cell once per game day, and
 * sorts it into six tiers that scale the rent, crime and mood lookups. Start subscribes OnDay to
 * the clock's day event. OnDay calls Collect to rebuild each cell's building list, then measures a
 * city median rent and averages per-building factors per cell. It then smooths the score,
 * reclassifies the cell with hysteresis, and calls UpdateLooks to swap decorative props. The hoods
 * dictionary persists across days so scores and names carry over; Capture and Restore save and
 * reload it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Politics;
using QuaveLor.Traffic;
using QuaveLor.Utilities;

namespace QuaveLor.World
{
/// <summary>
/// Teilt die Stadt in ein Raster und bewertet jedes Viertel täglich. Die Einstufung wirkt auf Mieten,
/// Kriminalität und Stimmung und zeigt sich an Müll und Graffiti oder an Blumenkübeln und Hecken.
/// </summary>
public class NeighborhoodSystem : MonoBehaviour
{
/// <summary>
/// Grid cell edge length in world units; CellOf divides x and z by it, so a point at x=450 lies in
/// column 2 (450/220 floored).
/// </summary>
public const float CellSize = 220f;   // Fußweg‑Viertel
/// <summary>
/// Cells with fewer homes than this keep their last score and type, return null from At and get no
/// props.
/// </summary>
private const int MinHomes = 3;

/// <summary>
/// Set in Awake; the static RentAt, CrimeAt and MoodAt read it and fall back to neutral values
/// while it is null.
/// </summary>
public static NeighborhoodSystem Instance { get; private set; }

[SerializeField] Material litterMaterial;
[SerializeField] Material paintMaterial;
[SerializeField] Material bushMaterial;

readonly Dictionary<Vector2Int, Neighborhood> hoods = new();
/// <summary>
/// Tier whose props were last placed on each building, so UpdateLooks rebuilds props only when a
/// building's tier changes.
/// </summary>
readonly Dictionary<PlacedBuilding, NeighborhoodType> shownLook = new();
/// <summary>
/// Names already handed out; NameFor adds to it and Restore refills it from the saved names.
/// </summary>
readonly HashSet<string> usedNames = new();

GameClock clock;

public event Action<string> Message;
public event Action Changed;
public IEnumerable<Neighborhood> All => hoods.Values;

public static string TypeName(NeighborhoodType t) => t switch
{
    NeighborhoodType.Ghetto          => "Problemviertel",
    NeighborhoodType.Arbeiterviertel => "Arbeiterviertel",
    NeighborhoodType.Wohnviertel     => "Wohnviertel",
    NeighborhoodType.Mittelklasse    => "Mittelklasse",
    NeighborhoodType.Gehoben         => "Gehobenes Viertel",
    _                                => "Villenviertel"
};

/// <summary>Faktor auf die Miete im Viertel.</summary>
public static float RentFactor(NeighborhoodType t) => t switch
{
    NeighborhoodType.Ghetto          => 0.70f,
    NeighborhoodType.Arbeiterviertel => 0.85f,
    NeighborhoodType.Wohnviertel     => 1.00f,
    NeighborhoodType.Mittelklasse    => 1.15f,
    NeighborhoodType.Gehoben         => 1.35f,
    _                                => 1.60f
};

/// <summary>
/// Multiplier returned by CrimeAt; below 1 for the upper tiers, above 1 for the lower ones.
/// </summary>
static float CrimeFactorOf(NeighborhoodType t) => t switch
{
    NeighborhoodType.Ghetto          => 1.7f,
    NeighborhoodType.Arbeiterviertel => 1.2f,
    NeighborhoodType.Wohnviertel     => 1f,
    NeighborhoodType.Mittelklasse    => 0.85f,
    NeighborhoodType.Gehoben         => 0.7f,
    _                                => 0.6f
};

/// <summary>
/// Additive mood offset returned by MoodAt, from -6 for the lowest tier up to 5; outside rated
/// cells the neutral value is 0.
/// </summary>
static float MoodOf(NeighborhoodType t) => t switch
{
    NeighborhoodType.Ghetto          => -6,
    NeighborhoodType.Arbeiterviertel => -2,
    NeighborhoodType.Wohnviertel     => 0,
    NeighborhoodType.Mittelklasse    => 2,
    NeighborhoodType.Gehoben         => 4,
    _                                => 5
};

/// <summary>
/// Flooring instead of truncating keeps negative coordinates in their own cells: x=-10 gives column
/// -1, not 0.
/// </summary>
public static Vector2Int CellOf(Vector3 p) => new(Mathf.FloorToInt(p.x / CellSize), Mathf.FloorToInt(p.z / CellSize));

public Neighborhood At(Vector3 p)
{
    // Returns null for unknown cells and for cells under MinHomes, which the static lookups treat
    // as neutral.
    return hoods.TryGetValue(CellOf(p), out Neighborhood n) && n.Homes >= MinHomes ? n : null;
}

/// <summary>Miete am Ort relativ zum Stadtdurchschnitt (1 = normal).</summary>
public static float RentAt(Vector3 p)
{
    Neighborhood n = Instance?.At(p);
    return n != null ? RentFactor(n.Type) : 1f;
}

/// <summary>Kriminalität am Ort relativ zum Schnitt (1 = normal).</summary>
public static float CrimeAt(Vector3 p)
{
    Neighborhood n = Instance?.At(p);
    return n != null ? CrimeFactorOf(n.Type) : 1f;
}

public static float MoodAt(Vector3 p)
{
    Neighborhood n = Instance?.At(p);
    return n != null ? MoodOf(n.Type) : 0f;
}

void Awake() => Instance = this;

void Start()
{
    clock = GameClock.Instance;
    // Without a clock at Start, OnDay is never subscribed and no rating ever runs.
    if (clock != null) clock.DayPassed += OnDay;
}

void OnDestroy()
{
    if (clock != null) clock.DayPassed -= OnDay;
}

void OnDay()
{
    // Collect must run first so building lists, home counts and residents match the current city
    // before anything is measured.
    Collect();
    HousingMarket market = HousingMarket.Instance;
    CitizenSystem cits = CitizenSystem.Instance;
    UtilityNetwork util = FindAnyObjectByType<UtilityNetwork>();
    CrimeSystem crime = FindAnyObjectByType<CrimeSystem>();

    // Median‑Miete als Normwert der Stadt
    List<float> rents = new();
    foreach (Neighborhood n in hoods.Values)
        foreach (PlacedBuilding b in n.Buildings)
            if (market != null) rents.Add(market.RentOf(b) / RentFactor(n.Type));
    rents.Sort();
    // Upper median (index Count/2), floored at 100; with no rents at all the norm defaults to 600.
    float median = rents.Count > 0 ? Mathf.Max(100f, rents[rents.Count / 2]) : 600f;

    IReadOnlyList<PlacedBuilding> parks = CityStats.InCategory(BuildCategory.Parks);
    IReadOnlyList<TransitStop> stops = TransitSystem.Instance != null ? TransitSystem.Instance.Stops : null;
    List<PlacedBuilding> nightlife = new();
    IReadOnlyList<PlacedBuilding> noisy = CityStats.InCategory(BuildCategory.Industrie);
    // Nightlife means any completed building tagged Nachtleben or Rotlicht, or with the Kneipe
    // role.
    foreach (PlacedBuilding b in CityStats.Complete)
        if (b != null && b.Definition != null && ((b.Definition.tags & (BuildingTag.Nachtleben | BuildingTag.Rotlicht)) != 0 || b.Definition.Role == BuildingRole.Kneipe))
            nightlife.Add(b);

    // Current game day, used to keep only incidents from the last 30 days.
    double day = clock != null ? clock.ElapsedDays : 0d;

    foreach (Neighborhood n in hoods.Values)
    {
        // Skipped cells keep their previous score, type and factors.
        if (n.Homes < MinHomes) continue;
        Factors f = new();
        float income = 0;
        int incomed = 0;

        foreach (PlacedBuilding b in n.Buildings)
        {
            Vector3 pos = b.transform.position;
            // Land value is the building's base rent relative to the median, mapped so 0.6× median
            // gives 0 and 1.6× gives 1; 1.1× gives 0.5.
            if (market != null) f.LandValue += Mathf.InverseLerp(0.6f, 1.6f, market.RentOf(b) / RentFactor(n.Type) / median);
            f.Condition += b.Condition;
            // Local pollution is doubled and capped at 1 per building, plus 0.5 when industry lies
            // within 250; the sum is averaged and clamped below.
            if (util != null) f.Pollution += Mathf.Clamp01(util.PollutionAt(pos) * 2f);
            if (Near(pos, noisy, 250f)) f.Pollution += 0.5f;
            if (Near(pos, nightlife, 150f)) f.Noise += 1;
            bool green = Near(pos, parks, 250f);
            int edu = (CityStats.Nearest(BuildingRole.Kita, pos, 900f) != null || CityStats.Nearest(BuildingRole.Gymnasium, pos, 1200f) != null) ? 1 : 0;
            int stopNear = (stops != null && NearStop(pos, stops, 400f)) ? 1 : 0;
            // Amenities is the share of three checks met: a park within 250, a Kita within 900 or
            // Gymnasium within 1200, a transit stop within 400; two of three adds 0.67.
            f.Amenities += ((green ? 1 : 0) + edu + stopNear) / 3f;
            int safety = (CityStats.Nearest(BuildingRole.Polizeiwache, pos, 700f) != null ? 1 : 0) + (CityStats.Nearest(BuildingRole.Feuerwache, pos, 1200f) != null ? 1 : 0);
            int health = (CityStats.Nearest(BuildingRole.Krankenhaus, pos, 1600f) != null || CityStats.Nearest(BuildingRole.Arztpraxis, pos, 600f) != null) ? 1 : 0;
            // Up to three points divided by three: police within 700, fire station within 1200,
            // and either hospital within 1600 or doctor within 600.
            f.Services += (safety + health) / 3f;

            if (cits != null)
                foreach (Citizen c in cits.ResidentsOf(b))
                    if (c.Age >= 18) { income += HousingMarket.IncomeOf(c); incomed++; }
        }

        // Every counted home is added to Buildings, so Count equals Homes and is at least MinHomes
        // here; the division cannot be by zero.
        float inv = 1f / n.Buildings.Count;
        f.LandValue *= inv; f.Condition *= inv;
        f.Pollution = Mathf.Clamp01(f.Pollution * inv);
        f.Noise = Mathf.Clamp01(f.Noise * inv);
        f.Amenities *= inv; f.Services *= inv;
        // Average adult income mapped from 700 to 0 up to 4200 to 1; a cell with no adult
        // residents gets 0.4.
        f.Income = incomed > 0 ? Mathf.InverseLerp(700f, 4200f, income / incomed) : 0.4f;

        int incidents = 0;
        if (crime != null)
            foreach (CrimeSystem.Incident i in crime.Recent)
                if (CellOf(i.Position) == n.Cell && day - i.Day < 30) incidents++;
        // Recent incidents in this cell divided by 5% of residents, with at least 3 in the
        // denominator: 200 residents and 4 incidents give 4/10 = 0.4.
        f.Crime = Mathf.Clamp01(incidents / Mathf.Max(3f, n.Residents * 0.05f));
        n.Factors = f;

        // The weights sum to 1.0, so the score runs from 0 to 100; crime, pollution and noise
        // count inverted.
        float score = 100f * Mathf.Clamp01(0.18f * f.LandValue + 0.18f * f.Income + 0.16f * f.Condition + 0.14f * f.Amenities + 0.10f * f.Services + 0.08f * (1 - f.Crime) + 0.08f * (1 - f.Pollution) + 0.08f * (1 - f.Noise));
        float prev = n.Score;
        // Each day moves the score 30% toward today's value: from 50 toward 80 it becomes 59.
        n.Score = Mathf.Lerp(n.Score, score, 0.3f);
        // Smoothed daily change: with prev 50 and new 59, a trend of 0 becomes 2.7.
        n.Trend = Mathf.Lerp(n.Trend, n.Score - prev, 0.3f);

        NeighborhoodType to = Classify(n);
        // Announce reads n.Type as the old tier, so it has to run before the assignment.
        if (to != n.Type) Announce(n, to);
        n.Type = to;
    }

    UpdateLooks();
    Changed?.Invoke();
}

static NeighborhoodType Classify(Neighborhood n)
{
    // Thresholds between the six tiers; the number of bounds the score reaches is the tier index.
    float[] bounds = { 25f, 40f, 55f, 70f, 85f };   // Ghetto / Arbeiter / Wohn / Mittel / Gehoben / Villen
    int t = (int)n.Type;
    int to = 0;
    while (to < bounds.Length && n.Score >= bounds[to]) to++;
    // Rising needs the score 3 above the threshold just crossed: from Wohnviertel a score of 56
    // stays, 58 moves up.
    if (to > t && n.Score < bounds[to - 1] + 3f) to = t;     // Hysterese beim Aufstieg
    // Falling needs the score 3 below the current tier's lower bound: in Mittelklasse (bound 55) a
    // score of 53 stays, 52 drops.
    if (to < t && n.Score > bounds[t - 1] - 3f) to = t;      // und beim Abstieg
    // The top tier holds only if some building's name starts with Villa or has light density;
    // otherwise it is capped at Gehoben.
    if (to == 5)
    {   // Villenlage braucht Villen oder Einfamilienhäuser
        bool grand = false;
        foreach (PlacedBuilding b in n.Buildings)
            if (b.Definition.name.StartsWith("Villa") || b.Definition.density == Density.Leicht) { grand = true; break; }
        if (!grand) to = 4;
    }
    return (NeighborhoodType)to;
}

void Announce(Neighborhood n, NeighborhoodType to)
{
    // Compares with the old tier, since n.Type is not yet updated.
    bool up = (int)to > (int)n.Type;
    // Only three cases report: falling into the lowest tier, rising into one of the two top tiers,
    // and rising out of the lowest tier; the Message event fires only for the first.
    if (to == NeighborhoodType.Ghetto)
    {
        Message?.Invoke(n.Name + " rutscht ab – es gilt jetzt als Problemviertel.");
        MediaSystem.Instance?.Report("Problemviertel " + n.Name, "Leerstand, Müll, Kriminalität: Anwohner fühlen sich vom Rathaus im Stich gelassen.", -0.35f, false);
    }
    else if (up && (int)to >= 4)
        MediaSystem.Instance?.Report(n.Name + " wird schick", "Das Viertel gilt jetzt als " + TypeName(to) + ". Die Mieten steigen – nicht alle Alteingesessenen können bleiben.", 0.1f, false);
    else if (up && n.Type == NeighborhoodType.Ghetto)
        MediaSystem.Instance?.Report("Aufschwung in " + n.Name, "Das frühere Problemviertel erholt sich. Anwohner loben neue Parks, Reparaturen und mehr Sicherheit.", 0.3f, false);
}

/// <summary>
/// Squared distances avoid a square root; null entries are skipped.
/// </summary>
static bool Near(Vector3 p, IReadOnlyList<PlacedBuilding> list, float r)
{
    float r2 = r * r;
    foreach (PlacedBuilding b in list)
        if (b != null && (b.transform.position - p).sqrMagnitude <= r2) return true;
    return false;
}

static bool NearStop(Vector3 p, IReadOnlyList<TransitStop> stops, float r)
{
    float r2 = r * r;
    foreach (TransitStop s in stops)
        if ((s.Position - p).sqrMagnitude <= r2) return true;
    return false;
}

// ---------- Daten ----------

void Collect()
{
    // Resets the daily tallies but keeps the Neighborhood objects, so scores, types and names
    // carry over; emptied cells stay with Homes 0.
    foreach (Neighborhood n in hoods.Values) { n.Buildings.Clear(); n.Homes = 0; n.Residents = 0; }
    CitizenSystem cits = CitizenSystem.Instance;
    foreach (PlacedBuilding b in CityStats.Homes)
    {
        // Only completed homes are counted.
        if (b == null || !b.IsComplete) continue;
        Vector2Int cell = CellOf(b.transform.position);
        if (!hoods.TryGetValue(cell, out Neighborhood n))
        {
            n = new Neighborhood { Cell = cell, Name = NameFor(cell) };
            hoods[cell] = n;
        }
        n.Buildings.Add(b);
        n.Homes++;
        // Uses the citizen system's occupant count when it exists, otherwise the definition's
        // residents value.
        n.Residents += cits != null ? cits.Occupants(b) : b.Definition.residents;
    }
    foreach (Neighborhood n in hoods.Values)
    {
        if (n.Buildings.Count == 0) continue;
        Vector3 sum = Vector3.zero;
        foreach (PlacedBuilding b in n.Buildings) sum += b.transform.position;
        // Center is the mean position of the cell's homes; cells without homes keep their old
        // center.
        n.Center = sum / n.Buildings.Count;
    }
}

/// <summary>Vergibt jedem Viertel einen noch freien Namen.</summary>
string NameFor(Vector2Int cell)
{
    // The cell coordinates are mixed into a start index, then the loop takes the first unused name
    // after it, so a given cell always starts at the same slot.
    int h = Mathf.Abs(cell.x * 73856093 ^ cell.y * 19349663) % Names.Length;
    for (int i = 0; i < Names.Length; i++)
    {
        string n = Names[(h + i) % Names.Length];
        if (usedNames.Add(n)) return n;
    }
    // Once every listed name is taken, the cell coordinates make a name unique to that cell.
    string fallback = $"Viertel {cell.x}/{cell.y}";
    usedNames.Add(fallback);
    return fallback;
}

static readonly string[] Names =
{
    "Altstadt", "Nordstadt", "Südviertel", "Weststadt", "Oststadt", "Am Hafen", "Lindenhof", "Rosengarten",
    "Eichenhain", "Neustadt", "Bergviertel", "Seeblick", "Talwiese", "Mühlenviertel", "Schlossberg", "Gartenstadt",
    "Kirchplatz", "Brunnenviertel", "Am Markt", "Sonnenhang", "Kastanienallee", "Wiesengrund", "Fischerviertel",
    "Bahnhofsviertel", "Feldrand", "Birkenweg", "Hafenkante", "Uferviertel", "Ahornhöhe", "Steinbruchsiedlung",
    "Glockenturm", "Grüner Winkel", "Waldesruh", "Rathausviertel", "Industriehof", "Neue Mitte", "Kleeblatt",
    "Heidekamp", "Morgenrot", "Pappelsiedlung"
};

// ---------- Aussehen der Viertel ----------

void UpdateLooks()
{
    // abgerissene Gebäude vergessen
    List<PlacedBuilding> gone = new();
    // Unity's overloaded == makes destroyed buildings compare equal to null, so their entries are
    // dropped here.
    foreach (PlacedBuilding b in shownLook.Keys) if (b == null) gone.Add(b);
    foreach (PlacedBuilding b in gone) shownLook.Remove(b);

    foreach (Neighborhood n in hoods.Values)
    {
        if (n.Homes < MinHomes) continue;
        foreach (PlacedBuilding b in n.Buildings)
        {
            // Buildings whose props already match the tier are skipped, so daily updates do not
            // recreate objects.
            if (shownLook.TryGetValue(b, out NeighborhoodType t) && t == n.Type) continue;
            shownLook[b] = n.Type;
            ApplyLook(b, n.Type);
        }
    }
}

void ApplyLook(PlacedBuilding b, NeighborhoodType type)
{
    // Any previous prop group is removed first; Wohnviertel and Mittelklasse end up with no props.
    Transform old = b.transform.Find("Viertel");
    if (old != null) Destroy(old.gameObject);
    if (type == NeighborhoodType.Wohnviertel || type == NeighborhoodType.Mittelklasse) return;

    GameObject go = new("Viertel");
    Transform flair = go.transform;
    flair.SetParent(b.transform, false);
    Bounds body = DamageSystem.BodyBounds(b);
    // Seeded from the building's position, so a building gets the same layout each time it is
    // redecorated.
    System.Random rng = new(b.transform.position.GetHashCode() ^ 0x5f3);
    // Anchor at the body's bottom, horizontally centred, on its minimum-z face; props are placed
    // from there.
    Vector3 front = new(body.center.x, body.min.y, body.min.z);

    if (type <= NeighborhoodType.Arbeiterviertel)
    {
        // The lowest tier gets four litter bags, Arbeiterviertel one.
        int bags = type == NeighborhoodType.Ghetto ? 4 : 1;
        for (int i = 0; i < bags; i++)
        {
            GameObject t = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // Colliders are removed so the props are purely visual.
            Destroy(t.GetComponent<Collider>());
            t.name = "Muell";
            t.transform.SetParent(flair, false);
            t.transform.localPosition = front + new Vector3((float)(rng.NextDouble() * 2 - 1) * body.extents.x, 0.3f, -1.2f - (float)rng.NextDouble() * 1.5f);
            t.transform.localScale = new Vector3(0.6f, 0.55f, 0.6f);
            Renderer r = t.GetComponent<Renderer>();
            if (litterMaterial != null) r.sharedMaterial = litterMaterial;
            MaterialPropertyBlock block = new();
            // About one bag in three is dark green, the rest near black.
            block.SetColor("_BaseColor", rng.Next(3) == 0 ? new Color(0.25f, 0.35f, 0.22f) : new Color(0.08f, 0.08f, 0.09f));
            r.SetPropertyBlock(block);
        }
        if (type == NeighborhoodType.Ghetto)
        {
            // Two graffiti pieces on the front wall, each in one of these colors picked at random.
            Color[] colors = { new Color(0.9f, 0.2f, 0.5f), new Color(0.2f, 0.7f, 0.9f), new Color(0.95f, 0.8f, 0.2f), new Color(0.4f, 0.9f, 0.3f) };
            for (int i = 0; i < 2; i++)
                DamageSystem.WallPart(flair, "Graffiti",
                    front + new Vector3((float)(rng.NextDouble() * 2 - 1) * body.extents.x * 0.6f, 1.2f + (float)rng.NextDouble() * 0.6f, -0.08f),
                    Vector3.back, 2.2f + (float)rng.NextDouble(), 1.1f, paintMaterial, colors[rng.Next(colors.Length)]);
        }
    }
    else
    {
        // Gehobene Viertel: Blumenkübel am Eingang, Hecken
        foreach (float side in new[] { -1.4f, 1.4f })
        {
            // A planter on each side of the entrance, with a bush sphere set on top of it.
            DamageSystem.Part(flair, "Kuebel", front + new Vector3(side, 0.3f, -0.8f), new Vector3(0.7f, 0.6f, 0.7f), paintMaterial,
                new Color(0.35f, 0.33f, 0.32f));
            GameObject plant = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(plant.GetComponent<Collider>());
            plant.name = "Strauch";
            plant.transform.SetParent(flair, false);
            plant.transform.localPosition = front + new Vector3(side, 1.0f, -0.8f);
            plant.transform.localScale = Vector3.one * 0.9f;
            if (bushMaterial != null) plant.GetComponent<Renderer>().sharedMaterial = bushMaterial;
        }
        // The hedge spans 90% of the body width and sits further out than the planters.
        DamageSystem.Part(flair, "Hecke", front + new Vector3(0f, 0.45f, -2.6f), new Vector3(body.size.x * 0.9f, 0.9f, 0.5f), bushMaterial, new Color(0.25f, 0.45f, 0.22f));
    }
}

// ---------- Save ----------

[Serializable] public class HoodState { public int x, y; public string name; public float score; public int type; }
/// <summary>
/// Saves cell, name, smoothed score and tier per neighborhood; buildings and counts are rebuilt on
/// load, while factors, trend and center start from defaults.
/// </summary>
[Serializable] public class State { public List<HoodState> hoods = new(); }

/// <summary>
/// Mutable per-cell record; a new cell starts at score 50 as Wohnviertel.
/// </summary>
public sealed class Neighborhood
{
    public Vector2Int Cell;
    public string Name;
    public float Score = 50f;
    public NeighborhoodType Type = NeighborhoodType.Wohnviertel;
    /// <summary>
    /// Inputs from the last rating of this cell; crime, pollution and noise count against the
    /// score.
    /// </summary>
    public Factors Factors;
    public int Homes;
    public int Residents;
    /// <summary>
    /// Smoothed day-to-day change of Score.
    /// </summary>
    public float Trend;
    public Vector3 Center;
    public readonly List<PlacedBuilding> Buildings = new();
}

public struct Factors
{
    public float LandValue;
    public float Income;
    public float Condition;
    public float Crime;
    public float Pollution;
    public float Noise;
    public float Amenities;
    public float Services;
}

/// <summary>
/// Captures every known cell, including those currently below MinHomes.
/// </summary>
public State Capture()
{
    State s = new();
    foreach (Neighborhood n in hoods.Values)
        s.hoods.Add(new HoodState { x = n.Cell.x, y = n.Cell.y, name = n.Name, score = n.Score, type = (int)n.Type });
    return s;
}

public void Restore(State s)
{
    if (s == null) return;
    // All state is cleared first so the saved names, scores and tiers replace the current ones and
    // every prop gets rebuilt.
    hoods.Clear();
    usedNames.Clear();
    shownLook.Clear();
    foreach (HoodState h in s.hoods)
    {
        Vector2Int cell = new(h.x, h.y);
        hoods[cell] = new Neighborhood { Cell = cell, Name = h.name, Score = h.score, Type = (NeighborhoodType)h.type };
        usedNames.Add(h.name);
    }
    // Collect reattaches the current buildings to the restored cells; UpdateLooks then redraws
    // every qualifying building because shownLook is empty.
    Collect();
    UpdateLooks();
}
}
}
