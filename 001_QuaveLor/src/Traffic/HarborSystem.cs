using System.Collections;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.World;
using UnityEngine;

namespace QuaveLor.Traffic
{
    /// <summary>
    /// Häfen: Containerhafen, Fährhafen und Fischereihafen. Jeder Hafen bekommt in
    /// regelmäßigen Abständen ein Schiff, das von der offenen See an die Kaje fährt,
    /// festmacht und wieder ablegt. Jede Ankunft bucht ihre Einnahme in die Monatssumme:
    /// Hafengebühren je Industrie-Arbeitsplatz im Einzugsgebiet, Fährpassagiere oder den Fang.
    /// Ein Containerhafen bedient Industrie und Handel im Umkreis von 2 km.
    /// </summary>
    public class HarborSystem : MonoBehaviour
    {
        /// <summary>Einzugsradius eines Containerhafens (Weltmeter).</summary>
        public const float ServiceRadius = 2000f;

        public static HarborSystem Instance { get; private set; }

        /// <summary>Anzahl fertiger Häfen aller Arten.</summary>
        public int Ports => ports.Count;
        /// <summary>Angekommene Schiffe der laufenden Monatsfrist.</summary>
        public int MonthShips { get; private set; }
        /// <summary>Fährpassagiere der laufenden Monatsfrist.</summary>
        public int MonthPassengers { get; private set; }
        /// <summary>Hafengebühren, Fährgeld und Fang der laufenden Monatsfrist.</summary>
        public int MonthIncome { get; private set; }

        static readonly BuildingRole[] Roles =
            { BuildingRole.Containerhafen, BuildingRole.Faehrhafen, BuildingRole.Fischereihafen };

        readonly List<Port> ports = new List<Port>();
        Material hull;

        /// <summary>Ist das eine Hafenrolle?</summary>
        public static bool IsHarbor(BuildingRole role)
        {
            return role == BuildingRole.Containerhafen || role == BuildingRole.Faehrhafen
                || role == BuildingRole.Fischereihafen;
        }

        /// <summary>Liegt der Punkt im Einzugsgebiet eines fertigen Containerhafens?</summary>
        public static bool Serves(Vector3 p)
        {
            return CityStats.Nearest(BuildingRole.Containerhafen, p, ServiceRadius) != null;
        }

        /// <summary>Wie weit hinter der Kaje offenes Wasser liegen muss: Containerhafen
        /// 100 m, Fähre 70 m, Fischerei 30 m.</summary>
        static float Reach(BuildingRole role)
        {
            switch (role)
            {
                case BuildingRole.Containerhafen: return 100f;
                case BuildingRole.Faehrhafen: return 70f;
                default: return 30f;
            }
        }

        /// <summary>
        /// Offenes Wasser hinter dem Hafen: die Rückseite zeigt von der Straße weg (lokal +z).
        /// Das Wasser muss in den ersten 10 m hinter der Rückkante beginnen und bis zur Reichweite
        /// der Rolle offen bleiben, in der Mitte und an beiden Seiten der Kaje.
        /// </summary>
        public static bool HasWaterBehind(Vector3 center, Quaternion rotation, Vector2 footprint, BuildingRole role)
        {
            Vector3 back = Flat(rotation * Vector3.forward);
            Vector3 side = Flat(rotation * Vector3.right);
            Vector3 edge = center + back * (footprint.y * 0.5f);
            float reach = Reach(role);
            foreach (float s in new[] { -0.3f, 0f, 0.3f })
            {
                Vector3 line = edge + side * (footprint.x * s);
                bool started = false;
                for (float d = 2f; d <= reach; d += 4f)
                {
                    // Open water lies at least 0.2 m below the water line, as in NearWater.
                    bool water = WaterSurface.IsWater(line + back * d, -0.2f);
                    if (water) started = true;
                    else if (started || d > 10f) return false;
                }
                if (!started) return false;
            }
            return true;
        }

        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
        }

        void Awake()
        {
            Instance = this;
            hull = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Schiff" };
        }

        void OnEnable() { CityStats.Changed += Sync; }
        void OnDisable() { CityStats.Changed -= Sync; }
        void Start() { Sync(); }

        public void ResetMonth()
        {
            MonthShips = MonthPassengers = MonthIncome = 0;
        }

        void Sync()
        {
            foreach (var role in Roles)
                foreach (var b in CityStats.WithRole(role))
                {
                    // One ship loop per harbour, however often Changed is raised.
                    if (b == null || ports.Exists(p => p.Building == b)) continue;
                    var port = new Port { Building = b, Role = role };
                    ports.Add(port);
                    port.Runner = StartCoroutine(Run(port));
                }
            // Backwards so RemoveAt skips nothing; destroyed buildings compare equal to null.
            for (int i = ports.Count - 1; i >= 0; i--)
                if (ports[i].Building == null)
                {
                    if (ports[i].Runner != null) StopCoroutine(ports[i].Runner);
                    if (ports[i].Ship != null) Destroy(ports[i].Ship);
                    ports.RemoveAt(i);
                }
        }

        IEnumerator Run(Port port)
        {
            // Seeded from the position, so a harbour keeps its sequence of ships at the same spot.
            var rng = new System.Random(Mathf.RoundToInt(port.Building.transform.position.x * 17f + port.Building.transform.position.z));
            yield return new WaitForSeconds(10f);
            while (port.Building != null)
            {
                yield return Voyage(port, rng);
                // Container ships come more often in a bigger city; fishing boats keep their pace.
                float gap = port.Role == BuildingRole.Fischereihafen ? 70f
                    : Mathf.Lerp(120f, 50f, Mathf.InverseLerp(0f, 30000f, CityStats.Population));
                yield return new WaitForSeconds(gap + (float)rng.NextDouble() * 25f);
            }
        }

        IEnumerator Voyage(Port port, System.Random rng)
        {
            var tr = port.Building.transform;
            Vector3 back = Flat(tr.forward);
            Vector2 fp = port.Building.Definition != null ? port.Building.Definition.FootprintMeters : new Vector2(40f, 40f);
            Vector3 berth = tr.position + back * (fp.y * 0.5f + ShipBeam(port.Role) + 4f);
            berth.y = WaterSurface.Level;
            Vector3 offshore = berth + back * 700f + Flat(tr.right) * 250f;
            offshore.y = WaterSurface.Level;
            port.Ship = Ship(port.Role);
            yield return Sail(port.Ship, offshore, berth, 9f, 1.5f);
            if (port.Building == null) yield break;
            Arrive(port, rng);
            yield return new WaitForSeconds(port.Role == BuildingRole.Fischereihafen ? 15f : 30f);
            yield return Sail(port.Ship, berth, offshore, 1.5f, 9f);
            if (port.Ship != null) Destroy(port.Ship);
            port.Ship = null;
        }

        /// <summary>Einnahme einer Ankunft in die Monatssumme buchen.</summary>
        void Arrive(Port port, System.Random rng)
        {
            MonthShips++;
            switch (port.Role)
            {
                case BuildingRole.Containerhafen:
                {
                    // Port dues: 300 plus 0.8 per industrial job served. Example: 1,000 jobs give
                    // 300 + 800 = 1,100 per ship.
                    int jobs = 0;
                    Vector3 p = port.Building.transform.position;
                    foreach (var other in CityStats.InCategory(BuildCategory.Industrie))
                        if (other != null && other.Definition != null
                            && (other.transform.position - p).sqrMagnitude < ServiceRadius * ServiceRadius)
                            jobs += other.Definition.jobs;
                    MonthIncome += 300 + Mathf.RoundToInt(jobs * 0.8f);
                    break;
                }
                case BuildingRole.Faehrhafen:
                {
                    // Passengers rise from 30 at no residents to 220 at 30,000, times 0.7..1, at
                    // 6 per ticket.
                    int passengers = Mathf.RoundToInt(Mathf.Lerp(30f, 220f, Mathf.InverseLerp(0f, 30000f, CityStats.Population))
                        * (0.7f + 0.3f * (float)rng.NextDouble()));
                    MonthPassengers += passengers;
                    MonthIncome += passengers * 6;
                    break;
                }
                default:
                    // The catch sells for 80 to 160.
                    MonthIncome += 80 + rng.Next(81);
                    break;
            }
        }

        static float ShipBeam(BuildingRole role)
        {
            return role == BuildingRole.Containerhafen ? 16f : role == BuildingRole.Faehrhafen ? 10f : 3f;
        }

        static IEnumerator Sail(GameObject ship, Vector3 from, Vector3 to, float v0, float v1)
        {
            float length = Vector3.Distance(from, to), d = 0f;
            Vector3 direction = to - from;
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.01f) yield break;
            Quaternion heading = Quaternion.LookRotation(direction.normalized);
            while (d < length && ship != null)
            {
                float v = Mathf.Max(1f, Mathf.Lerp(v0, v1, d / length));
                d += v * Time.deltaTime;
                ship.transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(d / length));
                // Ships turn slowly, 20 degrees per second.
                ship.transform.rotation = Quaternion.RotateTowards(ship.transform.rotation, heading, 20f * Time.deltaTime);
                yield return null;
            }
        }

        /// <summary>Einfaches Schiff je Hafenart: Containerschiff, Fähre oder Kutter.</summary>
        GameObject Ship(BuildingRole role)
        {
            var root = new GameObject(role == BuildingRole.Containerhafen ? "Containerschiff"
                : role == BuildingRole.Faehrhafen ? "Faehre" : "Fischkutter");
            var metal = TransitSystem.Instance != null ? TransitSystem.Instance.Metal : hull;
            var glass = TransitSystem.Instance != null ? TransitSystem.Instance.Glass : hull;
            if (role == BuildingRole.Containerhafen)
            {
                TransitSystem.Tint(TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1f, 0f), new Vector3(16f, 6f, 110f), hull), new Color(0.15f, 0.2f, 0.3f));
                TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 8f, -46f), new Vector3(14f, 10f, 10f), metal);
                TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 11f, -41f), new Vector3(13f, 2f, 0.2f), glass);
                TransitSystem.Tint(TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 6.5f, 8f), new Vector3(14f, 5f, 80f), hull), new Color(0.75f, 0.25f, 0.15f));
            }
            else if (role == BuildingRole.Faehrhafen)
            {
                TransitSystem.Tint(TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 1f, 0f), new Vector3(10f, 4f, 50f), hull), new Color(0.9f, 0.9f, 0.92f));
                TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 5f, 2f), new Vector3(9f, 4f, 30f), metal);
                TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 5.5f, 2f), new Vector3(9.1f, 1.2f, 28f), glass);
            }
            else
            {
                TransitSystem.Tint(TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 0.6f, 0f), new Vector3(3f, 1.6f, 11f), hull), new Color(0.2f, 0.35f, 0.55f));
                TransitSystem.Part(root.transform, PrimitiveType.Cube, new Vector3(0f, 2.2f, -2f), new Vector3(2.4f, 1.8f, 3f), metal);
                TransitSystem.Part(root.transform, PrimitiveType.Cylinder, new Vector3(0f, 4f, 2f), new Vector3(0.2f, 3f, 0.2f), metal);
            }
            return root;
        }

        class Port
        {
            public PlacedBuilding Building;
            public BuildingRole Role;
            public Coroutine Runner;
            public GameObject Ship;
        }
    }
}
