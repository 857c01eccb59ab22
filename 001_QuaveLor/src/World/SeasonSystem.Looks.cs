using UnityEngine;

namespace QuaveLor.World
{
    public partial class SeasonSystem
    {
        private static readonly Color AutumnLeaf = new Color(0.80f, 0.42f, 0.10f);
        private static readonly Color BareLeaf = new Color(0.40f, 0.31f, 0.20f);
        private static readonly Color BareGround = new Color(0.55f, 0.47f, 0.33f);

        /// <summary>
        /// Schnee, Herbstlaub und kahlen Boden auf die Materialien legen: die Schneegruppen, das
        /// Laubmaterial und die Bodenschichten des Geländes.
        /// </summary>
        private void Apply()
        {
            // The textures are built on first use; the leaf system waits for a material to show.
            if (snowTexture == null) snowTexture = SnowTexture(256);
            if (leafTexture == null) leafTexture = LeafTexture(256);
            if (fallingLeaves == null) BuildLeafParticles();

            if (groups != null)
            {
                foreach (SnowGroup g in groups)
                {
                    if (g == null || g.materials == null) continue;
                    // Roads keep less snow once a road depot clears them.
                    bool road = g.name != null && g.name.StartsWith("Stra", System.StringComparison.OrdinalIgnoreCase);
                    float amount = (road ? RoadSnow : SnowCover) * g.strength;
                    foreach (Material m in g.materials)
                    {
                        Remember(m);
                        if (m == null || !original.ContainsKey(m)) continue;
                        ApplySnow(m, original[m], amount);
                    }
                }
            }

            ApplyLeaves();
            ApplyGround();
        }

        /// <summary>Laub färbt sich im Herbst und wird zum Winter hin braun.</summary>
        private void ApplyLeaves()
        {
            Remember(leaves);
            if (leaves == null || !original.ContainsKey(leaves)) return;
            bool hasMap = leaves.HasProperty("_BaseMap");
            if (!originalTexture.ContainsKey(leaves)) originalTexture[leaves] = hasMap ? leaves.GetTexture("_BaseMap") : null;
            float look = Mathf.Max(Autumn, Bare);
            if (look <= 0.001f)
            {
                if (hasMap) leaves.SetTexture("_BaseMap", originalTexture[leaves]);
                leaves.SetColor(BaseColor, original[leaves]);
                return;
            }
            // The target is what the player should see on average, starting from the summer look.
            Color target = Color.Lerp(average[leaves], AutumnLeaf, Autumn);
            target = Color.Lerp(target, BareLeaf, Bare);
            target.a = original[leaves].a;
            if (hasMap)
            {
                // The grey leaf texture averages LeafMean, so the tint is raised by its inverse.
                leaves.SetTexture("_BaseMap", leafTexture);
                Color tint = target * (1f / LeafMean);
                tint.a = original[leaves].a;
                leaves.SetColor(BaseColor, tint);
            }
            else
            {
                leaves.SetColor(BaseColor, target);
            }
        }

        /// <summary>Bodenschichten des Geländes: kahl im Winterhalbjahr, darüber der Schnee.</summary>
        private void ApplyGround()
        {
            if (layers == null || layers.Length == 0)
            {
                var terrain = Terrain.activeTerrain;
                if (terrain == null || terrain.terrainData == null) return;
                layers = terrain.terrainData.terrainLayers;
                layerTexture = new Texture2D[layers.Length];
                layerOriginal = new Vector4[layers.Length];
                layerAverage = new Color[layers.Length];
                for (int i = 0; i < layers.Length; i++)
                {
                    if (layers[i] == null) continue;
                    layerTexture[i] = layers[i].diffuseTexture;
                    layerOriginal[i] = layers[i].diffuseRemapMax;
                    Vector4 o = layerOriginal[i];
                    layerAverage[i] = AverageOf(layerTexture[i]) * new Color(o.x, o.y, o.z, 1f);
                }
            }

            for (int i = 0; i < layers.Length; i++)
            {
                TerrainLayer layer = layers[i];
                if (layer == null) continue;
                Vector4 o = layerOriginal[i];
                Color baseTint = new Color(o.x, o.y, o.z, o.w);
                Color avg = layerAverage[i];
                // Bare ground reaches at most 60 percent of the dead-grass colour.
                Color tint = Color.Lerp(baseTint, Multiply(baseTint, avg, BareGround), Bare * 0.6f);
                float amount = SnowCover;
                // As with the materials, the snow texture only replaces a layer that has its own.
                bool useSnow = amount >= SnowSwap && snowTexture != null && layerTexture[i] != null;
                layer.diffuseTexture = useSnow ? snowTexture : layerTexture[i];
                if (useSnow) tint = SnowColor * Mathf.Lerp(0.85f, 1f, Mathf.InverseLerp(SnowSwap, 1f, amount));
                else tint = Color.Lerp(tint, Multiply(tint, avg, Light(avg)), Mathf.Clamp01(amount / SnowSwap) * 0.8f);
                layer.diffuseRemapMax = new Vector4(tint.r, tint.g, tint.b, o.w);
            }
        }

        /// <summary>Alle Materialien und Bodenschichten in ihren ursprünglichen Zustand zurücksetzen.</summary>
        private void Restore()
        {
            foreach (var pair in original)
            {
                if (pair.Key != null) pair.Key.SetColor(BaseColor, pair.Value);
            }
            foreach (var pair in originalTexture)
            {
                if (pair.Key != null && pair.Key.HasProperty("_BaseMap")) pair.Key.SetTexture("_BaseMap", pair.Value);
            }
            if (layers != null)
            {
                for (int i = 0; i < layers.Length; i++)
                {
                    if (layers[i] == null) continue;
                    layers[i].diffuseTexture = layerTexture[i];
                    layers[i].diffuseRemapMax = layerOriginal[i];
                }
            }
        }
    }
}
