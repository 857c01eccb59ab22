/*
 * Once the PlacedBuilding found among its parents is complete, or on the first frame if there is
 * none, fills a rectangle around a local center with a set number of randomly chosen animal
 * prefabs. Each animal is parented to the pen, loses its colliders and gets an AnimalWander
 * pointing back here, so RandomPoint and Contains from the IRoamArea side bound where it can go.
 */
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Roads;
using UnityEngine;

namespace QuaveLor.World
{
    // Weide, damit eine Ortsansicht nicht leer aussieht. Die Tiere sind Vortäuschung – sie kosten nichts
    // und bringen nichts.
    public class AnimalPen : MonoBehaviour, IRoamArea
    {
        [SerializeField] private Vector3 localCenter;
        [SerializeField] private Vector2 size = new Vector2(10f, 10f);
        [SerializeField] private GameObject[] prefabs;
        [SerializeField] private int count = 5;

        private PlacedBuilding building;
        private bool spawned;
        private readonly List<GameObject> animals = new List<GameObject>();

        /// <summary>
        /// Only takes effect if called before the first spawn; once the spawned flag is set, Update
        /// never reads these values again.
        /// </summary>
        public void Configure(Vector3 center, Vector2 areaSize, GameObject[] animalPrefabs, int animalCount)
        {
            localCenter = center;
            size = areaSize;
            prefabs = animalPrefabs;
            count = animalCount;
        }

        private void Start() => building = GetComponentInParent<PlacedBuilding>();

        // Nicht im Bau besiedeln: erst wenn das Gebäude fertig ist, kommen die Tiere.
        private void Update()
        {
            if (spawned || prefabs == null || prefabs.Length == 0) return;
            if (building != null && !building.IsComplete) return;

            // Set before the loop, so null prefab entries that Spawn skips are never retried and
            // the pen may end up with fewer than count animals.
            spawned = true;
            for (int i = 0; i < count; i++) Spawn(prefabs[Random.Range(0, prefabs.Length)]);
        }

        private void Spawn(GameObject prefab)
        {
            if (prefab == null) return;
            var animal = Instantiate(prefab, transform);
            animal.transform.position = RandomPoint();
            animal.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);

            // Kein Pfad und keine Kollision: eine Vortäuschung kann niemanden den Weg versperren.
            foreach (var col in animal.GetComponentsInChildren<Collider>()) Destroy(col);

            animal.AddComponent<AnimalWander>().Pen = this;
            animals.Add(animal);
        }

        /// <summary>
        /// Keeps a 1 m margin on each side: with size (10, 10) the offsets stay within ±4 m of
        /// localCenter. The height comes from the ground plus 0.08 m, not from localCenter.y.
        /// </summary>
        public Vector3 RandomPoint()
        {
            var local = localCenter + new Vector3(Random.Range(-0.5f, 0.5f) * (size.x - 2f), 0f,
                                                  Random.Range(-0.5f, 0.5f) * (size.y - 2f));
            var world = transform.TransformPoint(local);
            world.y = RoadCurve.Ground(world) + 0.08f;
            return world;
        }

        /// <summary>
        /// Uses a 0.8 m inset, slightly looser than the 1 m inset of RandomPoint, so for sizes
        /// above 2 m every point RandomPoint returns also passes here; height is ignored.
        /// </summary>
        public bool Contains(Vector3 world)
        {
            var local = transform.InverseTransformPoint(world) - localCenter;
            return Mathf.Abs(local.x) < size.x * 0.5f - 0.8f && Mathf.Abs(local.z) < size.y * 0.5f - 0.8f;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawWireCube(localCenter, new Vector3(size.x, 1f, size.y));
        }
    }
}
