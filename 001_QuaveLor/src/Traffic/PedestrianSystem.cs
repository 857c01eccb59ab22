/*
 * Keeps a crowd of walking figures moving over the road graph, skipping highway segments. Each
 * frame Update works out a target head count from population, night, hour and weather, spawns or
 * removes at most one walker, then steps every walker along its segment and picks a random
 * connected segment at each junction. Place sets the figure on the sidewalk offset and swings the
 * limbs of primitive-built figures. CreateWalker uses a library prefab when one is available and
 * otherwise builds a figure from primitives. Awake has to run before any spawn, because it creates
 * the shared property block and the parent transform.
 */
using System.Collections.Generic;
using UnityEngine;
using QuaveLor.Core;
using QuaveLor.Roads;
using QuaveLor.Building;
using QuaveLor.World;

namespace QuaveLor.Traffic
{
    public class PedestrianSystem : MonoBehaviour
    {
        [SerializeField] private RoadGraph graph;
        [SerializeField] private GameClock clock;
        [SerializeField] private CharacterLibrary library;
        [SerializeField] private Material skin;
        [SerializeField] private Material clothing;
        /// <summary>
        /// Hard cap on the target count computed in Update.
        /// </summary>
        [SerializeField] private int maxPeople = 160;
        [SerializeField] private float peoplePerResident = 0.15f;

        /// <summary>
        /// A single block is reused for every primitive; its colour is set just before each
        /// SetPropertyBlock call.
        /// </summary>
        private MaterialPropertyBlock block;
        private readonly List<Walker> walkers = new List<Walker>();
        /// <summary>
        /// Scratch lists are cleared and refilled on each use rather than allocated per call.
        /// </summary>
        private readonly List<RoadSegment> walkable = new List<RoadSegment>();
        private readonly List<RoadSegment> options = new List<RoadSegment>();
        private Transform root;
        /// <summary>
        /// Stays 0 when no library is assigned.
        /// </summary>
        private int speedHash;

        private void Awake()
        {
            block = new MaterialPropertyBlock();
            root = new GameObject("Fussgaenger").transform;
            if (library != null) speedHash = Animator.StringToHash(library.speedParameter);
        }

        private void Update()
        {
            if (graph == null) return;
            // Without a clock the hour falls back to noon.
            float t = clock != null ? clock.TimeOfDay : 12f;
            // Lerp clamps its parameter, so the factor runs from 1.2 with no night down to 0.25 in
            // full night.
            float nacht = Mathf.Lerp(1.2f, 0.25f, DayNightCycle.Night);
            // Example: 1000 residents times 0.15 is 150; times 1.2 is 180; with a full hour factor
            // and weather factor 1 that is 180, plus 4 is 184, capped to 160. The +4 keeps a few
            // walkers even with no population.
            int ziel = Mathf.Min(maxPeople,
                Mathf.RoundToInt(CityStats.Population * peoplePerResident * nacht * Mathf.Lerp(0.6f, 1f, LaneMath.HourFactor(t) / 1.7f) * WeatherEffects.OutdoorFactor) + 4);
            // The count changes by one per frame. Removal waits until the count is more than 8
            // over the target, so small swings in the target don't cause spawn and remove churn.
            // The oldest walker goes first.
            if (walkers.Count < ziel) Spawn();
            else if (walkers.Count > ziel + 8) Remove(walkers[0]);

            float dt = Time.deltaTime;
            // The loop runs backwards because Step may remove the current walker from the list.
            for (int i = walkers.Count - 1; i >= 0; i--) Step(walkers[i], dt);
        }

        private void Spawn()
        {
            // Rebuilt on every spawn so that segments added or removed since the last spawn are
            // taken into account. Segments without a type count as walkable.
            walkable.Clear();
            foreach (RoadSegment s in graph.Segments)
                if (s.type == null || !s.type.isHighway) walkable.Add(s);
            if (walkable.Count == 0) return;

            // Der Fußgänger gehört zu einem Bewohner, falls einer draußen unterwegs ist.
            Citizens.Citizen citizen = Citizens.CitizenSystem.Instance != null
                ? Citizens.CitizenSystem.Instance.PickOutdoor() : null;
            // The citizen may be null; the walker is then anonymous.
            Walker w = CreateWalker(citizen);
            w.Citizen = citizen;
            w.Segment = walkable[Random.Range(0, walkable.Count)];
            w.Forward = Random.value < 0.5f;
            // The walker starts at a random point along the segment rather than at a node.
            w.Distance = Random.Range(0f, w.Segment.length);
            w.Speed = Random.Range(1.1f, 1.6f);
            w.Phase = Random.value * 10f;
            walkers.Add(w);
            // A dt of 0 places the figure without advancing its limb phase.
            Place(w, 0f);
        }

        private void Remove(Walker w)
        {
            walkers.Remove(w);
            // The walker is already out of the list, so it won't be stepped again before the
            // deferred Destroy takes effect.
            Destroy(w.Transform.gameObject);
        }

        private void Step(Walker w, float dt)
        {
            // A walker whose segment has been deleted from the graph is removed.
            if (w.Segment == null || graph.Segment(w.Segment.id) == null) { Remove(w); return; }
            // Frozen walkers are neither moved nor re-placed, so they stay where SetFrozen left
            // them.
            if (w.Frozen) return;
            w.Distance += w.Speed * dt;
            // Any overshoot past the end is dropped, because Distance is reset to 0 below.
            if (w.Distance >= w.Segment.length)
            {
                int end = w.Forward ? w.Segment.b : w.Segment.a;
                RoadNode node = graph.Node(end);
                options.Clear();
                if (node != null)
                    foreach (int id in node.segments)
                    {
                        RoadSegment s = graph.Segment(id);
                        // The current segment is skipped so a walker only reverses at a dead end.
                        if (s == w.Segment) continue;
                        if (s.type == null || !s.type.isHighway) options.Add(s);
                    }
                // At a dead end the walker turns around and walks the same segment back from the
                // far end.
                if (options.Count == 0) { w.Forward = !w.Forward; }
                else
                {
                    w.Segment = options[Random.Range(0, options.Count)];
                    // Forward is true when the new segment starts at the junction node, so the
                    // walker moves away from it either way.
                    w.Forward = w.Segment.a == end;
                }
                w.Distance = 0f;
            }
            Place(w, dt);
        }

        private void Place(Walker w, float dt)
        {
            Vector3 p = LaneMath.Point(graph, w.Segment, w.Forward, w.Distance,
                LaneMath.SidewalkOffset(w.Segment), out Vector3 dir);
            RoadTypeDefinition type = w.Segment.type;
            // The figure is lifted 0.15 onto curb height on footpaths and on non-highway roads
            // whose sidewalk is at least 0.5 wide.
            if (type != null && (type.footpath || (type.sidewalkWidth >= 0.5f && !type.isHighway)))
                p.y += 0.15f;
            w.Transform.SetPositionAndRotation(p, Quaternion.LookRotation(dir));
            w.Phase += dt * w.Speed * 4.2f;
            // The phase still advances for animated models, but only primitive figures get their
            // limbs set by hand.
            if (w.Animator != null || w.LegL == null) return;   // die Charakter-Animation übernimmt die Beine
            // Legs swing ±28 degrees in opposite directions, and arms swing opposite to the leg on
            // their side at 0.8 of that amplitude.
            float swing = Mathf.Sin(w.Phase) * 28f;
            w.LegL.localRotation = Quaternion.Euler(swing, 0f, 0f);
            w.LegR.localRotation = Quaternion.Euler(-swing, 0f, 0f);
            w.ArmL.localRotation = Quaternion.Euler(-swing * 0.8f, 0f, 0f);
            w.ArmR.localRotation = Quaternion.Euler(swing * 0.8f, 0f, 0f);
        }

        /// <summary>Die Fußgänger, die gerade durch die Stadt laufen.</summary>
        public IReadOnlyList<Walker> Walkers => walkers;
        public int PeopleCount => walkers.Count;

        /// <summary>Der Fußgänger am nächsten an einem Punkt, innerhalb des Radius.</summary>
        public Walker FindNearest(Vector3 position, float radius)
        {
            Walker best = null;
            // Starting at the radius means only walkers strictly inside it can win; the result is
            // null if none are.
            float bestDist = radius;
            foreach (Walker w in walkers)
            {
                float d = Vector3.Distance(w.Transform.position, position);
                if (d < bestDist) { bestDist = d; best = w; }
            }
            return best;
        }

        /// <summary>
        /// Hält einen Fußgänger an oder lässt ihn wieder weitergehen.
        /// </summary>
        public void SetFrozen(Walker w, bool frozen, Vector3 lookAt)
        {
            if (w == null || w.Transform == null) return;
            w.Frozen = frozen;
            if (frozen)
            {
                // The look direction is flattened so the figure only turns around the vertical
                // axis. Targets closer than 0.1 units leave the rotation unchanged.
                Vector3 dir = lookAt - w.Transform.position;
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.01f) w.Transform.rotation = Quaternion.LookRotation(dir);
            }
            // Only a Bool speed parameter is toggled here; a Float one keeps the value set at
            // creation.
            if (w.Animator != null)
                foreach (var p in w.Animator.parameters)
                    if (p.nameHash == speedHash && p.type == AnimatorControllerParameterType.Bool)
                        w.Animator.SetBool(speedHash, !frozen);
            if (frozen && w.LegL != null)
            {
                // Beine und Arme gerade ziehen, wenn nichts mehr die Animation treibt.
                w.ArmL.localRotation = w.ArmR.localRotation = w.LegR.localRotation = w.LegL.localRotation =
                    Quaternion.identity;
            }
        }

        /// <summary>
        /// Per-walker state. Distance is measured along Segment in the direction given by Forward
        /// and resets at each junction. The limb transforms are set only for primitive figures.
        /// </summary>
        public class Walker
        {
            public Citizens.Citizen Citizen;
            public bool Frozen;
            public Transform Transform;
            public RoadSegment Segment;
            public bool Forward;
            public float Distance;
            public float Speed;
            public float Phase;
            public Transform LegL, LegR, ArmL, ArmR;
            public Animator Animator;       // vorhanden, wenn das Modell eine Animation mitbringt
        }

        private static readonly Color[] Clothes =
        {
            new Color(0.1f, 0.12f, 0.2f), new Color(0.6f, 0.1f, 0.1f), new Color(0.85f, 0.85f, 0.82f),
            new Color(0.2f, 0.35f, 0.2f), new Color(0.45f, 0.35f, 0.25f), new Color(0.15f, 0.15f, 0.15f),
            new Color(0.3f, 0.45f, 0.7f), new Color(0.7f, 0.55f, 0.2f)
        };

        private static readonly Color[] SkinTones =
        {
            new Color(0.95f, 0.8f, 0.68f), new Color(0.87f, 0.68f, 0.55f), new Color(0.65f, 0.47f, 0.35f),
            new Color(0.42f, 0.29f, 0.2f)
        };

        /// <summary>
        /// Prefab path: the figure is scaled, stripped of colliders and set walking. Fallback path:
        /// a torso, a head and four pivoted limbs are built.
        /// </summary>
        private Walker CreateWalker(Citizens.Citizen citizen)
        {
            // Bevorzugt ein animiertes Menschenmodell. Wenn noch keines installiert
            // ist, geht es weiter unten mit dem bewährten Klötzchen-Menschen.
            if (library != null && library.HasCharacters)
            {
                GameObject prefab = library.Random();
                GameObject inst = Object.Instantiate(prefab, root);
                // Anpassbare Advanced-People-Modelle werden zufällig eingekleidet.
                if (AdvancedPeopleAdapter.IsCustomizable(prefab))
                    AdvancedPeopleAdapter.Randomize(inst, citizen?.Female);
                // Multiplies the prefab's own scale rather than replacing it.
                inst.transform.localScale *= library.scale;
                foreach (Collider c in inst.GetComponentsInChildren<Collider>()) Destroy(c);

                Animator anim = inst.GetComponentInChildren<Animator>();
                // Completely culled animators stop updating off screen, and skinned meshes keep
                // their bounds instead of recomputing them off screen.
                if (anim != null) anim.cullingMode = AnimatorCullingMode.CullCompletely;
                foreach (SkinnedMeshRenderer smr in inst.GetComponentsInChildren<SkinnedMeshRenderer>())
                    smr.updateWhenOffscreen = false;

                if (anim != null)
                    foreach (AnimatorControllerParameter p in anim.parameters)
                        if (p.nameHash == speedHash)
                        {
                            // The speed parameter is set to true if it is a Bool and to 1.3 if it
                            // is a Float; any other type is left alone.
                            if (p.type == AnimatorControllerParameterType.Bool) anim.SetBool(speedHash, true);
                            else if (p.type == AnimatorControllerParameterType.Float) anim.SetFloat(speedHash, 1.3f);
                        }

                return new Walker { Transform = inst.transform, Animator = anim };
            }

            GameObject go = new GameObject("Fussgaenger");
            go.transform.SetParent(root, false);
            // Each fallback figure gets a random overall size between 92 and 108 percent.
            float size = Random.Range(0.92f, 1.08f);
            go.transform.localScale = Vector3.one * size;

            // The shirt is lightened toward white by up to 15 percent, so equal palette picks
            // still differ slightly.
            Color shirt = Color.Lerp(Clothes[Random.Range(0, Clothes.Length)], Color.white, Random.value * 0.15f);
            Color pants = Clothes[Random.Range(0, Clothes.Length)];
            Color skinC = SkinTones[Random.Range(0, SkinTones.Length)];

            // Torso centre at 1.18 and head at 1.66 sit above the hip joints at 0.9 and the
            // shoulder joints at 1.44.
            Part(go.transform, PrimitiveType.Capsule, new Vector3(0f, 1.18f, 0f), new Vector3(0.42f, 0.34f, 0.26f), clothing, shirt);
            Part(go.transform, PrimitiveType.Sphere, new Vector3(0f, 1.66f, 0f), new Vector3(0.22f, 0.25f, 0.23f), skin, skinC);

            return new Walker
            {
                Transform = go.transform,
                LegL = Limb(go.transform, new Vector3(-0.1f, 0.9f, 0f), 0.85f, 0.13f, clothing, pants),
                LegR = Limb(go.transform, new Vector3(0.1f, 0.9f, 0f), 0.85f, 0.13f, clothing, pants),
                ArmL = Limb(go.transform, new Vector3(-0.27f, 1.44f, 0f), 0.62f, 0.09f, clothing, shirt),
                ArmR = Limb(go.transform, new Vector3(0.27f, 1.44f, 0f), 0.62f, 0.09f, clothing, shirt)
            };
        }

        /// <summary>
        /// The capsule hangs below an empty pivot at the joint, so rotating the returned pivot
        /// swings the limb around the joint. Unity's capsule is 2 units tall, so a y scale of
        /// length*0.5 gives the requested length; legs of 0.85 from 0.9 end at 0.05.
        /// </summary>
        private Transform Limb(Transform parent, Vector3 joint, float length, float thickness, Material mat, Color color)
        {
            Transform pivot = new GameObject("Gelenk").transform;
            pivot.SetParent(parent, false);
            pivot.localPosition = joint;
            Part(pivot, PrimitiveType.Capsule, new Vector3(0f, -length * 0.5f, 0f),
                new Vector3(thickness, length * 0.5f, thickness), mat, color);
            return pivot;
        }

        private void Part(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material mat, Color color)
        {
            GameObject prim = GameObject.CreatePrimitive(type);
            // The primitive's collider is removed so the figure carries none.
            Object.Destroy(prim.GetComponent<Collider>());
            prim.transform.SetParent(parent, false);
            prim.transform.localPosition = pos;
            prim.transform.localScale = scale;
            Renderer r = prim.GetComponent<Renderer>();
            // A shared material plus a per-renderer property block gives each part its own colour
            // without creating material copies.
            r.sharedMaterial = mat;
            block.SetColor("_BaseColor", color);
            r.SetPropertyBlock(block);
        }
    }
}
