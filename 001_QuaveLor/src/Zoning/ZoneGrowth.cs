/*
 * Drives automatic city growth once per in-game day. UpdateDemand turns population, job counts,
 * tax rates, housing vacancy and active policies into three demand values in [-1, 1]. OnDay turns
 * the strongest demand into a build budget, picks a zone kind for each slot by weighted chance,
 * and lets TryGrow place a level-1 catalogue building on a free road-front lot. UpdateLevels then
 * raises or lowers the Growth progress of grown buildings against the tiered needs from NeedsOf,
 * and LevelUp or TryEnlarge swap buildings through Replace. Service-building lists and highway
 * nodes are cached by RefreshPlaces, which rebuilds them on a new frame or after
 * CityStats.Changed.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.Utilities;
using UnityEngine;

namespace QuaveLor.Zoning
{
    /// <summary>
    /// Die Seele der Stadt. Jeden Tag prüft dieses Skript die Erschließungsgebiete (Zonen) an den
    /// Straßen: Gibt es dort Nachfrage nach Wohnungen, Läden oder Fabriken, dann entstehen neue
    /// Gebäude von selbst.
    /// Attraktive Gebäude wachsen stufenweise bis zum Hochhaus oder zum Wolkenkratzer.
    /// </summary>
    public class ZoneGrowth : MonoBehaviour
    {
        /// <summary>
        /// zoneMap is used without a null check, and clock is only subscribed when assigned.
        /// economy, rules and utilities each have a fallback when left unassigned: tax rate 9, no
        /// rule check, and no supply limit with all utility needs met.
        /// </summary>
        [SerializeField] private GameClock clock;
        [SerializeField] private ZoneMap zoneMap;
        [SerializeField] private CityEconomy economy;
        [SerializeField] private ZoningRules rules;
        [SerializeField] private UtilityNetwork utilities;
        [SerializeField] private Transform buildingsRoot;

        /// <summary>
        /// Highest level a grown building can reach; UpdateLevels stops adding progress once
        /// def.level equals it.
        /// </summary>
        public const int MaxLevel = 5;

        /// <summary>Der Katalog der Gebäude, die wachsen dürfen.</summary>
        [SerializeField] private List<BuildingDefinition> catalog = new List<BuildingDefinition>();

        /// <summary>
        /// Upper bound on new buildings per day at full demand. UpdateLevels adds two to it and
        /// uses the result as its daily cap on level-ups and enlargements.
        /// </summary>
        [SerializeField] private int maxNewPerDay = 3;

        /// <summary>
        /// Scratch lists reused across calls to avoid allocations. TryFit fills lot and Spawn reads
        /// it right after, so no other TryFit call may run between them.
        /// </summary>
        private readonly List<ZoneCell> candidates = new List<ZoneCell>();
        private readonly List<ZoneCell> lot = new List<ZoneCell>();
        private readonly List<BuildingDefinition> pool = new List<BuildingDefinition>();
        private readonly List<BuildingDefinition> matches = new List<BuildingDefinition>();
        /// <summary>
        /// Fixed result buffer for the overlap query in BuildGrid.IsFree, shared by TryFit and
        /// TryEnlarge.
        /// </summary>
        private readonly Collider[] overlapBuffer = new Collider[16];

        // Einkaufs-/Freizeit-Ziele: bei Änderungen aus den echten Gebäuden neu gesammelt
        // (im Update je Zone wäre teuer).
        private readonly List<PlacedBuilding> parks = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> shops = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> schools = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> police = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> fire = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> hospitals = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> homes = new List<PlacedBuilding>();
        private readonly List<Vector3> highwayNodes = new List<Vector3>();
        /// <summary>
        /// placesDirty is set by CityStats.Changed. Together with placesFrame, it lets
        /// RefreshPlaces skip a rebuild within one frame when nothing has changed.
        /// </summary>
        private bool placesDirty = true;
        private int placesFrame = -1;
        /// <summary>
        /// Set by RefreshPlaces when any completed building has the Gymnasium or Universitaet role.
        /// </summary>
        private bool hasHigherEducation;

        /// <summary>
        /// Adds a definition to the growth catalogue at runtime. Null, non-growable and already
        /// listed definitions are ignored, so registering the same definition twice does no harm.
        /// </summary>
        public void RegisterDefinition(BuildingDefinition def)
        {
            if (def != null && def.Growable && !catalog.Contains(def)) catalog.Add(def);
        }

        // ------------------------------------------------------------------
        // Nachfrage
        // ------------------------------------------------------------------

        public float ResidentialDemand { get; private set; }
        /// <summary>
        /// After UpdateDemand each value lies in [-1, 1]. Positive values drive PickKind, and any
        /// value above -0.2 still lets buildings of that kind gain levels.
        /// </summary>
        public float CommercialDemand { get; private set; }
        public float IndustrialDemand { get; private set; }
        /// <summary>
        /// True when at least one growth attempt in the latest OnDay was skipped because utilities
        /// could not supply the extra load; reset at the start of each OnDay.
        /// </summary>
        public bool BlockedByUtilities { get; private set; }

        /// <summary>Nachfrage hat sich geändert.</summary>
        public event System.Action DemandChanged;

        /// <summary>
        /// Subscribes to the daily tick and to city changes. OnDisable removes both handlers, so a
        /// disabled component neither grows nor marks its caches dirty.
        /// </summary>
        private void OnEnable()
        {
            if (clock != null) clock.DayPassed += OnDay;
            CityStats.Changed += MarkPlacesDirty;
        }

        private void OnDisable()
        {
            if (clock != null) clock.DayPassed -= OnDay;
            CityStats.Changed -= MarkPlacesDirty;
        }

        private void MarkPlacesDirty() { placesDirty = true; }

        /// <summary>
        /// Demand is computed once at startup, so readers of the demand properties have values
        /// before the first DayPassed.
        /// </summary>
        private void Start() { UpdateDemand(); }

        private void OnDay()
        {
            UpdateDemand();

            // The budget scales with the strongest demand. With maxNewPerDay 3 and a top demand of
            // 0.4, 0.4 × 3 = 1.2 rounds up to 2 attempts. When no demand is positive, the budget
            // is 0.
            int budget = Mathf.CeilToInt(Mathf.Clamp01(Mathf.Max(ResidentialDemand, CommercialDemand, IndustrialDemand)) * maxNewPerDay);
            BlockedByUtilities = false;
            for (int i = 0; i < budget; i++)
            {
                ZoneKind kind = PickKind();
                // PickKind returns Keine only when total positive demand is below 0.05. That test
                // does not depend on the random roll, so later slots would give the same answer
                // and the loop stops.
                if (kind == ZoneKind.Keine) break;
                TryGrow(kind);
            }

            // Level growth runs every day, even when no new building was placed.
            UpdateLevels();
        }

        /// <summary>
        /// Maps a zone kind to its current demand; Keine and any other kind give 0.
        /// </summary>
        public float Demand(ZoneKind kind)
        {
            switch (kind)
            {
                case ZoneKind.Wohnen: return ResidentialDemand;
                case ZoneKind.Gewerbe: return CommercialDemand;
                case ZoneKind.Industrie: return IndustrialDemand;
                default: return 0f;
            }
        }

        /// <summary>
        /// Each demand compares a share of the population with the matching jobs, adds an offset,
        /// divides by a scale and then applies the tax rate through Shape. Example for residential:
        /// 1,000 residents give idle 550, and with 600 jobs the raw value is (600 − 550 + 40) / 120
        /// = 0.75 before tax.
        /// </summary>
        private void UpdateDemand()
        {
            int pop = CityStats.Population;
            float idle = pop * 0.55f;
            // Average road condition scales only residential demand, from 0.6 at condition 0 to
            // 1.0 at condition 1. Without a road graph the factor is 1.
            float netFactor = Mathf.Lerp(0.6f, 1f, RoadGraph.Instance != null ? RoadGraph.Instance.AverageCondition : 1f);
            ResidentialDemand = Shape((CityStats.Jobs - idle + 40f) / 120f, Tax(e => e.ResidentialTax)) * netFactor;
            CommercialDemand = Shape((pop * 0.18f - CityStats.CommercialJobs + 15f) / 50f, Tax(e => e.CommercialTax));
            IndustrialDemand = Shape((pop * 0.30f - CityStats.IndustrialJobs + 25f) / 70f, Tax(e => e.IndustrialTax));

            // Leerstand und Wohnungssuchende beeinflussen die Nachfrage nach Wohnungen.
            if (HousingMarket.Instance != null && HousingMarket.Instance.Apartments > 0)
            {
                // Vacancy below 8 % raises demand and vacancy above it lowers demand, with the
                // contribution clamped to between −0.75 and +0.2. Each seeker adds 0.004, counting
                // at most 60. Example: vacancy 2 % and 100 seekers give 0.06 × 2.5 + 60 × 0.004 =
                // 0.39.
                ResidentialDemand += Mathf.Clamp(0.08f - HousingMarket.Instance.VacancyRate, -0.3f, 0.08f) * 2.5f
                    + Mathf.Min(HousingMarket.Instance.Seekers, 60) * 0.004f;
                ResidentialDemand = Mathf.Clamp(ResidentialDemand, -1f, 1f);
            }

            // Policy and law modifiers are applied last and only when a politics system exists,
            // each followed by a clamp back to [-1, 1].
            var politics = Politics.PoliticsSystem.Instance;
            if (politics != null)
            {
                if (politics.IsActive("mietpreisbremse")) ResidentialDemand = Mathf.Clamp(ResidentialDemand - 0.12f, -1f, 1f);
                if (politics.IsActive("wirtschaftsfoerderung"))
                {
                    CommercialDemand = Mathf.Clamp(CommercialDemand + 0.15f, -1f, 1f);
                    IndustrialDemand = Mathf.Clamp(IndustrialDemand + 0.15f, -1f, 1f);
                }

                ResidentialDemand = Mathf.Clamp(ResidentialDemand + Politics.LawSystem.Modifier("nachfrage_wohnen"), -1f, 1f);
                CommercialDemand = Mathf.Clamp(CommercialDemand + Politics.LawSystem.Modifier("nachfrage_gewerbe"), -1f, 1f);
                IndustrialDemand = Mathf.Clamp(IndustrialDemand + Politics.LawSystem.Modifier("nachfrage_industrie"), -1f, 1f);
            }

            // Listeners are notified on every recomputation, whether or not the values changed.
            DemandChanged?.Invoke();
        }

        /// <summary>
        /// Reads one tax rate from the economy; without an economy a rate of 9 is used.
        /// </summary>
        private int Tax(System.Func<CityEconomy, int> pick)
        {
            return economy != null ? pick(economy) : 9;
        }

        /// <summary>
        /// Positive raw demand is multiplied by the tax factor. Negative raw demand is lowered
        /// further by half of the factor's shortfall below 1, so a negative value can only become
        /// more negative. Example: raw −0.2 with factor 0.8 gives −0.2 − 0.2 × 0.5 = −0.3. The
        /// result is clamped to [-1, 1].
        /// </summary>
        private static float Shape(float raw, int taxRate)
        {
            float taxFactor = CityEconomy.TaxFactor(taxRate);
            return Mathf.Clamp(raw > 0f ? raw * taxFactor : raw - (1f - Mathf.Min(taxFactor, 1f)) * 0.5f, -1f, 1f);
        }

        /// <summary>
        /// Makes a weighted random choice among kinds with positive demand. Example: residential
        /// 0.5, commercial 0.2 and industrial −0.3 give a total of 0.7. A roll below 0.5 picks
        /// Wohnen and the rest picks Gewerbe; industry cannot be picked.
        /// </summary>
        private ZoneKind PickKind()
        {
            float r = Mathf.Max(0f, ResidentialDemand), c = Mathf.Max(0f, CommercialDemand), i = Mathf.Max(0f, IndustrialDemand);
            float total = r + c + i;
            if (total < 0.05f) return ZoneKind.Keine;
            float roll = Random.value * total;
            if (roll < r) return ZoneKind.Wohnen;
            if (roll < r + c) return ZoneKind.Gewerbe;
            return ZoneKind.Industrie;
        }

        // ------------------------------------------------------------------
        // Wachsen
        // ------------------------------------------------------------------

        /// <summary>Sucht ein freies Grundstück der gewünschten Art und prüft, ob dort ein passendes Haus entstehen kann.</summary>
        private bool TryGrow(ZoneKind kind)
        {
            candidates.Clear();
            // Only unoccupied front-row cells (Row 0) of the wanted kind can anchor a new lot,
            // because TryFit builds a lot from that cell over rows 0 and up.
            foreach (ZoneCell cell in zoneMap.All)
            {
                if (cell.Row == 0 && cell.Occupant == null && Zones.Kind(cell.Zone) == kind) candidates.Add(cell);
            }
            if (candidates.Count == 0) return false;

            // Up to ten random front cells are tried. A utility shortage or a failed final fit
            // moves on to the next attempt.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                ZoneCell front = candidates[Random.Range(0, candidates.Count)];
                // Die Startgröße ist zufällig gewichtet; passt nichts, wird das Grundstück
                // schrittweise kleiner.
                int startLot = StartLot(front.Zone);
                BuildingDefinition def = null;
                Vector3 center;
                Quaternion rotation;
                // Lot sizes shrink from the random start size toward 1 until a level-1 definition
                // is found that fits. A size-1 candidate is accepted here without TryFit and is
                // only tested by the TryFit further down.
                for (int lotSize = startLot; lotSize >= 1 && def == null; lotSize--)
                {
                    BuildingDefinition candidate = Find(front.Zone, lotSize, 1);
                    if (candidate == null) continue;
                    if (lotSize == 1 || TryFit(candidate, front, out _, out _)) def = candidate;
                }
                if (def == null) return false;

                // The load is estimated as residents plus half the jobs. A shortage sets
                // BlockedByUtilities, so readers can tell why growth stalled.
                if (utilities != null && !utilities.CanSupply(front.Segment, def.residents + def.jobs * 0.5f))
                {
                    BlockedByUtilities = true;
                    continue;
                }
                // This call refills the shared lot list for the chosen definition, and Spawn then
                // occupies those cells. Earlier fits in the size loop may have left other cells in
                // the list.
                if (!TryFit(def, front, out center, out rotation)) continue;
                Spawn(def, center, rotation, front.Segment, lot);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Prüft, ob das Grundstück die Grundfläche des Gebäudes aufnehmen kann.
        /// </summary>
        private bool TryFit(BuildingDefinition def, ZoneCell front, out Vector3 center, out Quaternion rotation)
        {
            // Footprint metres are converted to 8 m cells, with 0.01 subtracted so exact multiples
            // do not round up: 16 m gives ceil(1.99) = 2 cells and 17 m gives ceil(2.115) = 3.
            int width = Mathf.Max(1, Mathf.CeilToInt(def.FootprintMeters.x / 8f - 0.01f));
            int depth = Mathf.Max(1, Mathf.CeilToInt(def.FootprintMeters.y / 8f - 0.01f));

            // Each offset shifts the lot sideways, so the front cell may sit at any position along
            // the width. The first offset wins whose cells all exist, share the zone type, are
            // unoccupied and pass the overlap and rule checks.
            for (int offset = 0; offset < width; offset++)
            {
                lot.Clear();
                bool free = true;
                for (int d = 0; d < width && free; d++)
                {
                    for (int r = 0; r < depth && free; r++)
                    {
                        // Indices run along the road side and rows from the front row 0. A missing
                        // cell, a different zone type or an occupant rejects this offset.
                        ZoneCell c = zoneMap.Get(front.Segment, front.Side, front.Index - offset + d, r);
                        if (c == null || c.Zone != front.Zone || c.Occupant != null) { free = false; break; }
                        lot.Add(c);
                    }
                }
                if (!free) continue;

                Vector3 sum = Vector3.zero, outward = Vector3.zero;
                // The lot centre is the mean of the cell centres, placed on the ground height. The
                // building faces the averaged outward direction of its cells.
                foreach (ZoneCell c in lot) { sum += c.Center; outward += c.Out; }
                center = sum / lot.Count;
                center.y = RoadCurve.Ground(center);
                rotation = Quaternion.LookRotation(outward.normalized);

                // Half-extents are 0.3 m smaller than the footprint on each side, so a building
                // merely touching its neighbours does not count as overlapping. The test box is 6
                // m tall.
                Vector3 half = new Vector3(def.FootprintMeters.x * 0.5f - 0.3f, 3f, def.FootprintMeters.y * 0.5f - 0.3f);
                if (!BuildGrid.IsFree(center, half, rotation, overlapBuffer)) continue;
                if (rules != null && !rules.CheckBuilding(def, center, rotation, out _)) continue;
                return true;
            }

            // The out values are assigned on failure as well, as C# requires for out parameters.
            center = default;
            rotation = Quaternion.identity;
            return false;
        }

        /// <summary>
        /// Creates the building, places it, marks it as grown and ties it to its road segment
        /// before occupying the cells. The cell list is copied because callers pass lists that are
        /// reused. Physics.SyncTransforms makes the new collider visible to the next overlap test
        /// within the same day.
        /// </summary>
        private void Spawn(BuildingDefinition def, Vector3 center, Quaternion rotation, int segment, List<ZoneCell> cells)
        {
            GameObject go = BuildingFactory.Create(def, buildingsRoot, false);
            go.transform.SetPositionAndRotation(center, rotation);

            var placed = go.GetComponent<PlacedBuilding>();
            placed.Grown = true;
            placed.RoadSegmentId = segment;
            zoneMap.Occupy(placed, new List<ZoneCell>(cells));
            Physics.SyncTransforms();

            ConstructionSite.Begin(placed);
        }

        /// <summary>
        /// Set in Awake; if several instances exist, the one that woke last is returned.
        /// </summary>
        public static ZoneGrowth Instance { get; private set; }

        private void Awake() { Instance = this; }

        // ------------------------------------------------------------------
        // Bedürfnisse des Anwohners
        // ------------------------------------------------------------------
        // Vier Stufen von Anforderungen: ein Haus steigt nur auf, wenn alle Anforderungen der
        // darunterliegenden Stufen erfüllt sind. Der Info-Dialog zeigt, was noch fehlt.

        private void RefreshPlaces()
        {
            // Rebuilds at most once per frame unless the cache is flagged dirty, and a new frame
            // always rebuilds. So NeedsOf called for many buildings in one frame shares a single
            // scan.
            if (!placesDirty && placesFrame == Time.frameCount) return;
            placesDirty = false;
            placesFrame = Time.frameCount;
            parks.Clear();
            shops.Clear();
            schools.Clear();
            police.Clear();
            fire.Clear();
            hospitals.Clear();
            homes.Clear();
            highwayNodes.Clear();
            hasHigherEducation = false;

            foreach (PlacedBuilding b in CityStats.Buildings)
            {
                // Only completed buildings with a definition count as places. One building can
                // land in several lists.
                if (b == null || !b.IsComplete || b.Definition == null) continue;
                BuildingDefinition d = b.Definition;
                if (d.category == BuildCategory.Parks || d.kind == BuildingKind.Zoo || d.kind == BuildingKind.Park || d.kind == BuildingKind.Plaza)
                    parks.Add(b);
                if (d.foodDemand > 0) shops.Add(b);
                if (d.studentCapacity > 0) schools.Add(b);
                if (d.Role == BuildingRole.Gymnasium || d.Role == BuildingRole.Universitaet) hasHigherEducation = true;
                if (d.Role == BuildingRole.Polizeiwache) police.Add(b);
                if (d.Role == BuildingRole.Feuerwache) fire.Add(b);
                if ((d.tags & BuildingTag.Gesundheit) != 0) hospitals.Add(b);
                if (d.residents > 0) homes.Add(b);
            }

            // Autobahn-Knoten für den Anschluss der Industrie.
            if (RoadGraph.Instance != null)
            {
                foreach (var segment in RoadGraph.Instance.Segments)
                {
                    // Only one-way highway segments contribute, each adding both of its end nodes.
                    // The industrial check measures distance to these points, not to the road
                    // itself.
                    if (segment.type != null && segment.type.isHighway && segment.type.oneWay)
                    {
                        highwayNodes.Add(RoadGraph.Instance.Node(segment.a).position);
                        highwayNodes.Add(RoadGraph.Instance.Node(segment.b).position);
                    }
                }
            }
        }

        /// <summary>
        /// Compares squared distances to avoid square roots. Destroyed entries are skipped, and an
        /// empty list gives false.
        /// </summary>
        private static bool Near(Vector3 p, List<PlacedBuilding> list, float radius)
        {
            float r2 = radius * radius;
            foreach (PlacedBuilding b in list)
            {
                if (b == null) continue;
                if ((b.transform.position - p).sqrMagnitude <= r2) return true;
            }
            return false;
        }

        /// <summary>
        /// Was ein Haus braucht, um zu wachsen - auch wer hineinzieht, sieht so, ob es sich lohnt.
        /// Die Anforderungen steigen stufenweise.
        /// </summary>
        public List<Need> NeedsOf(PlacedBuilding b)
        {
            // Returns a new list on each call. Each need carries a tier, and CanReach treats every
            // need below the target level as required.
            RefreshPlaces();

            var needs = new List<Need>();
            // Local helper that appends one Need to the list.
            void nn(int level, string name, bool met, string hint) => needs.Add(new Need { Level = level, Name = name, Met = met, Hint = hint });

            // A null building or definition yields an empty list, which CanReach treats as all
            // needs met.
            if (b == null || b.Definition == null) return needs;
            BuildingDefinition d = b.Definition;
            ZoneKind kind = Zones.KindOf(d.category);
            Vector3 p = b.transform.position;
            Citizens.CitizenSystem citizens = Citizens.CitizenSystem.Instance;
            int lotSize = Mathf.Max(1, d.lotSize);

            // Missing systems count as satisfied. Without utilities or telecom the matching needs
            // are met, and an unknown road segment counts as good road. Happiness defaults to 60,
            // and filled jobs default to the definition's job count.
            bool served = utilities == null || utilities.IsServed(b);
            bool powered = utilities == null || utilities.IsPowered(b);
            TelecomSystem telecom = TelecomSystem.Instance;
            bool internet = telecom == null || telecom.HasInternet(b);
            bool mobile = telecom == null || telecom.MobileAt(b) != TelecomSystem.Signal.Keins;
            RoadSegment seg = RoadGraph.Instance != null ? RoadGraph.Instance.Segment(b.RoadSegmentId) : null;
            // A road condition of 0.6 or more counts as good road.
            bool roadOk = seg == null || seg.condition >= 0.6f;
            float happiness = citizens != null && citizens.All.Count > 0 ? citizens.AverageHappiness : 60f;
            int jobsFilled = citizens != null ? citizens.WorkersAt(b) : d.jobs;

            // Jeder Typ bekommt seine eigene Anforderungsliste.
            nn(2, "Gebäude in gutem Zustand (50 %)", b.Condition >= 0.5f, "Reparatur beauftragen (Info-Fenster) oder warten, bis der Eigentümer repariert");

            switch (kind)
            {
                case ZoneKind.Wohnen:
                {
                    // Occupancy and average resident happiness come from the citizen system.
                    // Without that system the building counts as full but happiness stays 0, so
                    // the level-4 happiness need is unmet.
                    int count = citizens != null ? citizens.Occupants(b) : d.residents;
                    float happy = 0f;
                    var list = citizens != null ? citizens.ResidentsOf(b) : null;
                    if (list != null && list.Count > 0)
                    {
                        foreach (var r in list) happy += r.Happiness;
                        happy /= list.Count;
                    }

                    nn(1, "Wasser & Abwasser", served, "Straße mit Wasserleitung und Wasserturm/Wasserwerk");
                    nn(1, "Strom", powered, "Kraftwerk am Straßennetz oder Umspannwerk mit Leitung zu einem Kraftwerk");
                    // Example: with 20 planned residents, at least 15 must live there. Buildings
                    // without residents pass.
                    nn(1, "Gut bewohnt (75 %)", d.residents == 0 || count >= d.residents * 0.75f, "Die Stadt muss attraktiv sein, damit Leute zuziehen");

                    // Level-2 needs become required from level 3, level-3 needs from level 4 and
                    // level-4 needs from level 5.
                    nn(2, "Einkaufen in der Nähe", Near(p, shops, 350f), "Laden oder Gewerbe im Umkreis von 350 m");
                    nn(2, "Park in der Nähe", Near(p, parks, 250f), "Park oder Platz im Umkreis von 250 m");

                    nn(3, "Schule erreichbar", Near(p, schools, 900f), "Kita oder Schule im Umkreis von 900 m");
                    nn(3, "Polizei in der Nähe", Near(p, police, 700f), "Polizeiwache im Umkreis von 700 m");
                    nn(3, "Internet & Handynetz", internet && mobile, "Glasfaserknoten im Straßennetz und Funkmast im Umkreis von 900 m");

                    nn(4, "Krankenhaus erreichbar", Near(p, hospitals, 1500f), "Krankenhaus im Umkreis von 1,5 km");
                    nn(4, "Zufriedene Bewohner (65 %)", happy >= 65f, "Sorgen der Bewohner lösen (Klick auf die Bewohner)");
                    break;
                }
                case ZoneKind.Gewerbe:
                {
                    // Customers are the occupants of cached homes within 450 m. Without a citizen
                    // system nearby stays 0, so the customer need is unmet.
                    int nearby = 0;
                    if (citizens != null)
                        foreach (var h in homes)
                            if ((h.transform.position - p).sqrMagnitude < 450f * 450f) nearby += citizens.Occupants(h);

                    nn(1, "Wasser & Abwasser", served, "Straße mit Wasserleitung");
                    nn(1, "Strom", powered, "Kraftwerk oder Umspannwerk im Straßennetz");
                    nn(1, "Personal (70 %)", d.jobs == 0 || jobsFilled >= d.jobs * 0.7f, "Mehr Wohngebiete in der Nähe");

                    // Kleine Läden brauchen nur Nachbarn; größere Betriebe mehr Kundschaft in der Umgebung.
                    nn(2, "Kundschaft in der Nähe", nearby >= 30 * lotSize * lotSize, $"Mindestens {30 * lotSize * lotSize} Einwohner im Umkreis von 450 m");
                    // The goods need appears only for buildings with food demand, which
                    // RefreshPlaces also lists as shops.
                    if (d.foodDemand > 0)
                        nn(2, "Waren im Lager", b.GoodsStock > 0, "Bauernhöfe oder Autobahnanschluss für Lieferungen");

                    nn(3, "Polizei in der Nähe", Near(p, police, 700f), "Polizeiwache im Umkreis von 700 m");
                    nn(3, "Gute Straße", roadOk, "Straßen instand halten (Straßenmeisterei)");
                    nn(3, "Glasfaser", internet, "Glasfaserknoten im Straßennetz (Kapazität reicht?)");

                    nn(4, "Kaufkraft (Stadt 60 % zufrieden)", happiness >= 60f, "Zufriedene Bürger geben mehr aus");
                    nn(4, "Fachkräfte", hasHigherEducation, "Gymnasium oder Universität in der Stadt");
                    break;
                }
                case ZoneKind.Industrie:
                {
                    // Highway access uses straight-line distance to the cached one-way highway
                    // nodes. The freight and harbour systems are asked as alternatives.
                    bool highway = false;
                    foreach (Vector3 node in highwayNodes)
                        if (Vector3.Distance(node, p) < 1500f) { highway = true; break; }

                    nn(1, "Wasser & Abwasser", served, "Straße mit Wasserleitung");
                    nn(1, "Strom", powered, "Kraftwerk oder Umspannwerk im Straßennetz");
                    nn(1, "Personal (70 %)", d.jobs == 0 || jobsFilled >= d.jobs * 0.7f, "Mehr Wohngebiete in der Nähe");

                    nn(2, "Autobahn, Güterbahnhof oder Hafen", highway || Traffic.FreightSystem.Serves(p) || Traffic.HarborSystem.Serves(p), "Autobahnanschluss oder Güterbahnhof im Umkreis von 1,5 km, Containerhafen im Umkreis von 2 km");
                    nn(2, "Feuerwehr in der Nähe", Near(p, fire, 900f), "Feuerwache im Umkreis von 900 m");
                    nn(3, "Polizei in der Nähe", Near(p, police, 700f), "Polizeiwache im Umkreis von 700 m");
                    nn(3, "Gute Straße", roadOk, "Straßen instand halten (Straßenmeisterei)");
                    nn(3, "Glasfaser", internet, "Glasfaserknoten im Straßennetz (Kapazität reicht?)");

                    nn(4, "Fachkräfte", hasHigherEducation, "Gymnasium oder Universität in der Stadt");
                    nn(4, "Krankenhaus erreichbar", Near(p, hospitals, 1500f), "Krankenhaus im Umkreis von 1,5 km");
                    break;
                }
            }

            return needs;
        }

        /// <summary>Kann das Haus ein Level weitermachen?</summary>
        public bool CanReach(PlacedBuilding b, int nextLevel)
        {
            // Every need listed below nextLevel must be met. For nextLevel 3, all level-1 and
            // level-2 needs count while level-3 and level-4 needs are ignored. For nextLevel 1
            // nothing is checked, so the result is true.
            foreach (Need n in NeedsOf(b))
                if (n.Level < nextLevel && !n.Met) return false;
            return true;
        }

        /// <summary>
        /// One requirement used by CanReach and returned to callers of NeedsOf. Level is its tier,
        /// Met its current state and Hint the advice text.
        /// </summary>
        public struct Need
        {
            public string Name;
            public string Hint;
            public int Level;
            public bool Met;
        }

        /// <summary>Grundstücksbreite je Stufe: ab Level 3 zwei, ab Level 5 drei Zellen.</summary>
        private static int LotFor(int level) { return level >= 5 ? 3 : level >= 3 ? 2 : 1; }

        /// <summary>
        /// Gewichtung der Grundstücksgröße beim ersten Bau: je dichter die Zone, desto größer.
        /// Industrie baut eher groß - sie braucht die Fläche für die Halle.
        /// </summary>
        private static int StartLot(ZoneType zone)
        {
            // One random roll is mapped through cumulative thresholds. Light density gives 1 cell
            // at 70 %, 2 at 25 % and 3 at 5 %. Medium gives 35/50/15 % and strong gives 15/45/40
            // %. Industry ignores density and uses 30/40/30 %.
            float r = Random.value;
            if (Zones.Kind(zone) == ZoneKind.Industrie) return r < 0.3f ? 1 : r < 0.7f ? 2 : 3;
            switch (Zones.DensityOf(zone))
            {
                case Density.Stark: return r < 0.15f ? 1 : r < 0.6f ? 2 : 3;
                case Density.Mittel: return r < 0.35f ? 1 : r < 0.85f ? 2 : 3;
                default: return r < 0.7f ? 1 : r < 0.95f ? 2 : 3;
            }
        }

        /// <summary>Sucht ein passendes Gebäude, nötigenfalls in weniger dichter Umgebung.</summary>
        private BuildingDefinition Find(ZoneType zone, int lot, int level)
        {
            ZoneKind kind = Zones.Kind(zone);
            // Searches from the zone's own density down to Leicht, relying on the order of the
            // Density enum. It returns a random match from the first density that has any, or null
            // if none matches at any density.
            for (Density density = Zones.DensityOf(zone); density >= Density.Leicht; density--)
            {
                matches.Clear();
                foreach (BuildingDefinition d in catalog)
                {
                    // A definition must match lot size, level and density exactly, belong to the
                    // zone's kind and be unlocked.
                    if (d == null || d.lotSize != lot || d.level != level || d.density != density) continue;
                    if (Zones.KindOf(d.category) != kind) continue;
                    if (!CityStats.IsUnlocked(d)) continue;
                    matches.Add(d);
                }
                if (matches.Count > 0) return matches[Random.Range(0, matches.Count)];
            }
            return null;
        }

        /// <summary>
        /// Gute Gebäude wachsen stufenweise (Level 1-5): vom Dorfhaus über Reihenhaus, Mietshaus
        /// bis zum Hochhaus und Wolkenkratzer.
        /// Sind die Anforderungen erfüllt und gibt es Nachfrage, steigt der Fortschritt; danach
        /// folgt die nächste Stufe. Zu schmale Gebäude versuchen gelegentlich, auf ein breiteres
        /// Grundstück zu wachsen.
        /// </summary>
        private void UpdateLevels()
        {
            // The place caches are refreshed once up front, because CanReach calls NeedsOf for
            // every building in the pass.
            RefreshPlaces();
            int changed = 0;
            // Die am weitesten gewachsenen Gebäude kommen zuerst an die Reihe.
            var order = new List<PlacedBuilding>();
            // Only complete grown buildings that own zone cells and have a positive lot size take
            // part.
            foreach (PlacedBuilding b in CityStats.Buildings)
                if (b != null && b.Grown && b.IsComplete && b.Definition != null && b.Definition.lotSize > 0 && b.ZoneCells.Count > 0)
                    order.Add(b);
            // The highest Growth goes first, so the most advanced buildings are served before the
            // daily change cap is reached.
            order.Sort((x, y) => y.Growth.CompareTo(x.Growth));

            foreach (PlacedBuilding b in order)
            {
                // Buildings deactivated or replaced earlier in this pass are skipped, because
                // Replace deactivates old buildings before destroying them.
                if (b == null || !b.gameObject.activeInHierarchy || b.ZoneCells.Count == 0) continue;
                BuildingDefinition def = b.Definition;
                ZoneType zone = b.ZoneCells[0].Zone;
                // Buildings on cells without a zone do not grow.
                if (zone == ZoneType.Keine) continue;

                // Growth needs a level below MaxLevel, every need below the next level met, and
                // demand for the zone's kind above −0.2.
                bool canGrow = def.level < MaxLevel && CanReach(b, def.level + 1) && Demand(Zones.Kind(zone)) > -0.2f;
                // Adding 1/7 per day reaches 1 after seven qualifying days. A building that cannot
                // grow and also fails its current level's needs loses 0.1 per day instead. A
                // level-1 building never loses progress, since CanReach for level 1 checks
                // nothing.
                if (canGrow) b.Growth += 0.14285715f;        // 7 Tage Arbeit bis zur nächsten Stufe
                else if (!CanReach(b, def.level)) b.Growth -= 0.1f;
                // Marks buildings narrower than the lot their level calls for, such as a level-3
                // building still on one cell.
                bool lotGrows = def.lotSize < LotFor(def.level);

                // Progress is updated for every building, but after maxNewPerDay + 2 swaps (5 with
                // the default of 3) no further level-ups or enlargements happen that day.
                if (changed >= maxNewPerDay + 2) continue;
                // A building with full progress levels up. Otherwise a building that is too narrow
                // tries, with a 20 % chance per day, to enlarge at its current level.
                if (b.Growth >= 1f && canGrow)
                {
                    if (LevelUp(b, def.level + 1)) changed++;
                }
                else if (lotGrows && Random.value < 0.2f && TryEnlarge(b, def.level)) { changed++; }
            }
        }

        /// <summary>
        /// Der Vermieter muss einer Aufstockung zustimmen; Gebäude ohne Bewohner brauchen
        /// keine Zustimmung.
        /// </summary>
        private static bool LandlordAllows(global::QuaveLor.Building.PlacedBuilding b, BuildingDefinition next)
        {
            // Buildings without residents, or any building when no landlord system exists, need no
            // approval. Otherwise ConsumeApproval is tried first, and ApproveUpgrade is called
            // only if it returns false.
            var landlord = Citizens.LandlordSystem.Instance;
            if (landlord == null || b.Definition == null || b.Definition.residents <= 0) return true;
            return landlord.ConsumeApproval(b) || landlord.ApproveUpgrade(b, next);
        }

        private bool LevelUp(PlacedBuilding b, int level)
        {
            ZoneType zone = b.ZoneCells[0].Zone;
            int targetLot = LotFor(level);
            // When the new level needs a wider lot, enlarging is tried first. If that fails, the
            // building tries to level up on its current lot size instead.
            if (targetLot > b.Definition.lotSize)
            {
                // Breit genug werden: angrenzende Grundstücke derselben Zone mitnehmen.
                if (TryEnlarge(b, level)) return true;
            }
            // The current lot size is searched at the new level. Finding nothing, or the same
            // definition, means no level-up.
            BuildingDefinition next = Find(zone, b.Definition.lotSize, level);
            if (next == null || next == b.Definition) return false;
            // Landlord approval is checked before utilities. Utilities are asked only for the
            // difference between the new estimate (residents plus half the jobs) and the
            // building's current Demand.
            if (!LandlordAllows(b, next)) return false;
            // Größer heißt mehr Bedarf: das Netz muss mitwachsen.
            if (utilities != null && !utilities.CanSupply(b.RoadSegmentId, next.residents + next.jobs * 0.5f - b.Demand)) return false;
            var old = new List<PlacedBuilding> { b };
            // The building is replaced in place with the same position and rotation. A copy of its
            // cell list is passed, because the old building is released from the zone map before
            // the new one occupies the cells.
            Replace(old, next, b.transform.position, b.transform.rotation, new List<ZoneCell>(b.ZoneCells));
            return true;
        }

        /// <summary>
        /// Das Gebäude wächst auf ein breiteres Grundstück: kleinere gewachsene Nachbarn auf den
        /// benötigten Zellen werden abgerissen und das neue Gebäude entsteht darauf.
        /// Findet sich kein passendes Gebäude oder kein Platz, bleibt alles beim Alten.
        /// </summary>
        private bool TryEnlarge(PlacedBuilding b, int level)
        {
            // The target width comes from LotFor, so levels 3 and 4 ask for 2 cells and level 5
            // for 3.
            int lot = LotFor(level);
            ZoneType zone = b.ZoneCells[0].Zone;
            BuildingDefinition next = Find(zone, lot, level) ?? Find(zone, lot, Mathf.Min(level, MaxLevel));
            if (next == null) return false;

            int segment = b.ZoneCells[0].Segment, side = b.ZoneCells[0].Side;
            // min and max are the outermost cell indices the building covers along the road. A
            // building wider than the target lot, or a target above 4 cells, cannot enlarge. Every
            // window start from max − lot + 1 to min keeps the old cells inside: cells 4–5 with a
            // 3-cell lot give starts 3 and 4.
            int min = int.MaxValue, max = int.MinValue;
            foreach (ZoneCell c in b.ZoneCells)
            {
                min = Mathf.Min(min, c.Index);
                max = Mathf.Max(max, c.Index);
            }
            // Das bisherige Gebäude muss in die neue Breite passen.
            if (max - min + 1 > lot || lot > 4) return false;

            // Alle Startpositionen durchprobieren, die das bisherige Gebäude enthalten.
            for (int start = max - lot + 1; start <= min; start++)
            {
                // Each window is a square of lot × lot cells, and every cell must exist and carry
                // the same zone type.
                var cells = new List<ZoneCell>();
                var old = new List<PlacedBuilding> { b };
                bool free = true;
                for (int index = start; index < start + lot && free; index++)
                {
                    for (int row = 0; row < lot && free; row++)
                    {
                        ZoneCell c = zoneMap.Get(segment, side, index, row);
                        if (c == null || c.Zone != zone) { free = false; break; }
                        // Another occupant is taken in only if it is grown, has a lot smaller than
                        // the new one and lies entirely inside this window. It is then demolished
                        // along with the building.
                        if (c.Occupant != null && c.Occupant != b)
                        {
                            PlacedBuilding o = c.Occupant;
                            if (!o.Grown || o.Definition == null || o.Definition.lotSize <= 0 || o.Definition.lotSize >= lot)
                            { free = false; break; }
                            foreach (ZoneCell oc in o.ZoneCells)
                            {
                                if (oc.Segment != segment || oc.Side != side ||
                                    oc.Index < start || oc.Index >= start + lot || oc.Row >= lot)
                                { free = false; break; }
                            }
                            // old lists each absorbed neighbour once, even when it covers several
                            // cells.
                            if (free && !old.Contains(o)) old.Add(o);
                        }
                        cells.Add(c);
                    }
                }
                if (!free) continue;

                Vector3 sum = Vector3.zero, outward = Vector3.zero;
                foreach (ZoneCell c in cells) { sum += c.Center; outward += c.Out; }
                Vector3 center = sum / cells.Count;
                center.y = RoadCurve.Ground(center);
                Quaternion rotation = Quaternion.LookRotation(outward.normalized);
                // The old buildings are hidden and transforms are synced, so the overlap test
                // ignores their colliders. They are shown again whatever the result.
                foreach (PlacedBuilding o in old) o.gameObject.SetActive(false);
                Physics.SyncTransforms();
                Vector3 half = new Vector3(next.FootprintMeters.x * 0.5f - 0.3f, 3f, next.FootprintMeters.y * 0.5f - 0.3f);
                bool fits = BuildGrid.IsFree(center, half, rotation, overlapBuffer)
                    && (rules == null || rules.CheckBuilding(next, center, rotation, out _));
                foreach (PlacedBuilding o in old) o.gameObject.SetActive(true);
                Physics.SyncTransforms();
                if (!fits) continue;
                // Once a window fits, a utility shortage or a refused approval ends the attempt
                // without trying other windows. The load passed is the new building's estimate
                // minus only b's current Demand.
                if (utilities != null && !utilities.CanSupply(segment, next.residents + next.jobs * 0.5f - b.Demand))
                    return false;
                if (!LandlordAllows(b, next)) return false;
                Replace(old, next, center, rotation, cells);
                return true;
            }
            return false;
        }

        private void Replace(List<PlacedBuilding> old, BuildingDefinition next, Vector3 pos, Quaternion rot, List<ZoneCell> cells)
        {
            int moveIn = 0;
            // The road segment is read from the first old building before any of them is
            // destroyed, and the new building inherits it.
            int segment = old[0].RoadSegmentId;
            CitizenSystem citizens = CitizenSystem.Instance;
            foreach (PlacedBuilding b in old)
            {
                // Occupants are summed from the citizen system, or from each building's own
                // counter (never below 0) when there is no citizen system.
                moveIn += citizens != null ? citizens.Occupants(b) : Mathf.Max(0, b.Occupants);
                zoneMap.Release(b);
                // Deactivating first removes the building right away, because Unity's Destroy only
                // takes effect later in the frame. UpdateLevels relies on this to skip replaced
                // buildings.
                b.gameObject.SetActive(false);
                Destroy(b.gameObject);
            }

            Spawn(next, pos, rot, segment, cells);
            // The new building is read back from the first cell's Occupant after Spawn. If none is
            // found, the carry-over calls and the occupant count are skipped.
            PlacedBuilding nb = cells.Count > 0 ? cells[0].Occupant : null;
            if (nb != null)
                foreach (PlacedBuilding b in old)
                {
                    // LandlordSystem.CarryOver and MayorLife.BuildingReplaced are called for each
                    // old building with the new one, when those systems exist.
                    Citizens.LandlordSystem.Instance?.CarryOver(b, nb);
                    Player.MayorLife.Instance?.BuildingReplaced(b, nb);
                }

            // Moved residents are capped at the new capacity: 12 + 8 = 20 movers into a building
            // for 16 leaves 16.
            if (nb != null) nb.Occupants = Mathf.Min(moveIn, next.residents);
        }
    }
}
