/*
 * Simulates goods production chains on a daily tick: complete buildings whose role has a recipe
 * become plants, and each plant keeps its own input and output stock. On each GameClock day, OnDay
 * resyncs the plant list and produces output scaled by input fill and efficiency. It then restocks
 * low inputs from the nearest source plant or farm, harbor trade stock or a paid import, draws
 * concrete for construction sites and furniture for stores, and exports surplus loads for revenue.
 * Deliveries either travel as TrafficSystem trucks, with the stock added in the truck's arrival
 * callback, or arrive instantly. Month counters reset only through ResetMonth, and Capture/Restore
 * save plant stock matched by building position.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Traffic;
using QuaveLor.Utilities;
using UnityEngine;

namespace QuaveLor.Goods
{
    /// <summary>Warenkreislauf: Forst→Sägewerk→Möbelfabrik→Möbelhaus;
    /// Steinbruch→Betonwerk→Baustellen; Hof→Lebensmittelfabrik→Export.</summary>
    public class ProductionSystem : MonoBehaviour
    {
        /// <summary>
        /// One delivery or export unit. Supply and export move stock only in whole loads of this
        /// size, and a source is picked only if it holds at least this much.
        /// </summary>
        public const int TruckLoad = 40;

        /// <summary>
        /// Truck caps checked by CanSendTruck. Once they are reached, deliveries still happen, just
        /// instantly and without a vehicle.
        /// </summary>
        const int MaxTrucksPerDay = 4, MaxTrucksOnRoad = 10;

        public readonly struct Recipe
        {
            public readonly Ware? Input; public readonly int InputPerDay;
            public readonly Ware Output; public readonly int OutputPerDay;
            public Recipe(Ware? input, int inPerDay, Ware output, int outPerDay)
            { Input = input; InputPerDay = inPerDay; Output = output; OutputPerDay = outPerDay; }
        }

        /// <summary>
        /// Roles that return null never become plants. A null Input marks a raw producer that never
        /// requests supply.
        /// </summary>
        public static Recipe? RecipeOf(BuildingRole role) => role switch
        {
            BuildingRole.Forstbetrieb => new Recipe(null, 0, Ware.Holz, 30),
            BuildingRole.Steinbruch => new Recipe(null, 0, Ware.Stein, 30),
            BuildingRole.Saegewerk => new Recipe(Ware.Holz, 30, Ware.Bretter, 20),
            BuildingRole.Moebelfabrik => new Recipe(Ware.Bretter, 20, Ware.Moebel, 10),
            BuildingRole.Betonwerk => new Recipe(Ware.Stein, 30, Ware.Beton, 20),
            BuildingRole.Lebensmittelfabrik => new Recipe(Ware.Lebensmittel, 30, Ware.Fertiggerichte, 20),
            _ => null
        };

        /// <summary>
        /// Per-unit value used for export revenue and, with a 30% markup, for import cost. Wares
        /// not listed fall back to 15.
        /// </summary>
        public static int PriceOf(Ware w) => w switch
        {
            Ware.Holz => 6, Ware.Stein => 5, Ware.Bretter => 14, Ware.Beton => 12,
            Ware.Moebel => 40, Ware.Fertiggerichte => 22, _ => 15
        };

        public static string NameOf(Ware w) => w == Ware.Moebel ? "Möbel" : w.ToString();

        public static ProductionSystem Instance { get; private set; }

        sealed class Plant
        {
            public PlacedBuilding Building;
            public Recipe Recipe;
            /// <summary>
            /// Input and Output are this plant's own stocks. Output is also the pool that other
            /// plants, construction sites and furniture stores draw from.
            /// </summary>
            public int Input, Output;
            /// <summary>
            /// True while a supply truck is on its way, which blocks new supply requests.
            /// WaitingDays lets OnDay release the plant after five days if the arrival callback
            /// never fires.
            /// </summary>
            public bool Waiting;
            public int WaitingDays;
            /// <summary>
            /// Set each day when the stocked input was below one day's requirement.
            /// </summary>
            public bool Starved;
        }

        readonly List<Plant> plants = new List<Plant>();
        /// <summary>
        /// Maps a building to its plant; Sync keeps it in step with plants.
        /// </summary>
        readonly Dictionary<PlacedBuilding, Plant> byBuilding = new Dictionary<PlacedBuilding, Plant>();
        /// <summary>
        /// Units produced this month, indexed by the Ware value and cleared by ResetMonth.
        /// </summary>
        readonly int[] producedMonth = new int[7];
        public bool AllowImports = true;
        /// <summary>
        /// Harbor trade stock per ware. Supply uses it before imports, and SellableStock counts it.
        /// </summary>
        readonly int[] tradeStock = new int[7];

        public event System.Action<string> Message;
        public int MonthExports { get; private set; }
        public int MonthImports { get; private set; }
        public int Plants => plants.Count;
        public int ProducedThisMonth(Ware w) => producedMonth[(int)w];
        public int FurnitureStoresSupplied { get; private set; }

        /// <summary>Fertigbeton-Versorgung verbilligt Baustellen.</summary>
        public static float ConstructionFactor => Instance != null && Instance.Stock(Ware.Beton) >= 20 ? 0.75f : 1f;

        void Awake() => Instance = this;
        TrafficSystem traffic;
        Utilities.UtilityNetwork utilities;
        GameClock clock;
        int trucksToday;

        void Start()
        {
            clock = GameClock.Instance;
            traffic = FindAnyObjectByType<TrafficSystem>();
            utilities = FindAnyObjectByType<UtilityNetwork>();
            // Without a GameClock there is no subscription, so OnDay never runs and nothing is
            // produced.
            if (clock != null) clock.DayPassed += OnDay;
        }

        void OnDestroy() { if (clock != null) clock.DayPassed -= OnDay; }

        public void ResetMonth() { MonthExports = MonthImports = 0; System.Array.Clear(producedMonth, 0, producedMonth.Length); }

        /// <summary>Hafen-Handelsbestand (verkaufbar).</summary>
        public int TradeStock(Ware w) => tradeStock[(int)w];
        public int SellableStock(Ware w) => Stock(w) + tradeStock[(int)w];
        public void AddTraded(Ware w, int amount) => tradeStock[(int)w] += Mathf.Max(0, amount);
        /// <summary>
        /// Takes from trade stock first, then from plants in list order. It returns the amount
        /// actually removed, which can be less than requested.
        /// </summary>
        public int RemoveStock(Ware w, int amount)
        {
            int got = Mathf.Min(amount, tradeStock[(int)w]);
            tradeStock[(int)w] -= got;
            foreach (var p in plants)
            {
                if (got >= amount) break;
                if (p.Recipe.Output != w) continue;
                int take = Mathf.Min(p.Output, amount - got);
                p.Output -= take; got += take;
            }
            return got;
        }

        public int Stock(Ware w)
        {
            int s = 0;
            foreach (var p in plants) if (p.Recipe.Output == w) s += p.Output;
            return s;
        }

        public bool TryGet(PlacedBuilding b, out Recipe recipe, out int input, out int output, out bool starved)
        {
            // Syncs first so that a building completed since the last day is already found.
            Sync();
            if (b != null && byBuilding.TryGetValue(b, out var p))
            { recipe = p.Recipe; input = p.Input; output = p.Output; starved = p.Starved; return true; }
            recipe = default; input = output = 0; starved = false; return false;
        }

        /// <summary>Produktions-Kette existiert ganz.</summary>
        public IEnumerable<(string name, bool ok)> Chains()
        {
            yield return ("Forstbetrieb → Sägewerk → Möbelfabrik → Möbelhaus",
                AnyWithRole(BuildingRole.Forstbetrieb) && AnyWithRole(BuildingRole.Saegewerk) && AnyWithRole(BuildingRole.Moebelfabrik));
            yield return ("Steinbruch → Betonwerk → Baustellen", AnyWithRole(BuildingRole.Steinbruch) && AnyWithRole(BuildingRole.Betonwerk));
            yield return ("Hof → Lebensmittelfabrik → Export", AnyWithRole(BuildingRole.Lebensmittelfabrik) && GoodsSystem.Instance != null && GoodsSystem.Instance.ProductionPerDay > 0);
        }
        internal static bool AnyWithRole(BuildingRole r) => CityStats.WithRole(r).Count > 0;

        void Sync()
        {
            // Runs backwards so that RemoveAt skips no entries. A plant whose building is gone or
            // no longer complete is dropped along with its stock.
            for (int i = plants.Count - 1; i >= 0; i--)
                if (plants[i].Building == null || !plants[i].Building.IsComplete)
                { byBuilding.Remove(plants[i].Building); plants.RemoveAt(i); }
            foreach (var b in CityStats.Complete)
            {
                if (b == null || b.Definition == null || byBuilding.ContainsKey(b)) continue;
                // A building with no recipe for its role is skipped here and checked again on
                // every later Sync.
                var r = RecipeOf(b.Definition.Role);
                if (r == null) continue;
                var p = new Plant { Building = b, Recipe = r.Value };
                plants.Add(p);
                byBuilding[b] = p;
            }
        }

        float Efficiency(Plant p)
        {
            // An unpowered plant runs at 35%. The research factor multiplies on top of that and
            // can raise efficiency above 1.
            float e = utilities != null && !utilities.IsPowered(p.Building) ? 0.35f : 1f; // Stromausfall
            e *= ResearchSystem.Factor("industrie");
            return e;
        }

        void OnDay()
        {
            Sync();
            trucksToday = 0;
            foreach (var p in plants)
            {
                var r = p.Recipe;
                // Output stock is capped at eight days of production, so a full plant produces
                // nothing.
                int cap = r.OutputPerDay * 8;
                float eff = Efficiency(p);
                if (r.Input.HasValue)
                {
                    // Input covering a full day gives factor 1. Less input scales production down
                    // proportionally and marks the plant starved.
                    float factor = Mathf.Clamp01((float)p.Input / Mathf.Max(1, r.InputPerDay));
                    p.Starved = factor < 1f;
                    int produce = Mathf.Min(cap - p.Output, Mathf.RoundToInt(r.OutputPerDay * factor * eff));
                    if (produce > 0)
                    {
                        // Consumption matches the recipe ratio, but is not raised above it when
                        // efficiency exceeds 1. Sawmill example with 30 input: unpowered gives
                        // produce round(20·0.35)=7 and consumes ceil(30·7/20)=11; at eff 1.2 it
                        // gives produce 24 and consumes ceil(30·24/(20·1.2))=30.
                        p.Input -= Mathf.Min(p.Input, Mathf.CeilToInt(r.InputPerDay * produce / (r.OutputPerDay * Mathf.Max(1f, eff))));
                        p.Output += produce; producedMonth[(int)r.Output] += produce;
                    }
                }
                else
                {
                    int produce = Mathf.Min(cap - p.Output, Mathf.RoundToInt(r.OutputPerDay * eff));
                    if (produce > 0) { p.Output += produce; producedMonth[(int)r.Output] += produce; }
                }
            }
            foreach (var p in plants)
            {
                var recipe = p.Recipe;
                if (p.Waiting)
                {
                    // A plant that has been waiting more than five days is released so it can
                    // request supply again.
                    if (++p.WaitingDays > 5) p.Waiting = false;
                }
                // Restock is requested when input drops below two days' need. At most one load is
                // requested per plant per day.
                if (recipe.Input.HasValue && !p.Waiting && p.Input < recipe.InputPerDay * 2)
                {
                    p.WaitingDays = 0;
                    Supply(p, recipe.Input.Value);
                }
            }
            int sites = ConstructionSite.Active.Count;
            // Each active site takes 2 concrete, capped at one truck load per day in total.
            if (sites > 0) Consume(Ware.Beton, Mathf.Min(sites * 2, TruckLoad));
            FurnitureStoresSupplied = 0;
            foreach (var mh in CityStats.WithRole(BuildingRole.Moebelhaus))
                if (mh != null && Consume(Ware.Moebel, 4) == 4) FurnitureStoresSupplied++;
            foreach (var p in plants)
                if (p.Output >= TruckLoad && ShouldExport(p)) Export(p);
        }

        bool ShouldExport(Plant p)
        {
            var ware = p.Recipe.Output;
            // Exports once a week's output has piled up. Below that, concrete is held up to 120
            // for construction, and a ware that any plant uses as input is kept for supply.
            if (p.Output >= p.Recipe.OutputPerDay * 7) return true;
            if (ware == Ware.Beton) return p.Output > 120;
            foreach (var other in plants) if (other.Recipe.Input == ware) return false;
            return true;
        }

        /// <summary>
        /// Works like RemoveStock but ignores trade stock. It drains plants in list order and can
        /// return less than requested.
        /// </summary>
        int Consume(Ware w, int amount)
        {
            int got = 0;
            foreach (var p in plants)
            {
                if (p.Recipe.Output != w || p.Output <= 0) continue;
                int take = Mathf.Min(p.Output, amount - got);
                p.Output -= take; got += take;
                if (got >= amount) break;
            }
            return got;
        }

        void Supply(Plant target, Ware w)
        {
            var goods = GoodsSystem.Instance;
            int node = goods != null ? goods.NodeFor(target.Building) : -1;
            bool food = w == Ware.Lebensmittel;
            PlacedBuilding best = null;
            Plant bestPlant = null;
            float bestD = float.MaxValue;
            // Food comes from buildings with food production and enough GoodsStock. Every other
            // ware comes from the nearest plant that makes it.
            if (food)
            {
                // Lebensmittel kommen von Hof-Gebäuden
                foreach (var b in CityStats.Complete)
                {
                    if (b == null || b.Definition == null || b.Definition.foodProduction <= 0 || b.GoodsStock < TruckLoad) continue;
                    float d = Vector3.Distance(b.transform.position, target.Building.transform.position);
                    if (d < bestD) { bestD = d; best = b; }
                }
            }
            else foreach (var p in plants)
            {
                if (p.Recipe.Output != w || p.Output < TruckLoad) continue;
                float d = Vector3.Distance(p.Building.transform.position, target.Building.transform.position);
                if (d < bestD) { bestD = d; best = p.Building; bestPlant = p; }
            }
            if (best != null)
            {
                // The load is deducted at the source before any truck leaves, so a later plant in
                // the same day cannot pick the same stock.
                if (bestPlant != null) bestPlant.Output -= TruckLoad; else best.GoodsStock -= TruckLoad;
                int from = goods != null ? goods.NodeFor(best) : -1;
                if (from >= 0 && node >= 0 && from != node && CanSendTruck())
                {
                    target.Waiting = true;
                    trucksToday++;
                    // When the truck spawns, Input rises only on arrival through the callback.
                    // When spawning fails, the counter and Waiting are rolled back and the load
                    // arrives instantly below.
                    if (traffic.SpawnTruck(from, node, () => { target.Input += TruckLoad; target.Waiting = false; }))
                        return;
                    trucksToday--;
                    target.Waiting = false;
                }
                // Covers a missing goods node, source and target on the same node, truck caps
                // being hit and a failed spawn.
                target.Input += TruckLoad; // kurze Wege ohne Lkw
                return;
            }
            // Harbor trade stock is used only when no plant or farm nearby has a full load.
            if (tradeStock[(int)w] >= TruckLoad) // Hafen-Handel
            {
                tradeStock[(int)w] -= TruckLoad;
                target.Input += TruckLoad;
                return;
            }
            if (!AllowImports) return; // Handelspolitik: Importe gesperrt
            // Imports cost 30% above value. For Holz at 6: 40 × 6 × 1.3 = 312, booked to
            // MonthImports before the delivery method is chosen.
            int price = Mathf.RoundToInt(TruckLoad * PriceOf(w) * 1.3f);
            var pos = target.Building.transform.position;
            MonthImports += price;
            // Sites served by freight or harbor receive imports instantly, without a truck.
            if (FreightSystem.Serves(pos) || HarborSystem.Serves(pos))
            { target.Input += TruckLoad; return; }
            int importNode = goods != null ? goods.ImportNode() : -1;
            if (importNode >= 0 && node >= 0 && importNode != node && CanSendTruck())
            {
                target.Waiting = true;
                trucksToday++;
                if (traffic.SpawnTruck(importNode, node, () => { target.Input += TruckLoad; target.Waiting = false; }))
                    return;
                trucksToday--;
                target.Waiting = false;
            }
            target.Input += TruckLoad;
        }

        /// <summary>
        /// Checking traffic here also ensures SpawnTruck is only called when a TrafficSystem was
        /// found.
        /// </summary>
        bool CanSendTruck() => traffic != null && trucksToday < MaxTrucksPerDay && traffic.TruckCount < MaxTrucksOnRoad;

        void Export(Plant p)
        {
            p.Output -= TruckLoad;
            // Revenue is booked at once, whatever happens with the truck. For Moebel: 40 × 40 =
            // 1600.
            MonthExports += TruckLoad * PriceOf(p.Recipe.Output);
            var goods = GoodsSystem.Instance;
            var pos = p.Building.transform.position;
            // The truck is only visual, with no callback. It is skipped when freight or harbor
            // serves the site or when the truck caps are reached.
            if (goods == null || FreightSystem.Serves(pos) || HarborSystem.Serves(pos) || !CanSendTruck()) return;
            int home = goods.NodeFor(p.Building);
            int importNode = goods.ImportNode();
            if (home >= 0 && importNode >= 0 && home != importNode && traffic.SpawnTruck(home, importNode, null))
                trucksToday++;
        }

        // ---- Save/Load ------------------------------------------------
        [System.Serializable]
        public class State
        {
            public bool allowImports = true;
            public List<PlantState> plants = new List<PlantState>();
            public int[] tradeStock = new int[7];
        }
        [System.Serializable]
        public class PlantState
        {
            public Vector3 position;
            public int input, output;
        }

        public State Capture()
        {
            Sync();
            // The array is cloned so that later trading does not change the saved state.
            var s = new State { allowImports = AllowImports, tradeStock = (int[])tradeStock.Clone() };
            foreach (var p in plants)
                s.plants.Add(new PlantState { position = p.Building.transform.position, input = p.Input, output = p.Output });
            return s;
        }

        public void Restore(State s)
        {
            if (s == null) return;
            AllowImports = s.allowImports;
            for (int i = 0; i < tradeStock.Length; i++)
                tradeStock[i] = s.tradeStock != null && i < s.tradeStock.Length ? s.tradeStock[i] : 0;
            // Plants are rebuilt only from buildings complete at this moment, so buildings must be
            // restored first. A saved entry with no plant within 1 unit is dropped.
            Sync();
            foreach (var ps in s.plants)
                foreach (var p in plants)
                {
                    // Matches by squared distance under 1. The first plant found takes the saved
                    // stock.
                    if ((p.Building.transform.position - ps.position).sqrMagnitude < 1f)
                    { p.Input = ps.input; p.Output = ps.output; break; }
                }
        }
    }
}
