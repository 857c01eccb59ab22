/*
 * Runs a daily food supply chain between producing buildings and the shops that consume food. On
 * each clock day, OnDay rebuilds the producer and consumer lists from completed buildings and adds
 * seasonal, research-scaled yield to producer stock. It then subtracts demand from shop stock,
 * expires old pending entries, and calls Dispatch and UpdateStats. Dispatch serves the emptiest
 * shops first: it prefers the nearest farm holding a full truckload, then freight rail or harbor
 * coverage, then an import truck from the outermost two-way highway node. The pending map blocks a
 * new dispatch to a shop until Deliver clears it or it times out, and the markers map holds
 * shortage quads that Update animates and UpdateStats prunes.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using UnityEngine;

namespace QuaveLor.Goods
{
    /// <summary>
    /// Nahrungsketten, regelbasiert wie der Verkehr:
    ///
    ///   Hof/Feld → Geschäft(Markt, Bäcker, Laden...) wird versorgt
    ///
    /// Ist ein Geschäft halb leer, fährt ein echter Lastwagen vom nächsten
    /// Hof mit Vorrat – die Ware taucht nicht auf, sondern kommt an.
    ///
    /// Hat kein Hof genug auf Lager, bringen Güterbahn oder Fähre die Ware,
    /// sonst kommt ein Import-Lastwagen vom Stadtrand. Die Bilanz zeigt den
    /// Anteil eigener Lieferungen.
    /// </summary>
    public class GoodsSystem : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so if several instances exist the last one to wake overwrites it.
        /// </summary>
        public static GoodsSystem Instance { get; private set; }

        [SerializeField] private GameClock clock;
        [SerializeField] private RoadGraph graph;
        [SerializeField] private TrafficSystem traffic;
        /// <summary>
        /// Units moved per delivery, added to shop stock on arrival, and also the minimum stock a
        /// farm needs to be chosen as a source.
        /// </summary>
        [SerializeField] private int truckLoad = 40;
        [SerializeField] private int pricePerUnit = 15;
        /// <summary>
        /// Counts only spawned trucks in one Dispatch pass; instant deliveries do not use up this
        /// limit.
        /// </summary>
        [SerializeField] private int maxTrucksPerDay = 4;
        [Tooltip("Höchstens so viele Lastwagen gleichzeitig in der ganzen Stadt (Waren + Umzüge)")]
        [SerializeField] private int maxTrucksOnRoad = 10;
        /// <summary>
        /// A pending entry older than this many days is dropped, so the shop can be dispatched to
        /// again even if its truck is still driving.
        /// </summary>
        [SerializeField] private float pendingTimeoutDays = 6f;
        [SerializeField] private Material shortageMarker;

        private readonly List<PlacedBuilding> producers = new List<PlacedBuilding>();
        private readonly List<PlacedBuilding> consumers = new List<PlacedBuilding>();
        /// <summary>
        /// Maps a shop to the ElapsedDays value at which a truck was spawned for it.
        /// </summary>
        private readonly Dictionary<PlacedBuilding, double> pending = new Dictionary<PlacedBuilding, double>();
        private readonly Dictionary<PlacedBuilding, GameObject> markers = new Dictionary<PlacedBuilding, GameObject>();
        /// <summary>
        /// Reusable buffer for keys to remove, because a dictionary cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private readonly List<PlacedBuilding> scratch = new List<PlacedBuilding>();
        /// <summary>
        /// These count deliveries, not units, and together give LocalShare.
        /// </summary>
        private int localDelivered;
        private int totalDelivered;

        public int ProductionPerDay { get; private set; }
        public int DemandPerDay { get; private set; }
        public int FarmStock { get; private set; }
        public int SuppliedShops { get; private set; }
        public int TotalShops { get; private set; }
        public int TrucksOnRoad => traffic != null ? traffic.TruckCount : 0;
        public float LocalShare => totalDelivered > 0 ? (float)localDelivered / totalDelivered : 0f;
        public int MonthSales { get; private set; }
        /// <summary>
        /// Example: 3 of 4 shops supplied gives Lerp(0.6, 1, 0.75) = 0.9; with no shops the factor
        /// is 1.
        /// </summary>
        public float SupplyFactor => TotalShops > 0
            ? Mathf.Lerp(0.6f, 1f, (float)SuppliedShops / TotalShops) : 1f;

        private void Awake() { Instance = this; }

        private void OnEnable()
        {
            // This subscription is paired with the unsubscribe in OnDisable, so OnDay runs only
            // while the component is enabled.
            if (clock != null) clock.DayPassed += OnDay;
        }

        private void OnDisable()
        {
            if (clock != null) clock.DayPassed -= OnDay;
        }

        public void ResetMonth() { MonthSales = 0; }

        private void Update()
        {
            // A vertical offset of plus or minus 0.3 that all markers share.
            float bob = Mathf.Sin(Time.time * 3f) * 0.3f;
            foreach (var kv in markers)
            {
                // Entries for destroyed shops or markers are skipped here and removed in
                // UpdateStats.
                if (kv.Value == null || kv.Key == null) continue;
                Transform t = kv.Value.transform;
                t.Rotate(0f, 60f * Time.deltaTime, 0f);
                // Position is recomputed every frame from the building, 4 units above its
                // definition height, so the marker follows the building.
                t.position = kv.Key.transform.position
                             + Vector3.up * (kv.Key.Definition.height + 4f + bob);
            }
        }

        private void Collect()
        {
            producers.Clear();
            consumers.Clear();
            foreach (PlacedBuilding b in CityStats.Buildings)
            {
                // Unfinished buildings are ignored, and a building with both values set lands in
                // both lists.
                if (b == null || b.Definition == null || !b.IsComplete) continue;
                if (b.Definition.foodProduction > 0) producers.Add(b);
                if (b.Definition.foodDemand > 0) consumers.Add(b);
            }
        }

        private float SeasonFactor(BuildingDefinition def)
        {
            if (def.kind != BuildingKind.Field || clock == null) return 1f;
            // Months below 4 or above 10 give 0.2. Example: foodProduction 10 with factor 1 yields
            // 15 in month 6 and RoundToInt(2) = 2 in month 1.
            if (clock.Month < 4 || clock.Month > 10) return 0.2f;   // Winter
            return 1.5f;                                            // Saison
        }

        private void OnDay()
        {
            Collect();

            // Produktion
            int produced = 0, needed = 0;
            foreach (PlacedBuilding p in producers)
            {
                int yield = Mathf.RoundToInt(p.Definition.foodProduction
                                             * SeasonFactor(p.Definition)
                                             * ResearchSystem.Factor("landwirtschaft"));
                // Stock is capped at capacity, but produced still counts the full yield, so
                // ProductionPerDay can exceed what was actually stored.
                p.GoodsStock = Mathf.Min(p.GoodsCapacity, p.GoodsStock + yield);
                produced += yield;
            }
            foreach (PlacedBuilding c in consumers)
            {
                // There is no floor here, so a shop's stock can go negative.
                c.GoodsStock -= c.Definition.foodDemand;
                needed += c.Definition.foodDemand;
            }
            ProductionPerDay = produced;
            DemandPerDay = needed;

            // Zeitabläufe aufräumen
            double now = clock != null ? clock.ElapsedDays : 0;
            scratch.Clear();
            foreach (var kv in pending)
            {
                if (kv.Key == null || now - kv.Value > pendingTimeoutDays) scratch.Add(kv.Key);
            }
            foreach (PlacedBuilding k in scratch) pending.Remove(k);

            Dispatch(now);
            UpdateStats();
        }

        private void Dispatch(double now)
        {
            // Sorts ascending by fill ratio, with Max(1, ...) guarding against zero capacity.
            // Example: 10/100 = 0.1 is served before 30/60 = 0.5.
            consumers.Sort((a, b) =>
                ((float)a.GoodsStock / Mathf.Max(1, a.GoodsCapacity))
                .CompareTo((float)b.GoodsStock / Mathf.Max(1, b.GoodsCapacity)));

            int sent = 0;
            foreach (PlacedBuilding shop in consumers)
            {
                if (sent >= maxTrucksPerDay) break;
                if (traffic.TruckCount >= maxTrucksOnRoad) break;      // Wegenetz-Kapazität
                if (pending.ContainsKey(shop)) continue;
                // Integer division applies here: with capacity 25 the threshold is 12, so stock 12
                // is refilled and stock 13 is skipped.
                if (shop.GoodsStock > shop.GoodsCapacity / 2) continue;

                int to = NodeFor(shop);
                // Shops with no reachable road node get nothing this day.
                if (to < 0) continue;

                // 1) heimischer Hof mit Vorrat
                PlacedBuilding farm = NearestFarmWithStock(shop.transform.position);
                if (farm != null)
                {
                    int from = NodeFor(farm);
                    if (from >= 0 && from != to)
                    {
                        // Ware wird erst verladen, kommt wirklich an
                        farm.GoodsStock -= truckLoad;
                        if (traffic.SpawnTruck(from, to,
                            () => Deliver(shop, local: true)))
                        {
                            pending[shop] = now;
                            sent++;
                            continue;
                        }
                        // After the load is restored, control falls through to the freight, harbor
                        // and import options.
                        farm.GoodsStock += truckLoad;    // kein Lkw frei → zurück
                    }
                    else if (from == to)
                    {
                        // selber Knoten: Ware kommt direkt an
                        farm.GoodsStock -= truckLoad;
                        // This delivery happens immediately, sets no pending entry and does not
                        // count toward the daily truck limit.
                        Deliver(shop, local: true);
                        continue;
                    }
                }

                // 2) kein heimischer Hof liefert → Güterbahn/Fähre bringt
                //    Ware direkt, sonst kommt ein Import-Lkw vom Stadtrand.
                if (FreightSystem.Serves(shop.transform.position) && Random.value < 0.65f
                    || HarborSystem.Serves(shop.transform.position) && Random.value < 0.50f)
                {
                    Deliver(shop, local: false);
                    continue;
                }

                int import = ImportNode();
                // When the import node is the shop's own node, nothing is sent and the shop is
                // retried the next day.
                if (import >= 0 && import != to)
                {
                    // If the spawn fails, no pending entry is set, so the shop is retried the next
                    // day.
                    if (traffic.SpawnTruck(import, to, () => Deliver(shop, local: false)))
                    { pending[shop] = now; sent++; }
                }
                else if (import < 0)
                {
                    Deliver(shop, local: false);    // kein Importweg → sofort
                }
            }
        }

        private void Deliver(PlacedBuilding shop, bool local)
        {
            // A truck's callback can fire after its shop has been destroyed.
            if (shop == null) return;
            pending.Remove(shop);
            // The truckload is added to stock that may be negative, so one delivery does not
            // always fill the shop.
            shop.GoodsStock = Mathf.Min(shop.GoodsCapacity, shop.GoodsStock + truckLoad);
            totalDelivered++;
            if (local)
            {
                localDelivered++;
                // Only local deliveries earn sales; freight, harbor and import arrivals do not.
                MonthSales += truckLoad * pricePerUnit;          // Ware fließt zum Endkunden
            }
            UpdateStats();
        }

        private PlacedBuilding NearestFarmWithStock(Vector3 position)
        {
            PlacedBuilding best = null;
            float bestDist = float.MaxValue;
            foreach (PlacedBuilding f in producers)
            {
                if (f == null || f.GoodsStock < truckLoad) continue;
                // Uses straight-line distance, so the chosen farm may not be the closest one by
                // road.
                float d = Vector3.Distance(f.transform.position, position);   // Luftlinie
                if (d < bestDist) { bestDist = d; best = f; }
            }
            return best;
        }

        internal int NodeFor(PlacedBuilding b)
        {
            if (graph == null) return -1;
            int segId = b.RoadSegmentId;
            // A missing or stale cached segment is replaced by a search within radius 80, and the
            // result is written back so later calls skip the search.
            if (segId < 0 || graph.Segment(segId) == null)
                segId = graph.FindSegment(b.transform.position, 80f,
                                          out float _, out float _);
            if (segId < 0) return -1;
            b.RoadSegmentId = segId;
            var seg = graph.Segment(segId);
            var na = graph.Node(seg.a);
            var nb = graph.Node(seg.b);
            float da = Vector3.Distance(na.position, RoadCurve.Flat(b.transform.position));
            float db = Vector3.Distance(nb.position, RoadCurve.Flat(b.transform.position));
            // Returns whichever segment endpoint is closer to the building's flattened position,
            // with ties going to seg.a.
            return da <= db ? seg.a : seg.b;
        }

        /// <summary>
        /// Einfuhr-Herkunft: ein Import kommt nur von außerhalb der Stadt –
        /// also vom Knoten einer in beide Richtungen befahrbaren Fernstraße,
        /// der am weitesten vom Zentrum entfernt liegt. Gibt es keine, ist
        /// das Ergebnis -1.
        /// </summary>
        internal int ImportNode()
        {
            if (graph == null) return -1;
            int best = -1;
            float bestDist = -1f;
            foreach (RoadSegment s in graph.Segments)
            {
                if (s.type == null || !s.type.isHighway || s.type.oneWay) continue;
                // Both endpoints of every qualifying segment are candidates.
                foreach (int id in new[] { s.a, s.b })
                {
                    // Distance is measured from the world origin.
                    float d = graph.Node(id).position.magnitude;   // Abstand zur Stadtmitte
                    if (d > bestDist) { bestDist = d; best = id; }
                }
            }
            return best;
        }

        private void UpdateStats()
        {
            int stock = 0, supplied = 0, shops = 0;
            foreach (PlacedBuilding f in producers)
                if (f != null) stock += f.GoodsStock;
            foreach (PlacedBuilding s in consumers)
            {
                if (s == null) continue;
                shops++;
                // A shop counts as supplied whenever its stock is above zero; a stock of zero or
                // below shows the marker.
                bool ok = s.GoodsStock > 0;
                if (ok) supplied++;
                SetMarker(s, !ok);
            }

            scratch.Clear();
            foreach (var kv in markers)
                if (kv.Key == null || !consumers.Contains(kv.Key)) scratch.Add(kv.Key);
            foreach (PlacedBuilding k in scratch)
            {
                if (markers[k] != null) Destroy(markers[k]);
                markers.Remove(k);
            }

            FarmStock = stock;
            SuppliedShops = supplied;
            TotalShops = shops;
        }

        private void SetMarker(PlacedBuilding shop, bool show)
        {
            markers.TryGetValue(shop, out GameObject marker);
            if (show && marker == null)
            {
                // A marker is created only when none exists for this shop, so repeated shortage
                // days reuse it.
                marker = GameObject.CreatePrimitive(PrimitiveType.Quad);
                marker.name = "Warenmangel";
                // The collider is removed so the marker has no physics presence.
                Destroy(marker.GetComponent<Collider>());
                marker.transform.localScale = Vector3.one * 1.4f;
                marker.transform.position = shop.transform.position
                                            + Vector3.up * (shop.Definition.height + 4f);
                if (shortageMarker != null)
                    marker.GetComponent<Renderer>().sharedMaterial = shortageMarker;
                markers[shop] = marker;
            }
            else if (!show && marker != null)
            {
                Destroy(marker);
                markers.Remove(shop);
            }
        }
    }
}
