using System.Collections;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Roads;
using UnityEngine;

namespace QuaveLor.Traffic
{
    /// <summary>
    /// Gueterbahnhof-Kette: jedes platzierte PlacedBuilding mit Role
    /// Gueterbahnhof ist eine eigenstaendige Ladestation. Es bekommt
    /// einen eigenen Viadukt-Ast zum naechsten Kartenrand und einen
    /// eigenen Zug-Zyklus: eine Lok zieht 8–14 Gueterwagen heran, haelt
    /// am Bahnhof und rollt wieder ab. Jede Ankunft bucht eine
    /// Trassengebuehr (150 + 0,6 je Industrie-Arbeitsplatz im
    /// Einzugsradius) in die Monatssumme.
    /// </summary>
    public class FreightSystem : MonoBehaviour
    {
        /// <summary>Erkennungsname des Gueterbahnhofs.</summary>
        public const string StationName = "Gueterbahnhof";
        /// <summary>Ziel-Einzugsradius je Station (Weltmeter).</summary>
        public const float ServiceRadius = 1500f;

        public static FreightSystem Instance { get; private set; }

        /// <summary>Trassengebuehren der laufenden Monatsfrist.</summary>
        public int MonthFees { get; private set; }

        /// <summary>Zuege der laufenden Monatsfrist.</summary>
        public int TrainsMonth { get; private set; }

        /// <summary>Anzahl bedienter Stationen.</summary>
        public int Stations => routes.Count;

        /// <summary>Welt-Punkt je bedienter Station am aeusseren
        /// Gleis-Ende.</summary>
        public System.Collections.Generic.IEnumerable<UnityEngine.Vector3> RailExits
        {
            get
            {
                // Path[0] is the outer end at the map edge, because BuildTrack interpolates from
                // the edge toward the station.
                foreach (var r in routes)
                    if (r.Path.Count > 0) yield return r.Path[0];
            }
        }

        private class Route
        {
            public PlacedBuilding Station;
            public GameObject Track;
            public readonly List<Vector3> Path = new List<Vector3>();
            public Coroutine Runner;
            public GameObject Train;
        }

        private readonly List<Route> routes = new List<Route>();

        /// <summary>Welt-Punkt innerhalb des Einzugsradius eines
        /// bedienten Gueterbahnhofs.</summary>
        public static bool Serves(Vector3 p)
        {
            // With no instance, no point counts as served.
            if (Instance == null) return false;
            foreach (var r in Instance.routes)
                if (r.Station != null
                    && (r.Station.transform.position - p).sqrMagnitude
                       < ServiceRadius * ServiceRadius)
                    return true;
            return false;
        }

        private void Awake() { Instance = this; }

        private void OnEnable() { CityStats.Changed += Sync; }

        private void OnDisable() { CityStats.Changed -= Sync; }

        private void Start() { Sync(); }

        /// <summary>Setzt die Monatszaehler zurueck.</summary>
        public void ResetMonth()
        {
            // These counters are not cleared automatically; the caller decides when a month ends.
            MonthFees = 0;
            TrainsMonth = 0;
        }

        /// <summary>Stations-Raster: jeder platzierte Gueterbahnhof bekommt
        /// einen Ast — nachtraeglicher Neubau/Abriss wird ueber Role +
        /// Referenz-Pruefung nachgezogen.</summary>
        private void Sync()
        {
            foreach (PlacedBuilding b in CityStats.WithRole(BuildingRole.Gueterbahnhof))
            {
                if (b == null) continue;
                // Stations that already have a route are skipped, so calling Sync again on every
                // CityStats change adds only new buildings.
                if (routes.Exists(r => r.Station == b)) continue;
                var route = new Route { Station = b };
                BuildTrack(route);
                routes.Add(route);
                route.Runner = StartCoroutine(Run(route));
            }
            // This loop runs backwards so that RemoveAt does not skip entries. A demolished
            // station compares equal to null through Unity's object check, which lets its route be
            // removed here.
            for (int i = routes.Count - 1; i >= 0; i--)
            {
                if (routes[i].Station != null) continue;
                if (routes[i].Runner != null) StopCoroutine(routes[i].Runner);
                if (routes[i].Train != null) Destroy(routes[i].Train);
                if (routes[i].Track != null) Destroy(routes[i].Track);
                routes.RemoveAt(i);
            }
        }

        /// <summary>Ast vom naechsten Kartenrand zum Bahnhof: ohne Terrain
        /// ServiceRadius nach links. Stuetzpunkte alle ~6 m, jeder mindestens
        /// 2 m ueber Boden und Bahnhof, Gleis 7 m darueber.</summary>
        private void BuildTrack(Route route)
        {
            var transit = TransitSystem.Instance;
            var terrain = Terrain.activeTerrain;
            Vector3 sp = route.Station.transform.position;
            Vector3 edge = sp + Vector3.left * ServiceRadius;
            if (terrain != null)
            {
                Vector3 org = terrain.transform.position;
                Vector3 size = terrain.terrainData.size;
                float dl = sp.x - org.x, dr = (org.x + size.x) - sp.x;
                float dd = sp.z - org.z, du = (org.z + size.z) - sp.z;
                float nearest = Mathf.Min(Mathf.Min(dl, dr), Mathf.Min(dd, du));
                // Ties pick the first match in the order left, right, bottom, top. The end point
                // is set 4 m inside the terrain border, and its y is 0 because only the ground
                // height along the line matters.
                edge = nearest == dl ? new Vector3(org.x + 4f, 0f, sp.z)
                     : nearest == dr ? new Vector3(org.x + size.x - 4f, 0f, sp.z)
                     : nearest == dd ? new Vector3(sp.x, 0f, org.z + 4f)
                     : new Vector3(sp.x, 0f, org.z + size.z - 4f);
            }
            // There is at least one node about every 6 m of horizontal distance, with a minimum of
            // 2 segments. Example: 900 m gives 150 segments and 151 path points.
            int segs = Mathf.Max(2,
                Mathf.CeilToInt(Vector3.Distance(RoadCurve.Flat(edge),
                                                 RoadCurve.Flat(sp)) / 6f));
            for (int i = 0; i <= segs; i++)
            {
                float t = i / (float)segs;
                Vector3 fp = Vector3.Lerp(edge, sp, t);
                // Stuetzpunkt mindestens 2 m ueber Boden und nicht unter
                // der Bahnhofshoehe; der letzte sitzt am Bahnhof.
                float support = i == segs ? sp.y
                    : Mathf.Max(sp.y, RoadCurve.Ground(fp) + 2f);
                // The deck sits 7 m above the support, and the support is at least 2 m, so the
                // rails are always at least 9 m high.
                fp.y = Mathf.Max(support, 2f) + 7f;
                route.Path.Add(fp);
            }
            route.Track = new GameObject("Gueterbahn");
            if (transit != null)
                transit.BuildViaductMesh(route.Path, route.Track.transform,
                                          doubleTrack: false, freight: true);
        }

        /// <summary>Zug-Zyklus: nach 5 s Vorlauf faehrt eine dunkelrote Lok
        /// mit 8–14 Gueterwagen vom Kartenrand zum Bahnhof, haelt 25 s und
        /// faehrt zurueck; danach 30–70 s Pause bis zum naechsten Zug.</summary>
        private IEnumerator Run(Route route)
        {
            var transit = TransitSystem.Instance;
            // The seed comes from the station position, so a station keeps the same wagon counts
            // and pauses for as long as it stays in place.
            var rng = new System.Random(Mathf.RoundToInt(
                route.Station.transform.position.x * 31f
                + route.Station.transform.position.z));
            yield return new WaitForSeconds(5f);
            var dist = new List<float> { 0f };
            for (int i = 1; i < route.Path.Count; i++)
                dist.Add(dist[i - 1] + Vector3.Distance(route.Path[i - 1],
                                                        route.Path[i]));
            float total = dist[dist.Count - 1];
            // The loop stops once the station is gone or the track is 10 m or shorter. Route
            // removal in Sync also stops this coroutine directly.
            while (route.Station != null && transit != null && total > 10f)
            {
                var train = new GameObject("Gueterzug");
                route.Train = train;
                var cars = new List<Transform>();
                // Lok: dunkelrot
                var loco = transit.TrainCar(new Color(0.6f, 0.1f, 0.1f), 18f,
                                            true, false);
                loco.transform.SetParent(train.transform, false);
                cars.Add(loco.transform);
                int n = rng.Next(8, 15);
                for (int i = 0; i < n; i++)
                {
                    var w = transit.FreightWagon(14f, rng);
                    w.transform.SetParent(train.transform, false);
                    cars.Add(w.transform);
                }
                // OnArrival books the fee only after the inbound run has finished.
                yield return Drive(cars, route.Path, dist, 0f, total, 1);
                OnArrival(route);
                yield return new WaitForSeconds(25f);
                yield return Drive(cars, route.Path, dist, total, 0f, -1);
                // The train object is destroyed after every round trip, and the next loop
                // iteration builds a fresh one.
                Destroy(train);
                yield return new WaitForSeconds(30f
                    + (float)rng.NextDouble() * 40f);
            }
        }

        /// <summary>Fahrt auf dem Viadukt: Anfahren bis 20 m/s, Bremsen
        /// bis 1,2 m/s am Ziel — Wagen mit 14,6 m Teilung hinter der Lok;
        /// Wagen ausserhalb des Gleises werden ausgeblendet.</summary>
        private static IEnumerator Drive(List<Transform> cars,
                                          List<Vector3> path,
                                          List<float> dist,
                                          float from, float to, int dir)
        {
            float pos = from;
            float speed = 0f;
            while (Mathf.Abs(to - pos) > 0.05f)
            {
                float left = Mathf.Abs(to - pos);
                // This is the stopping distance v²/(2a) at 0.7 m/s². Example: at 20 m/s it is 400
                // / 1.4 ≈ 286 m, so braking starts about 286.5 m before the target.
                float brake = speed * speed / 1.4f; // Bremsweg bei 0,7 m/s²
                // Braking never goes below 1.2 m/s, so the train still reaches the target instead
                // of stalling just short of it.
                speed = left <= brake + 0.5f
                        ? Mathf.Max(1.2f, speed - 0.70f * Time.deltaTime)
                        : Mathf.Min(20f, speed + 0.50f * Time.deltaTime);
                // The step is capped at the distance left, so pos never overshoots and the 0.05 m
                // loop condition ends.
                pos += dir * Mathf.Min(speed * Time.deltaTime, left);
                for (int i = 0; i < cars.Count; i++)
                {
                    // Car i sits i * 14.6 m behind the locomotive's front, plus 7 m to its own
                    // centre. With dir = -1 the train runs back toward the edge, so the cars trail
                    // on the station side. Example: car 2 on the outbound run has its centre at
                    // pos - 36.2.
                    float cd = pos - dir * (i * 14.6f + 7f);
                    // Cars whose centre is off either end of the track are hidden, not clamped. On
                    // the run in, the wagons appear one by one at the edge, and on the way back
                    // they vanish there.
                    bool on = cd > 0f && cd < dist[dist.Count - 1];
                    cars[i].gameObject.SetActive(on);
                    if (!on) continue;
                    // Sampling 5 m before and after the centre gives the car a position and a
                    // heading that follow the curve, instead of snapping to a single path vertex.
                    Vector3 a = TransitSystem.Sample(path, dist, cd - 5f);
                    Vector3 b = TransitSystem.Sample(path, dist, cd + 5f);
                    cars[i].position = (a + b) * 0.5f;
                    // The chord is multiplied by dir so that cars face the way they travel on the
                    // return run as well.
                    Vector3 seg = (b - a) * dir;
                    if (seg.sqrMagnitude > 1e-4f)
                        cars[i].rotation = Quaternion.LookRotation(seg.normalized);
                }
                yield return null;
            }
        }

        /// <summary>Trassengebuehr: 150 Grundentgelt + 0,6 je
        /// Industrie-Arbeitsplatz im Einzugsradius → MonthFees.</summary>
        private void OnArrival(Route route)
        {
            // Industrie-Arbeitsplätze im Einzugsradius (einfache Distanz)
            int jobs = 0;
            Vector3 sp = route.Station.transform.position;
            foreach (var other in CityStats.InCategory(BuildCategory.Industrie))
            {
                if (other == null) continue;
                if ((other.transform.position - sp).sqrMagnitude
                    < ServiceRadius * ServiceRadius)
                    jobs += other.Definition.jobs;
            }
            // Example: 1,000 industrial jobs in range give 150 + 600 = 750 per arrival.
            int income = 150 + Mathf.RoundToInt(jobs * 0.6f);
            MonthFees += income;
            TrainsMonth++;
        }
    }
}
