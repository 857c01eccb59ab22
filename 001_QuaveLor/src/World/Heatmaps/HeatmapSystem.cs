/*
 * Builds map overlays that tint the ground by service reach or city data. CoverageLayer splats a
 * glow around every building of its source roles and marks which cells are shown. HeatmapSystem
 * keeps the registered layers keyed by Id, toggles one active, and while in build view recomputes
 * it every two unscaled seconds into a 128×128 grid. It then colours the grid into a texture laid
 * on a terrain-following mesh. The grid, texture, mesh and material are created lazily on the
 * first refresh, so nothing is drawn until a layer is shown.
 */
using System;
using System.Collections.Generic;
using QuaveLor.Building;
using QuaveLor.Citizens;
using QuaveLor.Core;
using QuaveLor.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuaveLor.World.Heatmaps
{
    /// <summary>A "how well is the area covered" layer: every building of one role throws a gentle glow a defined
    /// distance around it; the colour shows where the district has its service. Used for all the emergency, health
    /// and education views.</summary>
    public sealed class CoverageLayer : HeatmapLayer
    {
        readonly string id, name, description, unlockKey, missingName;
        /// <summary>
        /// Each pair is a building role and its splat radius in world units; both Note and Compute
        /// walk every pair.
        /// </summary>
        readonly (BuildingRole Role, float Radius)[] sources;

        /// <summary>Extra splats per building (called with the definition) - e.g. a hospital's own catchment.</summary>
        public Func<BuildingDefinition, float> Extra;

        public CoverageLayer(string id, string name, string description, string unlockKey, string missingName,
                             params (BuildingRole Role, float Radius)[] sources)
        {
            this.id = id; this.name = name; this.description = description; this.unlockKey = unlockKey;
            this.missingName = missingName; this.sources = sources;
        }

        public override string Id => id;
        public override string Name => name;
        public override string Group => "Dienste";
        public override string Description => description;
        public override bool HigherIsBetter => true;
        public override bool FadeLow => false;
        public override string LowLabel => "nicht versorgt";
        public override string HighLabel => "gut versorgt";

        public override string Note
        {
            get
            {
                // Returns no note as soon as any source role has a building, or, when Extra is
                // set, any role-less complete building gets a positive Extra radius; otherwise the
                // text depends on whether unlockKey is unlocked.
                foreach ((BuildingRole Role, float Radius) s in sources) if (CityStats.WithRole(s.Role).Count > 0) return null;
                if (Extra != null)
                    foreach (PlacedBuilding b in CityStats.Complete)
                        if (b.Definition != null && b.Definition.Role == BuildingRole.Keine && Extra(b.Definition) > 0f) return null;
                return UnlockManager.IsUnlocked(unlockKey) ? $"Noch keine {missingName} gebaut." : "Noch nicht verfügbar – kommt, wenn die Stadt wächst.";
            }
        }

        public override void Compute(HeatmapGrid g)
        {
            foreach ((BuildingRole Role, float Radius) s in sources)
            {
                // Police reach never falls below CrimeSystem.PoliceRadius, so the 160 given for
                // the police layer is raised whenever the crime radius is larger.
                float radius = s.Role == BuildingRole.Polizeiwache ? Mathf.Max(s.Radius, CrimeSystem.PoliceRadius) : s.Radius;
                foreach (PlacedBuilding b in CityStats.WithRole(s.Role)) g.Splat(b.transform.position, radius, 1f, true);
            }
            if (Extra != null)
                foreach (PlacedBuilding b in CityStats.Complete)
                {
                    // Extra only applies to buildings whose role is Keine; in the education layer
                    // a role-less building with studentCapacity above zero splats a 700 radius.
                    float r = b.Definition != null && b.Definition.Role == BuildingRole.Keine ? Extra(b.Definition) : 0f;
                    if (r > 0f) g.Splat(b.transform.position, r, 1f, true);
                }

            // Covered ground is shown; bare ground stays untouched so only the actual districts glow.
            for (int i = 0; i < g.Value.Length; i++) g.HasData[i] = g.Value[i] > 0.02f;
            // Cells holding homes or jobs are always shown, even with value 0, so an uncovered
            // district appears red (ColorFor(0)) instead of disappearing.
            foreach (PlacedBuilding b in CityStats.Complete)
            {
                if (b == null || b.Definition == null) continue;
                if (b.Definition.residents > 0 || b.Definition.jobs > 0)
                    if (g.Cell2D(b.transform.position, out int cx, out int cz)) g.HasData[cz * g.Size + cx] = true;
            }
        }
    }

    /// <summary>FM23-style ground heat layers (Idee 1.4): lit up from "how much pollution/happiness/..." data.</summary>
    public class HeatmapSystem : MonoBehaviour
    {
        /// <summary>
        /// The grid, the pixel array and the mesh quads all use this size, so pixel i matches grid
        /// cell i.
        /// </summary>
        const int Resolution = 128;
        const float RefreshSeconds = 2f;
        /// <summary>
        /// Height in world units the overlay mesh sits above the sampled terrain.
        /// </summary>
        const float Lift = 1.2f;

        readonly List<HeatmapLayer> layers = new List<HeatmapLayer>();
        HeatmapGrid grid;
        Texture2D texture;
        Color32[] pixels;
        GameObject view;
        Material material;
        QuaveLor.Core.ViewModeManager viewModes;
        float nextRefresh;
        HeatmapLayer active;

        /// <summary>
        /// Set in Awake; a later instance overwrites it.
        /// </summary>
        public static HeatmapSystem Instance { get; private set; }
        public IReadOnlyList<HeatmapLayer> Layers => layers;
        public HeatmapLayer Active => active;
        public bool PickerOpen { get; set; }
        public event Action Changed;
        public static QuaveLor.Utilities.UtilityNetwork Utilities { get; private set; }
        public static CrimeSystem Crime { get; private set; }

        // Wear-weighted traffic, collected once per frame by all congestion-style layers (avoids a per-tile search).
        static readonly List<(Vector3, float)> trafficSamples = new List<(Vector3, float)>();
        static int trafficFrame = -1;
        /// <summary>
        /// Filled at most once per frame: the first call in a frame clears the list and refills it
        /// from the traffic system, and later calls that frame get the same list. It stays empty
        /// when no traffic system was found.
        /// </summary>
        public static List<(Vector3, float)> Traffic()
        {
            if (trafficFrame != Time.frameCount) { trafficFrame = Time.frameCount; trafficSamples.Clear(); traffic?.CollectCongestion(trafficSamples); }
            return trafficSamples;
        }
        static QuaveLor.Traffic.TrafficSystem traffic;

        void Awake()
        {
            Instance = this;
            Register(new PollutionLayer());
            Register(new NoiseLayer());
            Register(new CrimeLayer());
            Register(new CongestionLayer());
            Register(new HappinessLayer());
            Register(new UnemploymentLayer());
            Register(new HealthLayer());
            Register(new EducationLayer());
            Register(new LandValueLayer());
            Register(new NeighborhoodLayer());

            // Support-service reach: where the district has cover (Idee 5.2 / 5.5).
            Register(new CoverageLayer("abdeckung_polizei", "Polizei", "Reichweite der Polizeiwachen (Streife).",
                "b.Polizeiwache", "Polizeiwache", (BuildingRole.Polizeiwache, 160f)));
            Register(new CoverageLayer("abdeckung_feuer", "Feuerwehr", "Wie schnell die Feuerwehr vor Ort sein kann (Umkreis der Feuerwachen).",
                "b.Feuerwache", "Feuerwache", (BuildingRole.Feuerwache, 1200f)));
            Register(new CoverageLayer("abdeckung_gesundheit", "Ärzte & Kliniken", "Arztpraxen, Hebammen und Krankenhäuser in der Nähe.",
                "b.Arztpraxis", "Arztpraxis", (BuildingRole.Arztpraxis, 600f), (BuildingRole.Hebammenhaus, 500f), (BuildingRole.Krankenhaus, 1600f)));
            Register(new CoverageLayer("abdeckung_bildung", "Schulen", "Kitas, Schulen und Universität in Reichweite.",
                "b.Grundschule", "Schule", (BuildingRole.Kita, 500f), (BuildingRole.Gymnasium, 1200f), (BuildingRole.Universitaet, 3000f))
            { Extra = def => def.studentCapacity > 0 ? 700f : 0f });
        }

        void Start()
        {
            Utilities = FindAnyObjectByType<QuaveLor.Utilities.UtilityNetwork>();
            Crime = FindAnyObjectByType<CrimeSystem>();
            traffic = UnityEngine.Object.FindAnyObjectByType<QuaveLor.Traffic.TrafficSystem>();
            viewModes = FindAnyObjectByType<QuaveLor.Core.ViewModeManager>();
        }

        public void Register(HeatmapLayer layer)
        {
            if (layer == null) return;
            // A layer with an existing Id replaces the old one rather than adding a duplicate.
            layers.RemoveAll(l => l.Id == layer.Id);
            layers.Add(layer);
            Changed?.Invoke();
        }

        public void Show(HeatmapLayer layer)
        {
            // Showing the already active layer turns it off, as does passing null; resetting
            // nextRefresh makes the next Update refresh at once.
            active = ReferenceEquals(layer, active) ? null : layer;
            nextRefresh = 0;
            if (view != null) view.SetActive(active != null);
            Changed?.Invoke();
        }

        /// <summary>
        /// An unknown id finds null, which hides the overlay.
        /// </summary>
        public void Show(string id) => Show(layers.Find(l => l.Id == id));

        void Update()
        {
            Keyboard kb = Keyboard.current;
            // Without a ViewModeManager the system behaves as if always in build mode.
            bool inBuild = viewModes == null || viewModes.Mode == QuaveLor.Core.ViewMode.Build;

            if (inBuild && kb != null && !QuaveLor.Core.UiFocus.IsTyping && kb.hKey.wasPressedThisFrame)
            {
                PickerOpen = !PickerOpen;
                Changed?.Invoke();
            }

            // Outside build mode the overlay is hidden and refreshing pauses until the mode
            // returns.
            if (view != null) view.SetActive(active != null && inBuild);
            if (active == null || !inBuild || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + RefreshSeconds;
            Refresh();
        }

        void EnsureView()
        {
            if (view != null) return;
            Terrain t = Terrain.activeTerrain;
            // Without a terrain the overlay covers a 3000-unit square running from -1500 to 1500
            // on x and z.
            Vector3 origin = t != null ? t.transform.position : new Vector3(-1500f, 0f, -1500f);
            float size = t != null ? t.terrainData.size.x : 3000f;
            grid = new HeatmapGrid(Resolution, new Vector2(origin.x, origin.z), size);

            texture = new Texture2D(Resolution, Resolution, TextureFormat.RGBA32, false) { name = "Heatmap" };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            pixels = new Color32[Resolution * Resolution];

            // A terrain-following mesh: one quad lifted a metre or two above the actual ground, so the tint lines
            // up with what's built on the slopes instead of waving above them.
            int verts = Resolution + 1;
            var vertices = new Vector3[verts * verts];
            var uvs = new Vector2[verts * verts];
            for (int z = 0; z < verts; z++)
                for (int x = 0; x < verts; x++)
                {
                    float wx = origin.x + x * grid.Cell, wz = origin.z + z * grid.Cell;
                    // SampleHeight gives height relative to the terrain, so the terrain's own y is
                    // added back.
                    float h = t != null ? t.SampleHeight(new Vector3(wx, 0f, wz)) + origin.y : 0f;
                    vertices[z * verts + x] = new Vector3(wx, h + Lift, wz);
                    uvs[z * verts + x] = new Vector2(x / (float)Resolution, z / (float)Resolution);
                }
            // Two triangles per cell, six indices each, over a (Resolution+1)² vertex lattice.
            var indices = new int[Resolution * Resolution * 6];
            int k = 0;
            for (int z = 0; z < Resolution; z++)
                for (int x = 0; x < Resolution; x++)
                {
                    // a is the cell's lower-left vertex and b the one directly above it in the
                    // next row.
                    int a = z * verts + x, b = a + verts;
                    indices[k++] = a; indices[k++] = b; indices[k++] = a + 1;
                    indices[k++] = a + 1; indices[k++] = b; indices[k++] = b + 1;
                }

            var mesh = new Mesh { name = "Heatmap", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32, vertices = vertices, uv = uvs, triangles = indices };
            mesh.RecalculateBounds();

            // Falls back to the URP unlit shader when the sprite shader cannot be found.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Universal Render Pipeline/Unlit");
            // Queue 3005 places the overlay after the default transparent queue of 3000.
            material = new Material(shader) { name = "Heatmap", renderQueue = 3005, mainTexture = texture };

            view = new GameObject("Heatmap");
            view.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = view.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
        }

        void Refresh()
        {
            EnsureView();
            grid.Clear();
            // The grid is cleared first because layers only add to it.
            active.Compute(grid);
            bool higherIsBetter = active.HigherIsBetter;
            for (int i = 0; i < pixels.Length; i++)
            {
                // Cells without data become fully transparent.
                if (!grid.HasData[i]) { pixels[i] = new Color32(0, 0, 0, 0); continue; }
                float raw = grid.Value[i];
                // For lower-is-better layers the value is inverted: raw 0.2 becomes goodness 0.8,
                // a mostly green tint.
                Color c = ColorFor(higherIsBetter ? raw : 1f - raw);
                // With FadeLow, weak values stay faint: raw 0.5 gives 0.5^0.8 ≈ 0.574, so alpha ≈
                // 0.06 + 0.39 × 0.574 ≈ 0.28; otherwise every shown cell uses 0.42.
                float alpha = active.FadeLow ? Mathf.Lerp(0.06f, 0.45f, Mathf.Pow(raw, 0.8f)) : 0.42f;
                c.a = alpha;
                pixels[i] = c;
            }
            texture.SetPixels32(pixels);
            texture.Apply(false);
            view.SetActive(true);
        }

        /// <summary>
        /// Two linear blends meet at yellow: goodness 0.25 lies halfway between red and yellow, and
        /// 0.75 halfway between yellow and green.
        /// </summary>
        public static Color ColorFor(float goodness) // 0 = red, .5 = yellow, 1 = green
        {
            goodness = Mathf.Clamp01(goodness);
            Color red = new Color(0.9f, 0.2f, 0.18f), yellow = new Color(0.98f, 0.82f, 0.25f), green = new Color(0.25f, 0.8f, 0.4f);
            return goodness < 0.5f ? Color.Lerp(red, yellow, goodness * 2f) : Color.Lerp(yellow, green, (goodness - 0.5f) * 2f);
        }

        void OnDestroy()
        {
            // The texture and material were created at runtime, so they are destroyed here along
            // with the system.
            if (texture != null) Destroy(texture);
            if (material != null) Destroy(material);
        }
    }
}
