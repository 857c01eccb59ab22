/*
 * Holds the authoring data for one building type as a ScriptableObject asset that the build menu
 * and game systems read: cost, unlock threshold, capacities, supply figures, grid size and
 * materials. Nearly all members are plain serialized fields. A few derived properties turn them
 * into values: Role falls back to a cached role parsed from the asset name, FootprintMeters scales
 * grid cells to metres, ConstructionDays derives build time from height, and Growable marks
 * zone-grown residential, commercial and industrial types.
 */
using System;
using UnityEngine;

namespace QuaveLor.Building
{
    /// <summary>
    /// Daten eines Gebäudetyps für das Baumenü: Kosten, Werte, Versorgung,
    /// Abmessungen und Aussehen.
    /// </summary>
    [CreateAssetMenu(menuName = "QuaveLor/Gebäude", fileName = "NeuesGebaeude")]
    public class BuildingDefinition : ScriptableObject
    {
        [Header("Menü")]
        public string displayName = "Gebäude";
        [TextArea] public string description;
        public BuildCategory category = BuildCategory.Wohnen;
        public int cost = 10000;
        public Texture2D icon;
        public Color iconColor = Color.gray;

        [Header("Freischaltung & Werte")]
        [Tooltip("Ab dieser Einwohnerzahl im Baumenü verfügbar")]
        public int unlockPopulation = 0;
        public Density density;
        [Tooltip("Einwohner, die hier wohnen")]
        public int residents = 0;
        [Tooltip("Arbeitsplätze")]
        public int jobs = 0;
        [Tooltip("Plätze für Kinder, Schüler oder Studierende")]
        public int studentCapacity = 0;
        [Tooltip("Laufende Kosten pro Monat")]
        public int upkeep = 0;
        public int animalCount = 6;
        public BuildingTag tags;

        // Fachliche Rolle; leer heißt: einmalig aus dem Asset-Namen ableiten.
        [Tooltip("Fachliche Rolle (Rathaus, Polizeiwache …); leer = wird einmalig aus dem Asset-Namen abgeleitet")]
        public BuildingRole role = BuildingRole.Keine;

        [Header("Versorgung (Einwohner-Äquivalente)")]
        public int waterProduction = 0;
        public int sewageCapacity = 0;

        /// <summary>
        /// Both cache fields are NonSerialized, so the parsed role is never written into the asset
        /// and starts empty again whenever the asset is loaded.
        /// </summary>
        [NonSerialized] bool roleParsed;
        [NonSerialized] BuildingRole derivedRole;
        /// <summary>Die eingestellte Rolle, sonst die aus dem Asset-Namen abgeleitete.</summary>
        public BuildingRole Role
        {
            get
            {
                // An explicitly set role always wins and the name is consulted only while role is
                // Keine; for example, an asset left at Keine whose name exactly matches a
                // BuildingRole member reports that member.
                if (role != BuildingRole.Keine) return role;
                if (!roleParsed)
                {
                    // The flag is set before parsing, so a name that fails to parse is cached as
                    // Keine too and not retried on later reads.
                    roleParsed = true;
                    // Parsed only once per loaded instance; renaming the asset at runtime does not
                    // change the result. If the name matches no role, the result stays Keine.
                    derivedRole = Enum.TryParse(name, out BuildingRole r) ? r : BuildingRole.Keine;
                }
                return derivedRole;
            }
        }

        [Tooltip("Stromerzeugung bei voller Leistung (Einwohner-Äquivalente); Wind und Sonne schwanken mit dem Wetter")]
        public int powerProduction = 0;

        [Header("Lebensmittel (Einheiten pro Tag)")]
        [Tooltip("Erzeugung, z. B. Höfe, Weiden, Felder")]
        public int foodProduction = 0;
        [Tooltip("Verbrauch, z. B. Läden und Restaurants")]
        public int foodDemand = 0;

        [Header("Landwirtschaft & Tierpark")]
        [Tooltip("Materialien für Höfe, Zäune und Felder")]
        public FarmStyle farmStyle;
        [Tooltip("Tiere, die im Gehege leben (Tierpark: je Gehege eine Art)")]
        public GameObject[] animalPrefabs;
        [Tooltip("Felder: Bewuchs (Getreide, Gemüse)")]
        public Material cropMaterial;

        [Header("Rotlicht")]
        [Tooltip("Optional: Figur, die in den beleuchteten Schaufenstern steht")]
        public GameObject windowFigurePrefab;

        /// <summary>
        /// Only the Building and Farm kinds get a height-based construction time in
        /// ConstructionDays; every other kind takes one game day.
        /// </summary>
        [Header("Abmessungen")]
        public BuildingKind kind = BuildingKind.Building;
        /// <summary>
        /// FootprintMeters multiplies these cells by 4, so the default 2 × 2 footprint covers 8 × 8
        /// m.
        /// </summary>
        [Tooltip("Größe in Rasterzellen (eine Zelle = 4 m)")]
        public Vector2Int footprint = new Vector2Int(2, 2);
        /// <summary>
        /// ConstructionDays uses height / 3 clamped to 2–30 days: the default 8 m gives about 2.67
        /// days, 3 m is raised to the floor of 2, and 120 m is capped at 30.
        /// </summary>
        public float height = 8f;
        public bool pitchedRoof = true;
        [Tooltip("Kapazität: Betten (Krankenhaus), Patienten pro Tag (Arztpraxis), Geburten pro Monat (Hebammenhaus), Haftplätze (Gefängnis)")]
        public int capacity = 0;

        /// <summary>
        /// Grundfläche in Metern (Rasterzelle = 4 m).
        /// </summary>
        public Vector2 FootprintMeters => new Vector2(footprint.x, footprint.y) * 4f;

        /// <summary>Wie lange die Grube braucht, in Spieltagen.</summary>
        public float ConstructionDays =>
            (kind == BuildingKind.Building || kind == BuildingKind.Farm)
                ? Mathf.Clamp(height / 3f, 2f, 30f)
                : 1f;

        /// <summary>
        /// Growable needs kind Building, category Wohnen, Gewerbe or Industrie, and either no
        /// prefab or a lotSize above 0, so a type with a prefab only grows from zones once a lot
        /// size is set.
        /// </summary>
        [Header("Wachstum in Zonen")]
        [Tooltip("Grundstück in Zonenzellen (1 = 8 × 8 m, 2 = 16 × 16 m, 3 = 24 × 24 m); 0 = alter Bautyp ohne Stufen")]
        public int lotSize;
        [Tooltip("Ausbaustufe 1–5; höhere Stufen brauchen mehr erfüllte Bedürfnisse")]
        public int level = 1;
        [Tooltip("Bauform: 0 klassisch, 1 mit Anbau, 2 L-Form, 3 Turm auf Sockel, 4 Lagerhalle, 5 Laden, 6 Fabrik, 7 gestaffelt")]
        public int style;

        /// <summary>Wächst aus der Zone; nur Wohnen, Gewerbe und Industrie.</summary>
        public bool Growable =>
            kind == BuildingKind.Building && (prefab == null || lotSize > 0)
            && (category == BuildCategory.Wohnen || category == BuildCategory.Gewerbe
                || category == BuildCategory.Industrie);

        /// <summary>
        /// BuildingBatcher skips any definition with a prefab, so only generated placeholder
        /// buildings, parks and plazas get their static parts merged into combined meshes.
        /// </summary>
        [Header("Aussehen")]
        [Tooltip("Optional: echtes Modell statt Platzhalter")]
        public GameObject prefab;
        [Tooltip("Fassade – bei Parks: Baumrinde")]
        public Material wallMaterial;
        [Tooltip("Dach – bei Parks: Laub")]
        public Material roofMaterial;
        [Tooltip("Grundstück, Straßenbelag oder Rasen")]
        public Material groundMaterial;
        [Header("Details (Garten, Tür, Sockel)")]
        public Material trimMaterial;
        public Material plinthMaterial;
        public Material leafMaterial;
        public Material barkMaterial;
        public Material pathMaterial;
        [Tooltip("Nur Straßen: Belag je RoadShape (Gerade, Kurve, T, Kreuzung, Ende)")]
        public Material[] roadVariants;
        [Tooltip("Nur Straßen: Ampeln an Kreuzungen")]
        public TrafficLightStyle trafficLights;
    }
}
