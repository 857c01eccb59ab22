// Stand-in for the Unity engine: UnityEngine.Terrain, TerrainData (real heightmap: sampling, interpolation, steepness; alphamaps kept) and TerrainLayer.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        private static readonly List<Terrain> all = new List<Terrain>();

        public Terrain()
        {
            all.Add(this);
        }

        /// <summary>The first active, enabled terrain.</summary>
        public static Terrain activeTerrain
        {
            get
            {
                all.RemoveAll(t => t == null);
                foreach (Terrain t in all)
                    if (t.isActiveAndEnabled) return t;
                return null;
            }
        }

        public TerrainData terrainData { get; set; }

        /// <summary>Pushes heightmap changes to rendering; nothing to do here.</summary>
        public void Flush()
        {
        }

        public Vector3 GetPosition() => transform.position;

        /// <summary>Ground height under worldPosition, relative to the terrain's own position.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            TerrainData data = terrainData;
            if (data == null) return 0f;
            Vector3 pos = transform.position, size = data.size;
            float u = size.x != 0f ? (worldPosition.x - pos.x) / size.x : 0f;
            float v = size.z != 0f ? (worldPosition.z - pos.z) / size.z : 0f;
            return data.GetInterpolatedHeight(u, v);
        }
    }

    public sealed class TerrainData : Object
    {
        private int m_Resolution = 33;
        private float[,] m_Heights = new float[33, 33];
        private Vector3 m_Size = new Vector3(1000f, 600f, 1000f);
        private int m_AlphamapResolution = 16;
        private float[,,] m_Alphamaps;
        private TerrainLayer[] m_Layers = Array.Empty<TerrainLayer>();

        /// <summary>Samples per side; setting it starts a new, flat heightmap.</summary>
        public int heightmapResolution
        {
            get { return m_Resolution; }
            set
            {
                // Any value of 1 or more is kept as given in this stub; Unity instead rounds the
                // resolution to a power of two plus one and clamps it to the range 33 to 4097.
                m_Resolution = Math.Max(1, value);
                m_Heights = new float[m_Resolution, m_Resolution];
            }
        }

        public Vector3 size
        {
            get { return m_Size; }
            set { m_Size = value; }
        }

        public int alphamapResolution
        {
            get { return m_AlphamapResolution; }
            set
            {
                m_AlphamapResolution = Math.Max(1, value);
                m_Alphamaps = null;
            }
        }

        public int alphamapLayers => m_Layers.Length;

        public TerrainLayer[] terrainLayers
        {
            get { return (TerrainLayer[])m_Layers.Clone(); }
            set
            {
                m_Layers = value == null ? Array.Empty<TerrainLayer>() : (TerrainLayer[])value.Clone();
                m_Alphamaps = null;
            }
        }

        /// <summary>Heights 0..1 (times size.y) of the block starting at sample (xBase, yBase), indexed [y, x].</summary>
        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            if (xBase < 0 || yBase < 0 || width < 0 || height < 0 || xBase + width > m_Resolution || yBase + height > m_Resolution)
                throw new ArgumentException("Trying to access out-of-bounds terrain height information.");
            var result = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    result[y, x] = m_Heights[yBase + y, xBase + x];
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] heights)
        {
            if (heights == null) throw new ArgumentNullException(nameof(heights));
            int h = heights.GetLength(0), w = heights.GetLength(1);
            if (xBase < 0 || yBase < 0 || xBase + w > m_Resolution || yBase + h > m_Resolution)
                throw new ArgumentException("X or Y base out of bounds. Setting up to " + (xBase + w) + "x" + (yBase + h) + " while map size is " + m_Resolution + "x" + m_Resolution);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    m_Heights[yBase + y, xBase + x] = Mathf.Clamp01(heights[y, x]);
        }

        /// <summary>Height in world units at the sample (x, y).</summary>
        public float GetHeight(int x, int y)
        {
            x = Mathf.Clamp(x, 0, m_Resolution - 1);
            y = Mathf.Clamp(y, 0, m_Resolution - 1);
            return m_Heights[y, x] * m_Size.y;
        }

        /// <summary>Bilinear height in world units at normalised coordinates (0..1 across the terrain, clamped).</summary>
        public float GetInterpolatedHeight(float x, float y)
        {
            if (m_Resolution < 2) return m_Heights[0, 0] * m_Size.y;
            float fx = Mathf.Clamp01(x) * (m_Resolution - 1), fy = Mathf.Clamp01(y) * (m_Resolution - 1);
            int x0 = Math.Min((int)fx, m_Resolution - 2), y0 = Math.Min((int)fy, m_Resolution - 2);
            float tx = fx - x0, ty = fy - y0;
            float h00 = m_Heights[y0, x0], h10 = m_Heights[y0, x0 + 1];
            float h01 = m_Heights[y0 + 1, x0], h11 = m_Heights[y0 + 1, x0 + 1];
            float a = h00 + (h10 - h00) * tx, b = h01 + (h11 - h01) * tx;
            return (a + (b - a) * ty) * m_Size.y;
        }

        /// <summary>Surface normal at normalised coordinates, from the height differences one sample apart.</summary>
        public Vector3 GetInterpolatedNormal(float x, float y)
        {
            if (m_Resolution < 2) return Vector3.up;
            float du = 1f / (m_Resolution - 1);
            float hl = GetInterpolatedHeight(x - du, y), hr = GetInterpolatedHeight(x + du, y);
            float hd = GetInterpolatedHeight(x, y - du), hu = GetInterpolatedHeight(x, y + du);
            float dx = 2f * du * m_Size.x, dz = 2f * du * m_Size.z;
            return new Vector3(-(hr - hl) / dx, 1f, -(hu - hd) / dz).normalized;
        }

        /// <summary>Slope in degrees at normalised coordinates.</summary>
        public float GetSteepness(float x, float y)
        {
            return Vector3.Angle(GetInterpolatedNormal(x, y), Vector3.up);
        }

        /// <summary>Splat weights of the block starting at (x, y), indexed [y, x, layer].</summary>
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            // Unlike SetAlphamaps, this stub does no range check. A block outside the map fails
            // with the array's IndexOutOfRangeException, while Unity throws an ArgumentException.
            float[,,] maps = Alphamaps();
            int layers = maps.GetLength(2);
            var result = new float[height, width, layers];
            for (int j = 0; j < height; j++)
                for (int i = 0; i < width; i++)
                    for (int l = 0; l < layers; l++)
                        result[j, i, l] = maps[y + j, x + i, l];
            return result;
        }

        public void SetAlphamaps(int x, int y, float[,,] map)
        {
            if (map == null) throw new ArgumentNullException(nameof(map));
            float[,,] maps = Alphamaps();
            int h = map.GetLength(0), w = map.GetLength(1), layers = map.GetLength(2);
            if (layers != maps.GetLength(2)) throw new ArgumentException("Invalid alphamap layer count: " + layers + " given, " + maps.GetLength(2) + " expected.");
            if (x < 0 || y < 0 || x + w > m_AlphamapResolution || y + h > m_AlphamapResolution)
                throw new ArgumentException("X or Y base out of bounds.");
            for (int j = 0; j < h; j++)
                for (int i = 0; i < w; i++)
                    for (int l = 0; l < layers; l++)
                        maps[y + j, x + i, l] = map[j, i, l];
        }

        private float[,,] Alphamaps()
        {
            if (m_Alphamaps == null)
            {
                m_Alphamaps = new float[m_AlphamapResolution, m_AlphamapResolution, m_Layers.Length];
                // The first layer covers everything until something else is painted.
                if (m_Layers.Length > 0)
                    for (int j = 0; j < m_AlphamapResolution; j++)
                        for (int i = 0; i < m_AlphamapResolution; i++)
                            m_Alphamaps[j, i, 0] = 1f;
            }
            return m_Alphamaps;
        }
    }

    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector4 diffuseRemapMax { get; set; } = new Vector4(1f, 1f, 1f, 1f);
    }
}
