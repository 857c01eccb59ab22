using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Roads;
using QuaveLor.Core;
using QuaveLor.Traffic;
using QuaveLor.World;
using QuaveLor.Politics;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuaveLor.Utilities
{
    /// <summary>
    /// Leitungsnetze für Wasser und Strom. Die Straße ist die Leitung: alles, was
    /// auf demselben Straßennetz zusammenhängt, teilt sich Versorgung und Kapazität.
    /// </summary>
    public class UtilityNetwork : MonoBehaviour
    {
        [SerializeField] private RoadGraph graph;
        [SerializeField] private float connectionRange = 60f;
        [SerializeField] private Material waterLine;
        [SerializeField] private Material sewageLine;
        [SerializeField] private Material missingLine;
        [SerializeField] private Material powerLine;
        GameObject overlay;
        bool showLines;

        /// <summary>Leistung, die ein Umspannwerk aus dem Verbund in sein Straßennetz holen kann</summary>
        [Tooltip("Leistung, die ein Umspannwerk aus dem Verbund in sein Straßennetz holen kann")]
        [SerializeField] private float substationCapacity = 4000f;

        public bool ShowLines
        {
            get => showLines;
            set
            {
                showLines = value;
                if (!value && overlay) overlay.SetActive(false);
                if (value) BuildOverlay();
            }
        }

        /// <summary>Gebäude mit ausreichender Wasser- und Abwasserversorgung</summary>
        public int ServedBuildings { get; private set; }
        public int TotalBuildings { get; private set; }
        public float WaterProduction { get; private set; }
        public float WaterDemand { get; private set; }
        public float SewageCapacity { get; private set; }
        public float SewageDemand { get; private set; }
        public float PowerProduction { get; private set; }
        /// <summary>Nennleistung aller fertigen Kraftwerke (MW)</summary>
        public float PowerCapacity { get; private set; }
        public float PowerDemand { get; private set; }
        public int PoweredBuildings { get; private set; }
        public int PowerConsumers { get; private set; }
        /// <summary>Anteil des Abwassers, der ein Klärwerk erreicht – der Rest fließt ungeklärt in die Flüsse</summary>
        public float TreatedShare { get; private set; } = 1f;
        public float UntreatedSewage { get; private set; }
        public int PollutingOutlets => pollution.Count;
        /// <summary>Gespeicherte Energie in MWh, alle Speicher zusammen</summary>
        public float StoredEnergy { get; private set; }
        /// <summary>Nutzbare Speicherkapazität in MWh</summary>
        public float StorageCapacity { get; private set; }
        /// <summary>Positiv: wird gerade geladen, negativ: wird entladen</summary>
        public float StorageFlow { get; private set; }
        /// <summary>Strombedarf des Bahnbetriebs (MW)</summary>
        public float TransitPowerDemand { get; private set; }
        public event Action Changed;

        public static bool IsStorage(BuildingDefinition def)
        {
            return def != null && (def.Role == BuildingRole.Batteriespeicher || def.Role == BuildingRole.Pumpspeicherwerk);
        }

        /// <summary>Wie viele Stunden Volllast ein Speicher speichern kann</summary>
        public static float StorageHours(BuildingDefinition def)
        {
            return def != null && def.Role == BuildingRole.Pumpspeicherwerk ? 8f : 4f;
        }

        /// <summary>Speicherinhalt, mit dem ein Speicher voll geladen ist (MWh)</summary>
        public static float StorageSize(BuildingDefinition def) => def.capacity * StorageHours(def);

        /// <summary>Ladestand eines Speichers in MWh</summary>
        public float ChargeOf(PlacedBuilding b)
        {
            return b != null && charge.TryGetValue(b, out var v) ? v : 0f;
        }

        /// <summary>MW, die der Speicher gerade aufnimmt (+) oder abgibt (-)</summary>
        public float FlowOf(PlacedBuilding b)
        {
            return b != null && flow.TryGetValue(b, out var v) ? v : 0f;
        }

        /// <summary>Verfügbarer Anteil der Kapazität einer Bahnlinie an diesem Tick</summary>
        public float LinePowerRatio(TransitLine line)
        {
            return line != null && lineGrid.TryGetValue(line, out var g) ? g.PowerRatio : 1f;
        }

        // strecke → das Stromnetz, das ihre Kapazität bereitstellt
        readonly Dictionary<TransitLine, Grid> lineGrid = new Dictionary<TransitLine, Grid>();
        double lastStorageDay = -1;

        // jeder zusammenhängende Straßenabschnitt ist ein eigenes Wasser-/Strom-Netz
        readonly Dictionary<int, int> nodeComponent = new Dictionary<int, int>();
        readonly Dictionary<int, Grid> grids = new Dictionary<int, Grid>();
        readonly List<float> arcTable = new List<float>();
        bool dirty = true;
        // Set when CanSupply recalculated early; LateUpdate still owes plumes, overlay and Changed.
        bool recalculated;

        public class Grid
        {
            public float WaterProduction, WaterDemand, SewageCapacity, SewageDemand, PowerProduction, PowerDemand;
            /// <summary>Energie aus dem Verbund, die ein Umspannwerk einspeisen kann (MW)</summary>
            public float SubstationCapacity;
            /// <summary>Verfügbarer Anteil des Strombedarfs; 1 = vollständig versorgt</summary>
            public float PowerRatio;
            /// <summary>Wie viel Leistung dem Netz gerade noch zusätzlich entnommen werden kann (MW)</summary>
            public float PowerHeadroom;
            public bool WaterOk => WaterProduction >= WaterDemand && WaterProduction > 0;
            public bool SewageOk => SewageCapacity >= SewageDemand && SewageCapacity > 0;
            public bool PowerOk => PowerRatio >= 0.999f;
            // Kapazität der Klärwerke – nur dieser Teil des Abwassers wird geklärt
            public float TreatmentCapacity;
        }

        [Serializable]
        public class StorageState
        {
            public Vector3 position;
            public float charge;
        }

        readonly Dictionary<PlacedBuilding, float> powerRatioOf = new Dictionary<PlacedBuilding, float>();

        readonly Dictionary<PlacedBuilding, float> pollution = new Dictionary<PlacedBuilding, float>();
        readonly Dictionary<PlacedBuilding, float> charge = new Dictionary<PlacedBuilding, float>();
        readonly Dictionary<PlacedBuilding, float> flow = new Dictionary<PlacedBuilding, float>();

        // --- Schmutzfahnen an den Einleitern ---
        // Ungeklärtes Abwasser fließt in Gräben und Bäche. Wo kein Wasser in der Nähe
        // ist, entsteht keine Fahne.
        readonly Dictionary<PlacedBuilding, Transform> plumes = new Dictionary<PlacedBuilding, Transform>();
        Material plumeMaterial;

        void OnEnable()
        {
            if (graph) graph.Changed += MarkDirty;
            CityStats.Changed += MarkDirty;
        }

        void Start()
        {
            if (PowerGrid.Instance) PowerGrid.Instance.Changed += MarkDirty;
        }

        void OnDisable()
        {
            if (graph) graph.Changed -= MarkDirty;
            CityStats.Changed -= MarkDirty;
            if (PowerGrid.Instance) PowerGrid.Instance.Changed -= MarkDirty;
        }

        void MarkDirty() => dirty = true;

        /// <summary>Sonne und Wind ändern die Erzeugung ständig – sanft mit der Taktung mitziehen</summary>
        bool hasVariablePower;
        float nextPowerCheck;

        void LateUpdate()
        {
            // Weather-dependent output and storage charge change without any event, so a
            // recalculation is forced every 4 real seconds.
            if ((hasVariablePower || charge.Count > 0) && Time.unscaledTime >= nextPowerCheck)
            {
                nextPowerCheck = Time.unscaledTime + 4f;
                dirty = true;
            }
            // Storage is integrated every frame, before the dirty check, so charge keeps moving
            // between recalculations.
            IntegrateStorage();
            if (!dirty && !recalculated) return;
            if (dirty) { dirty = false; Recalculate(); }
            recalculated = false;
            UpdatePlumes();
            if (showLines) BuildOverlay();
            Changed?.Invoke();
        }

        /// <summary>Das Netz, das an einem Straßensegment hängt</summary>
        public Grid GridOfSegment(int segmentId)
        {
            var seg = graph ? graph.Segment(segmentId) : null;
            if (seg == null || !nodeComponent.TryGetValue(seg.a, out int comp)) return null;
            return grids.TryGetValue(comp, out var g) ? g : null;
        }

        /// <summary>
        /// Passen die zusätzlichen Verbraucher noch in das Netz an diesem Straßensegment?
        /// </summary>
        public bool CanSupply(int segmentId, float extraDemand)
        {
            // Recalculates on demand so a placement check never reads a stale network.
            if (dirty) { dirty = false; recalculated = true; Recalculate(); }
            var g = GridOfSegment(segmentId);
            if (g == null) return false;
            return g.WaterProduction - g.WaterDemand >= extraDemand
                && g.SewageCapacity  - g.SewageDemand >= extraDemand
                && g.PowerOk && g.PowerHeadroom >= extraDemand;
        }

        /// <summary>Versorgt das Netz dieses Gebäude?</summary>
        public bool IsServed(PlacedBuilding b)
        {
            var g = GridOfSegment(SegmentOf(b));
            return g != null && g.WaterOk && g.SewageOk;
        }

        /// <summary>
        /// Hat das Gebäude Strom? Reicht die Leistung des Netzes nicht, bleibt ein
        /// entsprechender Anteil der Gebäude dunkel – täglich wechselnd, damit
        /// nicht immer dieselben Häuser betroffen sind.
        /// </summary>
        public bool IsPowered(PlacedBuilding b)
        {
            if (b == null || b.Definition == null) return false;
            if (PowerDemandOf(b) <= 0f) return true;
            // A building not seen in the last recalculation has no ratio and counts as unpowered.
            if (!powerRatioOf.TryGetValue(b, out float ratio)) return false;
            if (ratio >= 0.999f) return true;
            int day = GameClock.Instance ? GameClock.Instance.Day : 0;
            // Die Auswahl verschiebt sich mit jedem Tag
            return Mathf.Abs((b.GetHashCode() * 73856093 ^ day * 19349663) % 1000) / 1000f < ratio;
        }

        public static float PowerDemandOf(PlacedBuilding b)
        {
            var def = b.Definition;
            if (def == null || def.powerProduction > 0       // erzeugt selbst
                || def.Role == BuildingRole.Umspannwerk
                || def.kind == BuildingKind.Road
                || IsStorage(def))
                return 0f;
            // Ein Rechenzentrum verbraucht ein Vielfaches eines Wohnblocks
            if (def.Role == BuildingRole.Rechenzentrum) return 1500f;
            return (def.residents > 0 && b.Occupants >= 0 ? b.Occupants : def.residents)
                 + def.jobs * (def.category == BuildCategory.Industrie ? 1.2f : 0.5f);
        }

        // --- Wetter-abhängige Erzeugung ---
        //
        // Windräder drehen mit dem Wind, Solarparks liefern nur am Tag und bei Sonne.
        // Gespeichert wird der Maximalwert; die jeweilige Leistung ergibt sich aus dem
        // Wetter im Netzabgleich.

        /// <summary>Tatsächliche Einspeiseleistung dieses Anlagentyps beim aktuellen Wetter (MW)</summary>
        public static float CurrentOutput(BuildingDefinition def)
        {
            if (def == null || def.powerProduction <= 0) return 0f;
            var w = WeatherSystem.Instance;
            switch (def.Role)
            {
                case BuildingRole.Windkraftanlage:
                    return def.powerProduction * Mathf.Lerp(0.15f, 1f, w ? w.Wind : 0.4f)
                                              * Core.ResearchSystem.Factor("erneuerbare");
                case BuildingRole.Solarpark:
                    float day = 1f - DayNightCycle.Night;          // nachts keine Kilowatt
                    float sun = w
                        ? Mathf.Lerp(1f, 0.25f, w.Cloud) * (1f - w.Snow * 0.7f)
                        : 1f;
                    return def.powerProduction * day * sun * Core.ResearchSystem.Factor("erneuerbare");
                default:
                    return def.powerProduction;
            }
        }

        // --- Umweltwirkung des ungeklärten Abwassers ---

        /// <summary>Reichweite der Verschmutzung um eine Einleitstelle</summary>
        const float Radius = 700f;

        /// <summary>
        /// Belastung der Umwelt an einem Ort (0–1): die Summe der ungeklärten Einleitstellen
        /// in der Nähe.
        /// </summary>
        public float PollutionAt(Vector3 p) => RawPollutionAt(p) * LawSystem.Factor("verschmutzung");

        float RawPollutionAt(Vector3 p)
        {
            float sum = 0f;
            foreach (var kv in pollution)
            {
                if (kv.Key == null) continue;
                float d = Vector3.Distance(p, kv.Key.transform.position);
                if (d > Radius) continue;
                // Each outlet adds its load scaled by 1/500 and fading linearly to zero at the
                // radius; the sum is capped at 1.
                sum += kv.Value / 500f * (1f - d / Radius);
            }
            return Mathf.Clamp01(sum);
        }

        /// <summary>Wie viel ungeklärtes Abwasser dieses Einleitbauwerk einleitet (0 = geklärt)</summary>
        public float PollutionOf(PlacedBuilding outlet)
        {
            return outlet != null && pollution.TryGetValue(outlet, out float v) ? v : 0f;
        }

        int SegmentOf(PlacedBuilding b)
        {
            if (graph == null) return -1;
            if (b.RoadSegmentId >= 0 && graph.Segment(b.RoadSegmentId) != null)
                return b.RoadSegmentId;
            int found = graph.FindSegment(b.transform.position, connectionRange, out _, out _);
            // The found segment, or -1, is kept on the building so later calls skip the search
            // while the segment exists.
            b.RoadSegmentId = found;     // Ergebnis am Gebäude merken
            return found;
        }

        void Recalculate()
        {
            nodeComponent.Clear();
            grids.Clear();
            if (graph == null) return;

            foreach (var kv in graph.Components()) nodeComponent[kv.Key] = kv.Value;

            int served = 0, total = 0;
            float wp = 0, wd = 0, sc = 0, sd = 0;
            var consumers = new List<(PlacedBuilding b, Grid g)>();
            var treatments = new Dictionary<Grid, List<PlacedBuilding>>();
            var storages = new Dictionary<Grid, List<PlacedBuilding>>();
            float capacity = 0f;
            hasVariablePower = false;

            foreach (var b in CityStats.Buildings)
            {
                if (b == null || b.Definition == null) continue;
                if (b.Definition.kind == BuildingKind.Road) continue;

                var seg = graph.Segment(SegmentOf(b));
                if (seg == null || !nodeComponent.TryGetValue(seg.a, out int comp))
                {
                    // Buildings with demand but no reachable road still count in the total, so
                    // they lower the served share.
                    if (b.Demand > 0) total++;   // braucht Versorgung, ist aber nicht erreichbar
                    continue;
                }
                if (!grids.TryGetValue(comp, out var g)) grids[comp] = g = new Grid();

                var def = b.Definition;

                // Nur fertige Anlagen speisen; der Bedarf zählt vom ersten Tag an
                if (b.IsComplete)
                {
                    g.WaterProduction += def.waterProduction;
                    float treat = Core.ResearchSystem.Factor("klaertechnik");
                    g.SewageCapacity  += def.sewageCapacity * treat;
                    if (def.Role == BuildingRole.Klaerwerk)
                        g.TreatmentCapacity += def.sewageCapacity * treat;
                    else if (def.sewageCapacity > 0)
                    {
                        if (!treatments.TryGetValue(g, out var list))
                            treatments[g] = list = new List<PlacedBuilding>();
                        list.Add(b);
                    }
                    if (def.powerProduction > 0)
                    {
                        g.PowerProduction += CurrentOutput(def);
                        capacity += def.powerProduction;
                        if (def.Role == BuildingRole.Windkraftanlage || def.Role == BuildingRole.Solarpark)
                            hasVariablePower = true;
                    }
                    if (def.Role == BuildingRole.Umspannwerk)
                        // Ohne eigene Angabe gilt die Standardkapazität
                        g.SubstationCapacity += def.capacity > 0 ? def.capacity : substationCapacity;
                    if (IsStorage(def))
                    {
                        if (!storages.TryGetValue(g, out var list))
                            storages[g] = list = new List<PlacedBuilding>();
                        list.Add(b);
                        // Noch nie erfasst: halb geladen, damit nicht sofort alles gibt
                        if (!charge.ContainsKey(b)) charge[b] = StorageSize(def) * 0.5f;
                    }
                }
                g.WaterDemand  += b.Demand;
                g.SewageDemand += b.Demand;         // vereinfacht: gleicher Faktor wie Wasser
                g.PowerDemand  += PowerDemandOf(b);

                consumers.Add((b, g));
            }

            // Transit demand is added per network before storage sees the surplus or shortfall.
            AddTransitDemand();
            // Order matters: storage changes production and demand before power is balanced, and
            // transit demand must already be added.
            BalanceStorage(storages);
            BalancePower();
            BalanceSewage(treatments);
            // Den Versorgungsanteil je Gebäude erst merken …
            powerRatioOf.Clear();
            int done = 0, wanted = 0;
            // All ratios are stored first because IsPowered below reads them.
            foreach (var (b, g) in consumers) powerRatioOf[b] = g.PowerRatio;
            // … und dann zählen: nur Gebäude mit Strombedarf zählen als Verbraucher
            foreach (var (b, g) in consumers)
            {
                if (PowerDemandOf(b) > 0) { wanted++; if (IsPowered(b)) done++; }
                if (b.Demand > 0)
                {
                    total++;
                    if (g.WaterOk && g.SewageOk) served++;
                }
            }
            PoweredBuildings = done;
            PowerConsumers = wanted;

            float production = 0, demand = 0;
            foreach (var g in grids.Values) { production += g.PowerProduction; demand += g.PowerDemand; }
            PowerProduction = production; PowerDemand = demand; PowerCapacity = capacity;

            foreach (var g in grids.Values)
            {
                wp += g.WaterProduction; wd += g.WaterDemand;
                sc += g.SewageCapacity;  sd += g.SewageDemand;
            }
            ServedBuildings = served;
            TotalBuildings  = total;
            WaterProduction = wp;  WaterDemand = wd;
            SewageCapacity  = sc;  SewageDemand = sd;
        }

        /// <summary>
        /// Knoten und Kanten: Netze sind Knoten, Stromleitungen die Kanten. Auf dem
        /// verbundenen Teilgraphen wird der gesamte Strom verteilt – die Leistung eines
        /// Netzes erreicht so auch die Städte, an denen das Werk gar nicht liegt.
        /// </summary>
        void BalancePower()
        {
            var parent = new Dictionary<int, int>();
            // Find follows parent links up to the root without path compression; a key missing
            // from the map counts as its own root.
            int Find(int x) { while (parent.ContainsKey(x) && parent[x] != x) x = parent[x]; return x; }
            // Every network starts as its own root; power lines then merge them into connected
            // groups.
            foreach (var comp in grids.Keys) parent[comp] = comp;

            var connected = new HashSet<int>();                   // Netze mit mindestens einer Stromleitung
            var lines = PowerGrid.Instance ? PowerGrid.Instance.Lines : null;
            if (lines != null)
                foreach (var line in lines)
                {
                    int ca = ComponentOf(line.A), cb = ComponentOf(line.B);
                    // A line counts only if both ends sit on known networks that differ; a line
                    // inside one network links nothing.
                    if (ca < 0 || cb < 0 || !grids.ContainsKey(ca) || !grids.ContainsKey(cb) || ca == cb)
                        continue;
                    connected.Add(ca); connected.Add(cb);
                    int ra = Find(ca), rb = Find(cb);
                    // Union by attaching one root to the other, so every network in a connected
                    // group ends up sharing one root.
                    if (ra != rb) parent[ra] = rb;                // Verbund = zusammenhängender Teilgraph
                }

            // Leistung und Bedarf je Verbund …
            var supply = new Dictionary<int, float>();
            var need   = new Dictionary<int, float>();
            foreach (var kv in grids)
            {
                int r = Find(kv.Key);
                supply[r] = (supply.TryGetValue(r, out var s) ? s : 0f) + kv.Value.PowerProduction;
                need[r]   = (need.TryGetValue(r, out var n)   ? n : 0f) + kv.Value.PowerDemand;
            }

            // … dann gilt für jedes Netz der niedrigere der beiden Werte:
            // Verbund insgesamt oder eigene Erzeugung plus Umspannwerke
            foreach (var kv in grids)
            {
                var g = kv.Value;
                int r = Find(kv.Key);
                bool isolated = !connected.Contains(kv.Key);
                // Ratio for the whole connected group, e.g. 3000 MW supply against 4000 MW need
                // gives 0.75; a group with no need counts as fully supplied.
                float verbund = need[r] <= 0 ? 1f : Mathf.Clamp01(supply[r] / need[r]);

                // A network with no demand is always fully supplied, so the division below never
                // sees zero demand.
                if (g.PowerDemand <= 0) g.PowerRatio = 1f;
                else if (isolated)      g.PowerRatio = Mathf.Clamp01(g.PowerProduction / g.PowerDemand);
                else
                {
                    // A linked network can draw at most its own output plus its substation
                    // capacity, so a weak substation caps it even when the group has surplus.
                    float own = Mathf.Clamp01((g.PowerProduction + g.SubstationCapacity) / g.PowerDemand);
                    g.PowerRatio = Mathf.Min(verbund, own);
                }

                // Wie viel das Netz noch zusätzlich liefern kann, ohne überlastet zu werden
                g.PowerHeadroom = isolated
                    ? g.PowerProduction - g.PowerDemand
                    : Mathf.Min(supply[r] - need[r], g.PowerProduction + g.SubstationCapacity - g.PowerDemand);
            }
        }

        /// <summary>Strombedarf je Straßenbahn bzw. S-Bahn-Zug (MW)</summary>
        public const float TramDemand = 35f, TrainDemand = 120f;

        void AddTransitDemand()
        {
            lineGrid.Clear();
            TransitPowerDemand = 0f;
            var t = TransitSystem.Instance;
            if (t == null) return;
            foreach (var line in t.Lines)
            {
                // Only the first stop decides which network feeds the whole line.
                if (line.Stops.Count == 0) continue;
                if (line.Mode != TransitMode.Tram && line.Mode != TransitMode.SBahn) continue;
                var s = line.Stops[0];
                // A stop with a station uses the station's road; otherwise its own segment.
                int seg = s.Station ? SegmentOf(s.Station) : s.Segment;
                var road = graph.Segment(seg);
                // Lines whose first stop reaches no network add no demand, and LinePowerRatio then
                // reports them fully supplied.
                if (road == null || !nodeComponent.TryGetValue(road.a, out int comp) || !grids.TryGetValue(comp, out var g)) continue;
                float w = line.Vehicles * (line.Mode == TransitMode.Tram ? TramDemand : TrainDemand);
                g.PowerDemand += w;
                TransitPowerDemand += w;
                lineGrid[line] = g;
            }
        }

        /// <summary>
        /// Verteilt Überschuss und Fehlbetrag der Netze auf die Speicher.
        /// Die Energie kommt aus den Erzeugern – sie kommt in den Speicher oder aus ihm.
        /// </summary>
        void BalanceStorage(Dictionary<Grid, List<PlacedBuilding>> storages)
        {
            flow.Clear();
            float stored = 0f, capacity = 0f, netFlow = 0f;

            // Zerstörte Speicher vergessen
            foreach (var key in new List<PlacedBuilding>(charge.Keys))
                if (key == null) charge.Remove(key);

            foreach (var kv in storages)
            {
                Grid g = kv.Key;
                float net = g.PowerProduction - g.PowerDemand;   // >0: Überschuss, <0: Fehlmenge

                float room = 0f, drain = 0f;
                foreach (var b in kv.Value)
                {
                    float c = ChargeOf(b), size = StorageSize(b.Definition);
                    stored += c; capacity += size;
                    // The 0.01 MWh margin keeps nearly full or nearly empty storages from
                    // flickering between states.
                    if (c < size - 0.01f) room  += b.Definition.capacity;
                    if (c > 0.01f)        drain += b.Definition.capacity;
                }

                if (net < 0 && drain > 0)
                {
                    // Nachfrage steigt über die Erzeugung – die Speicher helfen aus
                    // (der Durchsatz ist in MW begrenzt, die Volumina in MWh)
                    float give = Mathf.Min(-net, drain);
                    g.PowerProduction += give;
                    foreach (var b in kv.Value)
                        if (ChargeOf(b) > 0.01f)
                            flow[b] = -give * b.Definition.capacity / drain;
                    netFlow -= give;
                }
                else if (net > 0 && room > 0)
                {
                    // Über dem Bedarf – was übrig ist, füllt die Speicher
                    float take = Mathf.Min(net, room);
                    g.PowerDemand += take;
                    foreach (var b in kv.Value)
                        if (ChargeOf(b) < StorageSize(b.Definition) - 0.01f)
                            flow[b] = take * b.Definition.capacity / room;
                    netFlow += take;
                }
            }
            StoredEnergy = stored; StorageCapacity = capacity; StorageFlow = netFlow;
        }

        /// <summary>Beim Laden/Entladen integriert: der Inhalt verändert sich stetig</summary>
        void IntegrateStorage()
        {
            var clock = GameClock.Instance;
            if (clock == null || flow.Count == 0)
            {
                // With no clock or no active flow the reference time is kept current, so no large
                // time gap is credited later.
                lastStorageDay = clock ? clock.ElapsedDays : -1;
                return;
            }
            // The first call only sets the reference time; integration starts from the next one.
            if (lastStorageDay < 0) { lastStorageDay = clock.ElapsedDays; return; }
            // Elapsed game days turn into hours because flow is in MW and charge in MWh, e.g. 0.5
            // days at 10 MW adds 120 MWh.
            float hours = (float)((clock.ElapsedDays - lastStorageDay) * 24);
            lastStorageDay = clock.ElapsedDays;
            if (hours <= 0) return;

            // Wird der Speicher leer oder voll, neu rechnen – sonst stünde er weiter als Helfer bereit
            foreach (var kv in flow)
            {
                var b = kv.Key;
                if (!b) continue;
                float size = StorageSize(b.Definition);
                float c0 = ChargeOf(b);
                float c = Mathf.Clamp(c0 + kv.Value * hours, 0f, size);
                charge[b] = c;
                // Reaching empty or full changes which storages can help, so this forces a rebuild
                // of the balance.
                if ((c <= 0.01f && c0 > 0.01f) || (c >= size - 0.01f && c0 < size - 0.01f))
                    dirty = true;
            }
        }

        /// <summary>Ladestände mit der Position ihres Speichers sichern</summary>
        public List<StorageState> CaptureStorage()
        {
            var list = new List<StorageState>();
            foreach (var kv in charge)
                if (kv.Key) list.Add(new StorageState { position = kv.Key.transform.position, charge = kv.Value });
            return list;
        }

        public void RestoreStorage(List<StorageState> states)
        {
            if (states == null) return;
            foreach (var s in states)
            {
                // Den Speicher am alten Ort (± 1 m) wieder aufwecken
                foreach (var b in CityStats.Buildings)
                    if (b && IsStorage(b.Definition) && (b.transform.position - s.position).sqrMagnitude < 1f)
                    { charge[b] = s.charge; break; }
            }
            dirty = true;
        }

        public int NetworkOf(PlacedBuilding b) => ComponentOf(b);

        int ComponentOf(PlacedBuilding b)
        {
            if (b == null) return -1;
            var seg = graph.Segment(SegmentOf(b));
            return seg != null && nodeComponent.TryGetValue(seg.a, out var c) ? c : -1;
        }

        /// <summary>
        /// Abwasser, das kein Klärwerk erreicht, fließt in die Umwelt. Der ungeklärte Teil
        /// verteilt sich auf die Einleitbauwerke nach ihrer Kapazität.
        /// </summary>
        void BalanceSewage(Dictionary<Grid, List<PlacedBuilding>> outlets)
        {
            pollution.Clear();
            float treated = 0f, unTreated = 0f, capacity = 0f;
            foreach (var g in grids.Values)
            {
                // Sewage above the network's capacity is not counted here; only handled sewage is
                // split into treated and untreated.
                float total = Mathf.Min(g.SewageDemand, g.SewageCapacity);
                float clarified = Mathf.Min(total, g.TreatmentCapacity);
                float spill = total - clarified;
                treated += clarified; unTreated += spill; capacity += total;

                if (spill <= 0 || !outlets.TryGetValue(g, out var list)) continue;
                float sum = 0f;
                foreach (var b in list) sum += b.Definition.sewageCapacity;
                foreach (var b in list)
                    pollution[b] = spill * b.Definition.sewageCapacity / Mathf.Max(1f, sum);
            }
            TreatedShare    = capacity > 0 ? treated / capacity : 1f;
            UntreatedSewage = unTreated;
        }

        // --- Schmutzwasser als flache Fahne auf dem nächsten Gewässer ---

        void UpdatePlumes()
        {
            // Auflösen, was keinen schmutzigen Auslass mehr hat
            var gone = new List<PlacedBuilding>();
            foreach (var kv in plumes)
                if (kv.Key == null || !pollution.ContainsKey(kv.Key)) gone.Add(kv.Key);
            foreach (var key in gone)
            {
                if (plumes[key]) Destroy(plumes[key].gameObject);
                plumes.Remove(key);
            }

            foreach (var kv in pollution)
            {
                var outlet = kv.Key;
                if (outlet == null) continue;
                if (!plumes.TryGetValue(outlet, out Transform plume) || plume == null)
                {
                    // Outlets with no water within 70 m get no plume but still pollute.
                    if (!WaterNear(outlet.transform.position, out Vector3 spot)) continue;
                    plume = CreatePlume(spot);
                    plumes[outlet] = plume;
                }
                // Plume size grows with the square root of the spill and stays between 24 and 140.
                float s = Mathf.Clamp(24f + Mathf.Sqrt(kv.Value) * 3.5f, 24f, 140f);
                plume.localScale = new Vector3(s, s, 1f);
            }
        }

        /// <summary>Sucht in wachsenden Ringen um den Auslass die nächste Wasserfläche</summary>
        static bool WaterNear(Vector3 p, out Vector3 spot)
        {
            // Rings every 6 m up to 70 m, 24 directions each; the first water hit wins.
            for (float radius = 6f; radius <= 70f; radius += 6f)
                for (int i = 0; i < 24; i++)
                {
                    float a = i / 24f * Mathf.PI * 2f;
                    Vector3 q = p + new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a)) * radius;
                    if (!WaterSurface.IsWater(q, -0.2f)) continue;
                    // Die Fahne setzt sich ein Stück vom Ufer weg aufs Wasser
                    Vector3 flow = (q - p).normalized;
                    // The plume is set 10 m past the shore point, just above the water.
                    spot = q + flow * 10f;
                    spot.y = 0.06f;
                    return true;
                }
            spot = p;
            return false;
        }

        /// <summary>Eine ebene, weich auslaufende Trübung – keine körnige Säule.</summary>
        Transform CreatePlume(Vector3 spot)
        {
            if (plumeMaterial == null)
            {
                plumeMaterial = new Material(Shader.Find("Sprites/Default"))
                {
                    name = "Abwasserfahne", renderQueue = 3001,
                };
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // Weiche Scheibe mit Rauschen am Rand
                        float d = Vector2.Distance(new Vector2(x, y), new Vector2(32, 32)) / 32f;
                        float n = Mathf.PerlinNoise(x * 0.15f, y * 0.15f);
                        // Alpha fades from the centre to the edge, and noise keeps 60–100 % of it.
                        float a = Mathf.Clamp01((1f - d) * 1.4f) * (0.6f + 0.4f * n);
                        tex.SetPixel(x, y, new Color(1, 1, 1, a));
                    }
                tex.Apply();
                plumeMaterial.mainTexture = tex;
                plumeMaterial.color = new Color(0.33f, 0.24f, 0.11f, 0.9f);   // Farbe des Abwassers
            }

            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);   // flach auf dem Wasser
            go.name = "Abwasserfahne";
            // The collider is removed so the plume does not block clicks or physics.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(transform, false);
            go.transform.position = spot;
            go.transform.rotation = Quaternion.Euler(90, UnityEngine.Random.Range(0f, 360f), 0f);

            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = plumeMaterial;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go.transform;
        }

        // --- Leitungsebene: schmale Bänder entlang jeder Straße ---

        void BuildOverlay()
        {
            if (graph == null) return;
            // The overlay object is created once and reused; later calls only rebuild its mesh.
            if (overlay == null)
            {
                overlay = new GameObject("Leitungen");
                overlay.AddComponent<MeshFilter>();
                var mr = overlay.AddComponent<MeshRenderer>();
                mr.shadowCastingMode = ShadowCastingMode.Off;
            }
            overlay.SetActive(true);

            var verts = new List<Vector3>();
            // Sub-meshes: 0 water, 1 sewage, 2 missing supply, 3 power; index order matches the
            // material array below.
            var tris = new List<int>[] { new(), new(), new(), new() };

            foreach (var s in graph.Segments)
            {
                var g = GridOfSegment(s.id);
                float w = RoadGraph.Width(s);

                AddLine(s, -w * 0.25f, verts, tris[g != null && g.WaterOk ? 0 : 2]);
                AddLine(s, +w * 0.25f, verts, tris[g != null && g.SewageOk ? 1 : 2]);
                // The power band runs along the road centre, water and sewage a quarter of the
                // width to either side.
                AddLine(s,       0f, verts, tris[g != null && g.PowerOk ? 3 : 2]);
            }

            var mesh = overlay.GetComponent<MeshFilter>().sharedMesh;
            // 32-bit indices because three bands per segment across a large road graph can exceed
            // 65,535 vertices.
            if (mesh == null) overlay.GetComponent<MeshFilter>().sharedMesh = mesh = new Mesh { name = "Leitungen", indexFormat = IndexFormat.UInt32 };
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.subMeshCount = 4;
            for (int i = 0; i < 4; i++) mesh.SetTriangles(tris[i], i);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            overlay.GetComponent<MeshRenderer>().sharedMaterials =
                new[] { waterLine, sewageLine, missingLine, powerLine != null ? powerLine : waterLine };
        }

        void AddLine(RoadSegment s, float offset, List<Vector3> verts, List<int> tris)
        {
            var curve = graph.CurveOf(s);
            curve.BuildArcTable(arcTable, 64);
            // About one cross-section every 4 m, at least 2 steps.
            int steps = Mathf.Max(2, Mathf.CeilToInt(s.length / 4f));
            int bs = verts.Count;

            for (int i = 0; i <= steps; i++)
            {
                // Even arc-length steps keep the spacing uniform on curves.
                float t = RoadCurve.TAtDistance(arcTable, s.length * i / steps);
                Vector3 right = Vector3.Cross(Vector3.up, curve.TangentFlat(t)).normalized;
                // Bands float 0.35 m above the road and are 0.9 m wide.
                Vector3 c = curve.Point(t) + Vector3.up * 0.35f + right * offset;
                verts.Add(c - right * 0.45f);
                verts.Add(c + right * 0.45f);
            }
            for (int i = 0; i < steps; i++)
            {
                int q = bs + i * 2;
                // Two triangles join each pair of cross-sections into a strip.
                tris.Add(q); tris.Add(q + 2); tris.Add(q + 3);
                tris.Add(q); tris.Add(q + 3); tris.Add(q + 1);
            }
        }
    }
}
