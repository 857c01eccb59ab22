/*
 * Sorts completed service buildings into depot lists and office counts, and uses them to answer
 * position queries and to send service vehicles. Refresh rebuilds the lists at Start and on every
 * CityStats.Changed, so queries made before Start find no depots. Other systems read the office
 * factors and the radius checks. Each game hour, OnHour picks a target node per depot and calls
 * Dispatch, which spawns a vehicle through TrafficSystem. The per-depot counts in active rise when
 * a vehicle is sent and fall when the spawn callback fires.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.Traffic;
using UnityEngine;

namespace QuaveLor.World
{
    public class CityServices : MonoBehaviour
    {
        /// <summary>
        /// World-unit reach of each depot kind; Near and RadiusFor both read these values.
        /// </summary>
        [SerializeField] float maintenanceRadius = 700f;
        [SerializeField] float cleaningRadius = 800f;
        [SerializeField] float orderRadius = 600f;
        [SerializeField] GameClock clock;
        [SerializeField] RoadGraph graph;
        [SerializeField] TrafficSystem traffic;
        [SerializeField] GameObject sweeperModel;
        [SerializeField] GameObject repairModel;
        [SerializeField] int vehiclesPerDepot = 2;

        /// <summary>
        /// Filled only by Refresh, with complete buildings that have a definition.
        /// </summary>
        readonly List<PlacedBuilding> maintenance = new List<PlacedBuilding>();
        readonly List<PlacedBuilding> cleaning = new List<PlacedBuilding>();
        readonly List<PlacedBuilding> order = new List<PlacedBuilding>();
        /// <summary>
        /// Vehicles currently out per depot; a missing key counts as zero in Dispatch.
        /// </summary>
        readonly Dictionary<PlacedBuilding, int> active = new Dictionary<PlacedBuilding, int>();
        int taxOffices, buildingOffices, jobCenters;

        /// <summary>
        /// Set in Awake, so if several instances exist, the last one to wake wins.
        /// </summary>
        public static CityServices Instance { get; private set; }
        public int ServiceVehicles { get; private set; }

        void Awake() { Instance = this; }
        void OnEnable()
        {
            CityStats.Changed += Refresh;
            if (clock != null) clock.HourPassed += OnHour;
        }
        void OnDisable()
        {
            CityStats.Changed -= Refresh;
            if (clock != null) clock.HourPassed -= OnHour;
        }
        void Start() { Refresh(); }

        /// <summary>
        /// Starts from empty lists and zero counts each time, so demolished or changed buildings
        /// drop out; a depot still under construction gives no coverage.
        /// </summary>
        void Refresh()
        {
            maintenance.Clear(); cleaning.Clear(); order.Clear();
            taxOffices = buildingOffices = jobCenters = 0;
            foreach (PlacedBuilding b in CityStats.Buildings)
            {
                if (b == null || !b.IsComplete || b.Definition == null) continue;
                switch (b.Definition.Role)
                {
                    case BuildingRole.Strassenmeisterei: maintenance.Add(b); break;
                    case BuildingRole.Stadtreinigung: cleaning.Add(b); break;
                    case BuildingRole.Ordnungsamt: order.Add(b); break;
                    case BuildingRole.Finanzamt: taxOffices++; break;
                    case BuildingRole.Bauamt: buildingOffices++; break;
                    case BuildingRole.Jobcenter: jobCenters++; break;
                }
            }
        }

        /// <summary>
        /// Compares squared distances to skip the square root; with radius 700, r is 490000, and a
        /// depot 600 away (360000) counts as near. An empty list gives false.
        /// </summary>
        static bool Near(Vector3 p, List<PlacedBuilding> list, float radius)
        {
            float r = radius * radius;
            foreach (PlacedBuilding b in list)
                if (b != null && (b.transform.position - p).sqrMagnitude <= r) return true;
            return false;
        }

        // ----- Wirkung für andere Systeme -----
        /// +6 % Steuereinnahmen pro Finanzamt (max. +12 %).
        public float TaxFactor => 1f + Mathf.Min(taxOffices, 2) * 0.06f;
        /// 25 % schnellere Projektvorbereitung solange ein Bauamt steht.
        public float ConstructionFactor => buildingOffices > 0 ? 0.75f : 1f;
        /// 50 % kürzere Arbeitssuche solange ein Jobcenter steht.
        public float JobSearchFactor => jobCenters > 0 ? 1.5f : 1f;
        /// <summary>
        /// Roles other than the three depot roles have no reach and get 0.
        /// </summary>
        public float RadiusFor(BuildingRole role)
        {
            switch (role)
            {
                case BuildingRole.Strassenmeisterei: return maintenanceRadius;
                case BuildingRole.Stadtreinigung: return cleaningRadius;
                case BuildingRole.Ordnungsamt: return orderRadius;
                default: return 0f;
            }
        }
        public bool IsMaintained(Vector3 p) { return Near(p, maintenance, maintenanceRadius); }
        public bool IsCleaned(Vector3 p) { return Near(p, cleaning, cleaningRadius); }
        public bool IsOrdered(Vector3 p) { return Near(p, order, orderRadius); }
        /// Instandhaltung und Reinigung bremsen den Strassenverfall.
        public float RoadWearFactor(Vector3 p)
        {
            // Both services together give 0.5 × 0.75 = 0.375 wear; cleaning alone gives 0.75.
            return (IsMaintained(p) ? 0.5f : 1f) * (IsCleaned(p) ? 0.75f : 1f);
        }

        /// <summary>Erholung kaputter Strassen nahe den Höfen der Instandhaltung.</summary>
        public float RoadRepair(Vector3 p)
        {
            return IsMaintained(p) ? 0.06f : 0f;
        }

        /// <summary>
        /// Hours are floored from TimeOfDay. Cleaning runs at hours 5–8 and 19–21 inclusive, and
        /// maintenance at 7–16, so at 7 and 8 both kinds dispatch. Each depot tries at most one
        /// vehicle per hour.
        /// </summary>
        void OnHour()
        {
            if (traffic == null || graph == null || clock == null) return;
            int hour = Mathf.FloorToInt(clock.TimeOfDay);
            // Reinigung: morgens und abends durch die Stadt
            if ((hour >= 5 && hour <= 8) || (hour >= 19 && hour <= 21))
                foreach (PlacedBuilding b in cleaning) Dispatch(b, sweeperModel, RandomTarget(b, cleaningRadius));
            // Instandhaltung: tagsüber auf die schlechteste Strasse im Umkreis
            if (hour >= 7 && hour <= 16)
                foreach (PlacedBuilding b in maintenance) Dispatch(b, repairModel, WorstRoad(b));
        }

        /// <summary>
        /// A target of -1 from the helpers means there is nothing to do. The slot is reserved
        /// before SpawnVehicle so the arrival callback decrements a count that already includes it.
        /// If spawning fails, both counters are restored. With vehiclesPerDepot 2 and two vehicles
        /// out, the call stops at the cap check.
        /// </summary>
        void Dispatch(PlacedBuilding depot, GameObject model, int target)
        {
            if (model == null || target < 0) return;
            active.TryGetValue(depot, out int n);
            if (n >= vehiclesPerDepot) return;
            int start = NodeFor(depot);
            if (start < 0 || start == target) return;
            active[depot] = n + 1; ServiceVehicles++;
            if (!traffic.SpawnVehicle(start, target, model, () => { active[depot] = Mathf.Max(0, active[depot] - 1); ServiceVehicles--; }))
            { active[depot] = n; ServiceVehicles--; }
        }

        /// <summary>
        /// Makes up to 12 random draws and accepts a node with segments strictly inside the radius;
        /// if none qualifies, it returns -1 and that depot sends nothing this hour.
        /// </summary>
        int RandomTarget(PlacedBuilding depot, float radius)
        {
            IReadOnlyList<RoadNode> nodes = graph.Nodes;
            for (int i = 0; i < 12 && nodes.Count > 0; i++)
            {
                RoadNode n = nodes[Random.Range(0, nodes.Count)];
                if (n.segments.Count > 0 && Vector3.Distance(n.position, depot.transform.position) < radius) return n.id;
            }
            return -1;
        }

        /// <summary>
        /// Skips segments above 0.85 condition and those whose midpoint lies beyond
        /// maintenanceRadius. The lowest condition wins, and on ties the first one found stays. The
        /// segment's node a becomes the target.
        /// </summary>
        int WorstRoad(PlacedBuilding depot)
        {
            RoadSegment worst = null;
            foreach (RoadSegment s in graph.Segments)
            {
                if (s.condition > 0.85f) continue;
                float d = Vector3.Distance(graph.CurveOf(s).PointFlat(0.5f), depot.transform.position);
                if (d > maintenanceRadius) continue;
                if (worst == null || s.condition < worst.condition) worst = s;
            }
            return worst != null ? worst.a : -1;
        }

        /// <summary>
        /// Uses the building's stored segment if the graph still has it, otherwise the nearest
        /// segment within 80. It returns whichever endpoint lies closer to the flattened position,
        /// with a tie going to a.
        /// </summary>
        int NodeFor(PlacedBuilding b)
        {
            int sid = b.RoadSegmentId >= 0 && graph.Segment(b.RoadSegmentId) != null
                ? b.RoadSegmentId : graph.FindSegment(b.transform.position, 80f, out _, out _);
            if (sid < 0) return -1;
            RoadSegment s = graph.Segment(sid);
            Vector3 f = RoadCurve.Flat(b.transform.position);
            return Vector3.Distance(graph.Node(s.a).position, f) <= Vector3.Distance(graph.Node(s.b).position, f) ? s.a : s.b;
        }
    }
}
