using QuaveLor.Building;
using QuaveLor.Roads;
using UnityEngine;

namespace QuaveLor.World
{
    /// <summary>
    /// A flock of wild animals with a loose home area (mountain goats,
    /// grazing sheep). They wander within it and now and then trot to a
    /// fresh spot.
    /// </summary>
    public class WildHerd : MonoBehaviour, IRoamArea
    {
        public float radius = 22f;
        public bool mountains;
        /// <summary>Animals in this area keep at least this distance from cities.</summary>
        public float keepAway = 300f;

        private Vector3 target;
        private float rethink;

        /// <summary>Closer than the given distance to a road or a city building.</summary>
        public static bool NearCity(Vector3 p, float distance)
        {
            RoadGraph roads = RoadGraph.Instance;
            if (roads != null && roads.FindSegment(p, distance, out _, out _) >= 0)
                return true;
            return CityStats.AnyWithin(p, distance);
        }

        /// <summary>Away from roads and built houses – a rough direction from the city.</summary>
        private static Vector3 AwayFromCity(Vector3 p)
        {
            Vector3 sum = Vector3.zero;
            RoadGraph roads = RoadGraph.Instance;
            if (roads != null)
                foreach (RoadNode n in roads.Nodes)
                {
                    Vector3 away = RoadCurve.Flat(p - n.position);
                    float d = away.magnitude;
                    // Inverse-square weighting: a node 10 m away pushes 100 times harder than one
                    // 100 m away, so the nearest structures set the direction. Anything within 1 m
                    // is skipped, which avoids a near-zero divisor; anything beyond 600 m is
                    // ignored.
                    if (d > 1f && d < 600f) sum += away / (d * d);
                }
            // Built houses.
            foreach (PlacedBuilding b in CityStats.Buildings)
            {
                if (b == null) continue;
                Vector3 away = RoadCurve.Flat(p - b.transform.position);
                float d = away.magnitude;
                if (d > 1f && d < 600f) sum += away / (d * d);
            }
            // Threshold avoids normalising a near-zero sum. With nothing nearby, or pushes
            // cancelling out, the result is zero and the flight offset in PickTarget drops out.
            return sum.sqrMagnitude > 1e-8f ? sum.normalized : Vector3.zero;
        }

        void Start() => target = transform.position;

        void Update()
        {
            // Decrements and tests in one step. rethink starts at 0, so the first frame always
            // picks a target.
            if ((rethink -= Time.deltaTime) <= 0f)
            {
                rethink = Random.Range(25f, 50f);
                // Fleeing is decided once per rethink, so a herd that has left the city's reach
                // keeps its flight target until the next rethink.
                bool flee = NearCity(transform.position, keepAway);
                target = PickTarget(flee);
            }
            Vector3 to = target - transform.position;
            to.y = 0f;
            // Re-evaluated every frame, unlike flee. The herd trots at 1.6 m/s while within
            // keepAway of a road or building and grazes at 0.35 m/s otherwise.
            float speed = NearCity(transform.position, keepAway) ? 1.6f : 0.35f;
            // Within 1 m of the target the herd stops, so it does not jitter around the exact
            // spot.
            if (to.magnitude > 1f)
                transform.position += to.normalized * Mathf.Min(speed * Time.deltaTime, to.magnitude);
            Vector3 p = transform.position;
            // Height is always snapped to the ground after the flat move, so movement stays
            // horizontal and terrain height alone decides y.
            p.y = RoadCurve.Ground(p);
            transform.position = p;
        }

        /// <summary>
        /// A fresh spot within reach that suits the herd: high ground for
        /// mountain herds, low land otherwise. Spots near cities and roads
        /// score badly; a fleeing herd is pushed away from the city.
        /// </summary>
        private Vector3 PickTarget(bool flee)
        {
            Vector3 best = transform.position;
            // best starts at the current position. If all 16 candidates are rejected (outside the
            // map bound or unsuitable), the herd stays where it is.
            float bestScore = float.MinValue;
            Vector3 away = flee ? AwayFromCity(transform.position) : Vector3.zero;
            for (int i = 0; i < 16; i++)
            {
                // A fleeing herd samples a wider disc (260 m against 140 m) that is also shifted
                // 200 m along the away direction.
                Vector2 r = Random.insideUnitCircle * (flee ? 260f : 140f);
                Vector3 cand = transform.position + new Vector3(r.x, 0f, r.y)
                    + away * 200f;
                // Keeps targets inside a ±1420 m square, slightly inside the ±1400 m area used
                // when spawning herds.
                if (Mathf.Abs(cand.x) > 1420f || Mathf.Abs(cand.z) > 1420f) continue;
                if (!Suitable(cand)) continue;
                float ground = RoadCurve.Ground(cand);
                // Mountain herds favour height directly. Others favour ground near 8 m, e.g.
                // ground 20 gives -12 and ground 8 gives 0.
                float height = mountains ? ground : -Mathf.Abs(ground - 8f);
                // With height scaled by 0.05, a 20 m height difference equals the full range of
                // the random term, so the choice is biased but not deterministic.
                float score = height * 0.05f + Random.value;
                // The penalty far exceeds any height score, so a spot near a city wins only when
                // every candidate is near a city.
                if (NearCity(cand, keepAway)) score -= 100f;
                if (score > bestScore) { bestScore = score; best = cand; }
            }
            return best;
        }

        /// <summary>Out of the water and off steep rock.</summary>
        private bool Suitable(Vector3 p)
        {
            if (WaterSurface.IsWater(p, 1.5f)) return false;
            Terrain terrain = Terrain.activeTerrain;
            // Without an active terrain only the water test applies.
            if (terrain == null) return true;
            Vector3 local = p - terrain.transform.position;
            Vector3 size = terrain.terrainData.size;
            // GetSteepness takes coordinates normalised to 0-1 across the terrain, not world
            // units.
            float u = local.x / size.x;
            float v = local.z / size.z;
            float steep = terrain.terrainData.GetSteepness(u, v);
            // Steepness is in degrees. Mountain herds accept slopes up to 42°, other herds up to
            // 24°.
            return steep < (mountains ? 42f : 24f);
        }

        /// <summary>Inside the home area.</summary>
        public bool Contains(Vector3 point)
        {
            Vector3 d = point - transform.position;
            d.y = 0f;
            return d.magnitude <= radius && !WaterSurface.IsWater(point, 1f);
        }

        /// <summary>An outside place where these animals can be found.</summary>
        public Vector3 RandomPoint()
        {
            // The 0.9 factor keeps spawned animals slightly inside the radius that Contains
            // checks.
            Vector2 r = Random.insideUnitCircle * radius * 0.9f;
            return transform.position + new Vector3(r.x, 0f, r.y);
        }
    }

    /// <summary>
    /// Places the wild animals in the outlying areas: mountain goats on the
    /// hills, grazing sheep in the steppe. They carry no colliders.
    /// </summary>
    public class WildlifeSystem : MonoBehaviour
    {
        [SerializeField] private int goatHerds = 7;
        [SerializeField] private int sheepHerds = 6;
        [SerializeField] private int seed = 2026;
        [SerializeField] private GameObject[] goatPrefabs;
        [SerializeField] private GameObject[] sheepPrefabs;

        public int Animals { get; private set; }

        void Start()
        {
            Transform root = new GameObject("Wildtiere").transform;
            // A fixed seed gives the same herd placement on every start. Goats are spawned first
            // and share the generator with the sheep, so changing goat settings also moves the
            // sheep.
            System.Random rng = new System.Random(seed);
            Spawn(root, rng, goatPrefabs, goatHerds, true, 3, 7);
            Spawn(root, rng, sheepPrefabs, sheepHerds, false, 6, 12);
        }

        private void Spawn(Transform root, System.Random rng, GameObject[] prefabs,
            int herds, bool mountains, int min, int max)
        {
            if (prefabs == null || prefabs.Length == 0) return;
            for (int h = 0; h < herds; h++)
            {
                // A place in the outlying areas: goats on the hills, sheep in
                // the flat steppe. Cities, roads and the sea are avoided.
                Vector3 center = Vector3.zero;
                bool found = false;
                // Up to 200 random tries per herd. A herd with no valid spot is skipped, so fewer
                // herds than requested can appear.
                for (int t = 0; t < 200 && !found; t++)
                {
                    // Uniform over a 2800 m square centred on the world origin, i.e. ±1400 m.
                    float x = (float)(rng.NextDouble() - 0.5) * 2800f;
                    float z = (float)(rng.NextDouble() - 0.5) * 2800f;
                    Vector3 p = new Vector3(x, 0f, z);
                    float ground = RoadCurve.Ground(p);
                    if (WaterSurface.IsWater(p, 2f)) continue;
                    // Sheep also need to be at least 600 m from the world origin.
                    bool landOk = mountains ? ground >= 35f : ground <= 30f && p.magnitude >= 600f;
                    if (!landOk) continue;
                    // Spawning uses 350 m, more than the default keepAway of 300 m, so a new herd
                    // does not start out fleeing.
                    if (WildHerd.NearCity(p, 350f)) continue;
                    center = p;
                    found = true;
                }
                if (!found) continue;
                WildHerd pen = new GameObject(mountains ? "Wildziegen" : "Schafherde")
                    .AddComponent<WildHerd>();
                pen.transform.SetParent(root, false);
                pen.transform.position = new Vector3(
                    center.x, RoadCurve.Ground(center), center.z);
                pen.mountains = mountains;
                pen.radius = mountains ? 18f : 26f;
                int n = rng.Next(min, max + 1);
                for (int i = 0; i < n; i++)
                {
                    GameObject prefab = prefabs[rng.Next(prefabs.Length)];
                    Vector3 p = pen.RandomPoint();
                    // The small lift keeps the animal from sinking into the ground.
                    p.y = RoadCurve.Ground(p) + 0.08f;
                    GameObject animal = Instantiate(prefab, p,
                        Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f), pen.transform);
                    // Wild animals do not block the paths.
                    foreach (Collider c in animal.GetComponentsInChildren<Collider>())
                        Destroy(c);
                    animal.AddComponent<AnimalWander>().Pen = pen;
                    Animals++;
                }
            }
        }
    }
}
