/*
 * Holds the runtime state of one placed building: definition, construction and growth state,
 * stock, occupants, condition and monthly revenue. Enabling registers it with CityStats; disabling
 * unregisters it and releases its zone cells. Bind claims the grid cells under its rotated
 * footprint. Complete buildings are queued for BuildingBatcher in Start or when IsComplete turns
 * true.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuaveLor.Building
{
    public class PlacedBuilding : MonoBehaviour
    {
        [SerializeField] private BuildingDefinition definition;
        // Fertig gebaut – erst dann zählen Einwohner und Arbeitsplätze
        [Tooltip("Fertig gebaut – erst dann zählen Einwohner und Arbeitsplätze")]
        [SerializeField] private bool complete = true;
        // Von selbst in einer Zone gewachsen (beim Abriss keine Erstattung)
        [Tooltip("Von selbst in einer Zone gewachsen (beim Abriss keine Erstattung)")]
        [SerializeField] private bool grown;
        // Straßensegment für Wasser- und Abwasseranschluss (-1 = nächstes suchen)
        [Tooltip("Straßensegment für Wasser- und Abwasseranschluss (-1 = nächstes suchen)")]
        [SerializeField] private int roadSegmentId = -1;
        // Lebensmittel im Lager (Hof) bzw. im Regal (Laden)
        [Tooltip("Lebensmittel im Lager (Hof) bzw. im Regal (Laden)")]
        [SerializeField] private int goodsStock;
        // Tatsächliche Bewohner (−1 = beim Start voll belegt)
        [Tooltip("Tatsächliche Bewohner (−1 = beim Start voll belegt)")]
        [SerializeField] private int occupants = -1;
        // Fortschritt zur nächsten Ausbaustufe (0–1)
        [Tooltip("Fortschritt zur nächsten Ausbaustufe (0–1)")]
        [SerializeField] private float growth;
        [SerializeField] private float condition = 1f;
        /// <summary>
        /// revenueStamp is the month that revenueMonth belongs to; −1 means no revenue has been
        /// booked yet.
        /// </summary>
        [SerializeField] int revenueStamp = -1, revenueMonth, revenueTotal;

        public void AddRevenue(int amount, int month)
        {
            // A new month restarts the monthly sum but not the total: 50 and 20 in month 3, then
            // 10 in month 4, leave 10 for the month and 80 in total.
            if (revenueStamp != month) { revenueStamp = month; revenueMonth = 0; }
            revenueMonth += amount;
            revenueTotal += amount;
        }
        /// <summary>
        /// Once a newer month has been booked, asking for an older month returns 0.
        /// </summary>
        public int RevenueThisMonth(int month) => revenueStamp == month ? revenueMonth : 0;
        public int RevenueTotal => revenueTotal;

        public BuildingDefinition Definition { get => definition; set { definition = value; CityStats.NotifyChanged(); } }
        public bool Grown { get => grown; set => grown = value; }
        public int RoadSegmentId { get => roadSegmentId; set => roadSegmentId = value; }
        public int GoodsStock { get => goodsStock; set => goodsStock = Mathf.Max(0, value); }
        public System.Collections.Generic.List<Zoning.ZoneCell> ZoneCells { get; } = new System.Collections.Generic.List<Zoning.ZoneCell>();
        public int Occupants { get => occupants; set => occupants = value; }
        public float Growth { get => growth; set => growth = Mathf.Clamp01(value); }
        public float Condition { get => condition; set => condition = Mathf.Clamp01(value); }
        /// <summary>
        /// Eight times the larger of production and demand: production 5 and demand 2 give 40.
        /// </summary>
        public int GoodsCapacity => definition != null ? Mathf.Max(definition.foodProduction, definition.foodDemand) * 8 : 0;

        public bool IsComplete
        {
            get => complete;
            set
            {
                // Only a real change notifies CityStats, and only the change to true queues for
                // batching; Start covers buildings that are complete from the beginning.
                if (complete != value)
                {
                    complete = value;
                    CityStats.NotifyChanged();
                    // erst fertige Gebäude kommen in den Batcher
                    if (value) BuildingBatcher.Enqueue(this);
                }
            }
        }

        // Halbe Grundfläche in Metern
        public Vector2 LocalHalfSize => definition != null
            ? definition.FootprintMeters * 0.5f
            : Vector2.one * 2f;

        // Achsenparallele Halbmaße unter Berücksichtigung der Drehung
        public Vector2 HalfSize
        {
            get
            {
                var h = LocalHalfSize;
                float r = transform.eulerAngles.y * Mathf.Deg2Rad;
                float c = Mathf.Abs(Mathf.Cos(r)), s = Mathf.Abs(Mathf.Sin(r));
                // Bounding half-extents of the rotated footprint: half size (4, 2) gives (2, 4) at
                // 90° and about (4.24, 4.24) at 45°.
                return new Vector2(h.x * c + h.y * s, h.x * s + h.y * c);
            }
        }

        // Einwohner plus halbe Arbeitsplätze – wie stark das Gebäude nachgefragt wird
        public float Demand => definition != null ?
            (definition.residents > 0 && occupants >= 0 ? occupants : definition.residents) + definition.jobs * 0.5f : 0f;

        void OnEnable()
        {
            CityStats.Register(this);
        }

        void Start()
        {
            if (complete) BuildingBatcher.Enqueue(this);
        }

        void OnDisable()
        {
            CityStats.Unregister(this);
            if (Zoning.ZoneMap.Instance != null) Zoning.ZoneMap.Instance.Release(this);
        }

        // Belegt die Raster-Zellen unterm Grundriss
        public void Bind()
        {
            var map = Zoning.ZoneMap.Instance;
            if (map == null || definition == null) return;
            var cells = new List<Zoning.ZoneCell>();
            // Uses the unrotated half size together with the actual rotation, not HalfSize, so the
            // cells follow the turned footprint.
            map.CellsUnder(transform.position, transform.rotation, LocalHalfSize, cells);
            map.Occupy(this, cells);
        }
    }
}
