/*
 * Recomputes mobile signal and internet access for consumer buildings. It runs only after
 * CityStats or UtilityNetwork reports a change, and at most every 0.5 s of unscaled time.
 * Recalculate links each consumer to its nearest powered tower in range and totals tower load. It
 * then sums fibre node capacity and consumer demand per utility network, and connects a fixed
 * hash-chosen share of consumers. The results fill dictionaries read by MobileAt, HasInternet and
 * LoadOf, summary counts are published as properties, and Changed follows.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using UnityEngine;

namespace QuaveLor.Utilities
{
    /// <summary>
    /// Mobilfunk und Internet als Netzmechanik:
    /// Verbraucher nutzen den nächsten Funkmast in Reichweite; ein überlasteter
    /// Mast liefert nur langsamen Empfang. Internet kommt über Glasfaserknoten
    /// im Versorgungsnetz, deren Kapazität Rechenzentren erhöhen. Alle Anlagen
    /// brauchen Strom; Rechenzentren bringen monatliches Einkommen.
    /// </summary>
    public class TelecomSystem : MonoBehaviour
    {
        public enum Signal { Keins, Langsam, Gut }

        public const float TowerRadius = 900f;
        /// <summary>
        /// A tower's load is users / (1200 × the "glasfaser" research factor); 1.0 means full.
        /// </summary>
        public const float TowerCapacity = 1200f;
        public const float NodeCapacity = 2500f;
        /// <summary>
        /// Paid per powered, completed data center.
        /// </summary>
        public const int DataCenterIncome = 2600;
        /// <summary>Kapazitätsbonus je Rechenzentrum für die Glasfaserknoten (höchstens zwei zählen).</summary>
        public const float DataCenterBoost = 0.5f;

        public static TelecomSystem Instance { get; private set; }
        public event System.Action Changed;

        public int Towers { get; private set; }
        public int Nodes { get; private set; }
        public int DataCenters { get; private set; }
        public int Consumers { get; private set; }
        public int MobileCovered { get; private set; }
        public int Connected { get; private set; }
        public int MonthlyIncome { get; private set; }

        [SerializeField] UtilityNetwork utilities;
        /// <summary>
        /// All three maps are rebuilt on each Recalculate. towerLoad holds only towers that serve
        /// at least one consumer.
        /// </summary>
        readonly Dictionary<PlacedBuilding, Signal> mobile = new Dictionary<PlacedBuilding, Signal>();
        readonly Dictionary<PlacedBuilding, bool> internet = new Dictionary<PlacedBuilding, bool>();
        readonly Dictionary<PlacedBuilding, float> towerLoad = new Dictionary<PlacedBuilding, float>();
        /// <summary>
        /// Starts true so the first LateUpdate computes.
        /// </summary>
        bool dirty = true;
        float nextUpdate;

        void Awake() => Instance = this;

        void OnEnable() => CityStats.Changed += MarkDirty;

        void Start()
        {
            if (utilities == null) utilities = FindAnyObjectByType<UtilityNetwork>();
            // Changes in the utility network, which affect power and network membership, also
            // trigger recalculation.
            if (utilities != null) utilities.Changed += MarkDirty;
        }

        void OnDisable()
        {
            CityStats.Changed -= MarkDirty;
            if (utilities != null) utilities.Changed -= MarkDirty;
        }

        void MarkDirty() => dirty = true;

        void LateUpdate()
        {
            // Changes arriving within 0.5 s are merged: dirty stays set and one recalculation runs
            // once the interval passes.
            if (!dirty || Time.unscaledTime < nextUpdate) return;
            dirty = false;
            nextUpdate = Time.unscaledTime + 0.5f;
            Recalculate();
            Changed?.Invoke();
        }

        /// <summary>
        /// Unknown and non-consumer buildings report Keins.
        /// </summary>
        public Signal MobileAt(PlacedBuilding b) =>
            b != null && mobile.TryGetValue(b, out Signal s) ? s : Signal.Keins;

        public bool HasInternet(PlacedBuilding b) =>
            b != null && internet.TryGetValue(b, out bool v) && v;

        /// <summary>
        /// Returns 0 for towers without users, unpowered towers and unknown buildings.
        /// </summary>
        public float LoadOf(PlacedBuilding tower) =>
            tower != null && towerLoad.TryGetValue(tower, out float l) ? l : 0f;

        // ------------------------------------------------------------------

        static bool Consumer(PlacedBuilding b) => b.Definition != null && b.IsComplete &&
            b.Definition.kind != BuildingKind.Road &&
            (b.Definition.residents > 0 || b.Definition.jobs > 3);

        /// <summary>
        /// Current occupants are used when the building has residents and a non-negative Occupants
        /// value; otherwise the resident capacity is used. Jobs are added: 40 residents, 25
        /// occupants and 5 jobs give 30.
        /// </summary>
        static float Users(PlacedBuilding b)
        {
            BuildingDefinition d = b.Definition;
            return (d.residents > 0 && b.Occupants >= 0 ? b.Occupants : d.residents) + d.jobs;
        }

        /// <summary>
        /// Without a UtilityNetwork, every completed building counts as powered.
        /// </summary>
        bool Working(PlacedBuilding b) => b != null && b.IsComplete &&
            (utilities == null || utilities.IsPowered(b));

        void Recalculate()
        {
            mobile.Clear();
            internet.Clear();
            towerLoad.Clear();

            var towers = new List<PlacedBuilding>();
            foreach (PlacedBuilding t in CityStats.WithRole(BuildingRole.Funkmast))
                if (Working(t)) towers.Add(t);
            int centers = 0;
            foreach (PlacedBuilding d in CityStats.WithRole(BuildingRole.Rechenzentrum))
                if (Working(d)) centers++;
            Towers = towers.Count;
            DataCenters = centers;

            // --- Handyempfang: jeder Verbraucher nimmt den nächsten Funkmast ---
            var consumers = new List<PlacedBuilding>();
            var assigned = new Dictionary<PlacedBuilding, PlacedBuilding>();
            foreach (PlacedBuilding b in CityStats.Complete)
            {
                if (b == null || !Consumer(b)) continue;
                consumers.Add(b);

                PlacedBuilding nearest = null;
                // Starting at the squared radius means only towers strictly closer than 900 m
                // qualify. On a tie, the first tower found keeps the consumer.
                float best = TowerRadius * TowerRadius;
                foreach (PlacedBuilding t in towers)
                {
                    float d = (t.transform.position - b.transform.position).sqrMagnitude;
                    if (d < best) { best = d; nearest = t; }
                }
                if (nearest == null) continue;
                assigned[b] = nearest;
                towerLoad.TryGetValue(nearest, out float load);
                // Example: 600 users with a research factor of 1 add 0.5 to the tower's load.
                towerLoad[nearest] = load + Users(b) / (TowerCapacity * ResearchSystem.Factor("glasfaser"));
            }
            int covered = 0;
            foreach (PlacedBuilding b in consumers)
            {
                if (!assigned.TryGetValue(b, out PlacedBuilding t)) { mobile[b] = Signal.Keins; continue; }
                // Load above 1.15 slows every consumer on that tower: 1,500 users at factor 1 give
                // 1.25, so all of them get Langsam.
                mobile[b] = towerLoad[t] > 1.15f ? Signal.Langsam : Signal.Gut;
                covered++;
            }

            // --- Internet: Rechenzentren erhöhen die Kapazität der Glasfaserknoten im Versorgungsnetz ---
            float centerBoost = 1f + DataCenterBoost * Mathf.Min(2, centers);
            // The boost is 1 + 0.5 × min(2, centers): 1 for none, 1.5 for one, 2 for three. Two
            // nodes on one network with one center and factor 1 give 2 × 2500 × 1.5 = 7,500.
            var nodeCapacity = new Dictionary<int, float>();
            var nodeDemand = new Dictionary<int, float>();
            int nodeCount = 0;
            foreach (PlacedBuilding n in CityStats.WithRole(BuildingRole.Glasfaserknoten))
            {
                // Without a UtilityNetwork, no node counts, so nobody gets internet.
                if (!Working(n) || utilities == null) continue;
                int net = utilities.NetworkOf(n);
                if (net < 0) continue;
                nodeCount++;
                nodeCapacity.TryGetValue(net, out float cap);
                nodeCapacity[net] = cap + NodeCapacity * centerBoost * ResearchSystem.Factor("glasfaser");
            }
            Nodes = nodeCount;

            var consumerNetwork = new Dictionary<PlacedBuilding, int>();
            foreach (PlacedBuilding b in consumers)
            {
                // Consumers outside any network (index < 0) add no demand and cannot connect.
                int net = utilities != null ? utilities.NetworkOf(b) : -1;
                consumerNetwork[b] = net;
                if (net < 0) continue;
                nodeDemand.TryGetValue(net, out float d);
                nodeDemand[net] = d + Users(b);
            }

            // Nachfrage bremst: ist das Netz knapp, erreicht nicht jeder Verbraucher das Internet.
            int connected = 0;
            foreach (PlacedBuilding b in consumers)
            {
                int net = consumerNetwork[b];
                bool has = false;
                if (net >= 0 && nodeCapacity.TryGetValue(net, out float cap) && cap > 0f)
                {
                    // The share is capacity over demand, with demand floored at 1 and the result
                    // clamped to 0–1. Below 0.999, the hash times a fixed constant, taken mod 1000
                    // and as a magnitude, gives a value from 0 to 0.999. At a share of 0.6, only
                    // buildings whose value is below 0.6 connect, so the same buildings win each
                    // time while their hash stays the same.
                    float share = Mathf.Clamp01(cap / Mathf.Max(1f, nodeDemand[net]));
                    // Deterministischer Anteil: der Hash entscheidet, wer noch Anschluss bekommt.
                    has = share >= 0.999f || Mathf.Abs(((long)b.GetHashCode() * 2654435761) % 1000) / 1000f < share;
                }
                internet[b] = has;
                if (has) connected++;
            }

            Consumers = consumers.Count;
            MobileCovered = covered;
            Connected = connected;
            // Example: three working data centers give 3 × 2600 = 7,800 a month.
            MonthlyIncome = centers * DataCenterIncome;
        }
    }
}
