// Stand-in for the Unity engine: Shader, Material and MaterialPropertyBlock, keeping property values only (nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly object idLock = new object();
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly List<string> idNames = new List<string>();

        public Shader()
        {
        }

        public Shader(string name)
        {
            this.name = name;
        }

        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        /// <summary>The shader of that name (one per name, made again after being destroyed); never null here.</summary>
        public static Shader Find(string name)
        {
            // Any name, even a null or empty one, yields a shader here; Unity's Shader.Find gives
            // null for a shader it cannot find.
            name = name ?? "";
            if (!found.TryGetValue(name, out Shader shader) || shader == null)
                found[name] = shader = new Shader(name);
            return shader;
        }

        /// <summary>A stable id per property name, the same for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (idLock)
            {
                if (name == null) name = "";
                if (ids.TryGetValue(name, out int id)) return id;
                id = idNames.Count + 1;
                idNames.Add(name);
                ids[name] = id;
                return id;
            }
        }

        internal static string IDToName(int id)
        {
            lock (idLock)
            {
                return id >= 1 && id <= idNames.Count ? idNames[id - 1] : null;
            }
        }
    }

    public class Material : Object
    {
        // Property names every material here is taken to have (the common Lit/Unlit ones).
        private static readonly HashSet<string> CommonProperties = new HashSet<string>
        {
            "_BaseColor", "_Color", "_MainTex", "_BaseMap", "_Smoothness", "_Metallic", "_EmissionColor", "_Surface"
        };

        private static readonly Dictionary<string, Dictionary<string, float>> ShaderFloats = new Dictionary<string, Dictionary<string, float>>
        {
            { "Skybox/Procedural", new Dictionary<string, float> { { "_Exposure", 1.3f }, { "_AtmosphereThickness", 1f }, { "_SunSize", 0.04f } } },
        };

        private Dictionary<int, Color> colors;
        private Dictionary<int, float> floats;
        private Dictionary<int, Texture> textures;
        private Dictionary<int, Vector4> vectors;
        private Dictionary<int, Vector2> offsets;
        private HashSet<string> keywords;
        private Dictionary<string, string> tags;
        // Instantiate copies fields as they are, so the collections are made again for each new owner.
        private int keptFor;

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader)
        {
            Own();
            this.shader = shader;
        }

        public Material(Material source)
        {
            Own();
            if (source == null) return;
            source.Own();
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value;
            foreach (var kv in source.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in source.offsets) offsets[kv.Key] = kv.Value;
            foreach (var k in source.keywords) keywords.Add(k);
            foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
        }

        private void Own()
        {
            if (keptFor == GetInstanceID() && colors != null) return;
            keptFor = GetInstanceID();
            colors = colors == null ? new Dictionary<int, Color>() : new Dictionary<int, Color>(colors);
            floats = floats == null ? new Dictionary<int, float>() : new Dictionary<int, float>(floats);
            textures = textures == null ? new Dictionary<int, Texture>() : new Dictionary<int, Texture>(textures);
            vectors = vectors == null ? new Dictionary<int, Vector4>() : new Dictionary<int, Vector4>(vectors);
            offsets = offsets == null ? new Dictionary<int, Vector2>() : new Dictionary<int, Vector2>(offsets);
            keywords = keywords == null ? new HashSet<string>() : new HashSet<string>(keywords);
            tags = tags == null ? new Dictionary<string, string>() : new Dictionary<string, string>(tags);
        }

        public Color color
        {
            get { Own(); return GetColor(colors.ContainsKey(Shader.PropertyToID("_BaseColor")) ? "_BaseColor" : "_Color"); }
            set { SetColor("_Color", value); SetColor("_BaseColor", value); }
        }

        public Texture mainTexture
        {
            get { Own(); return GetTexture(textures.ContainsKey(Shader.PropertyToID("_BaseMap")) ? "_BaseMap" : "_MainTex"); }
            set { SetTexture("_MainTex", value); SetTexture("_BaseMap", value); }
        }

        public bool HasProperty(string name)
        {
            return HasProperty(Shader.PropertyToID(name));
        }

        public bool HasProperty(int nameID)
        {
            Own();
            if (colors.ContainsKey(nameID) || floats.ContainsKey(nameID) || textures.ContainsKey(nameID)
                || vectors.ContainsKey(nameID))
                return true;
            string n = Shader.IDToName(nameID);
            if (n == null) return false;
            // Any material here claims the common Lit/Unlit names whatever its shader is, and any
            // name ever set counts too; Unity answers only from the shader's own property list.
            if (CommonProperties.Contains(n)) return true;
            return shader != null && shader.name != null && ShaderFloats.TryGetValue(shader.name, out var table)
                && table.ContainsKey(n);
        }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int nameID, Color value) { Own(); colors[nameID] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }

        public Color GetColor(int nameID)
        {
            Own();
            if (colors.TryGetValue(nameID, out var c)) return c;
            string n = Shader.IDToName(nameID);
            // An unset color reads as white for the two main color names and as clear black
            // otherwise, not as the shader's declared default as in Unity.
            return n == "_BaseColor" || n == "_Color" ? Color.white : new Color(0f, 0f, 0f, 0f);
        }

        public void SetFloat(string name, float value) { SetFloat(Shader.PropertyToID(name), value); }
        public void SetFloat(int nameID, float value) { Own(); floats[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }

        public float GetFloat(int nameID)
        {
            Own();
            if (floats.TryGetValue(nameID, out var f)) return f;
            string n = Shader.IDToName(nameID);
            if (n != null && shader != null && shader.name != null && ShaderFloats.TryGetValue(shader.name, out var table)
                && table.TryGetValue(n, out f))
                return f;
            // Apart from the few procedural-skybox values in ShaderFloats, an unset float reads as
            // 0 here, not as the shader's declared default as in Unity.
            return 0f;
        }

        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int nameID, Texture value) { Own(); textures[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }

        public Texture GetTexture(int nameID)
        {
            Own();
            return textures.TryGetValue(nameID, out var t) ? t : null;
        }

        public void SetVector(string name, Vector4 value) { Own(); vectors[Shader.PropertyToID(name)] = value; }
        public void SetVector(int nameID, Vector4 value) { Own(); vectors[nameID] = value; }

        public Vector4 GetVector(int nameID)
        {
            Own();
            return vectors.TryGetValue(nameID, out var v) ? v : new Vector4(0f, 0f, 0f, 0f);
        }

        public void SetTextureOffset(int nameID, Vector2 value) { Own(); offsets[nameID] = value; }

        public Vector2 GetTextureOffset(int nameID)
        {
            Own();
            return offsets.TryGetValue(nameID, out var v) ? v : new Vector2(0f, 0f);
        }

        public void EnableKeyword(string keyword) { Own(); keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { Own(); keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { Own(); return keywords.Contains(keyword); }

        public void SetOverrideTag(string tag, string value) { Own(); tags[tag] = value; }

        public string GetTag(string tag, bool searchFallbacks)
        {
            Own();
            // searchFallbacks is ignored and only tags set through SetOverrideTag are seen, so a
            // tag the shader itself declares gives an empty string here; Unity returns the
            // shader's tag.
            return tags.TryGetValue(tag, out var v) ? v : "";
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        private readonly Dictionary<int, float> floats = new Dictionary<int, float>();

        public bool isEmpty
        {
            get { return colors.Count == 0 && floats.Count == 0; }
        }

        public void Clear()
        {
            colors.Clear();
            floats.Clear();
        }

        public void SetColor(string name, Color value) { colors[Shader.PropertyToID(name)] = value; }
        public void SetColor(int nameID, Color value) { colors[nameID] = value; }
        public bool HasColor(int nameID) { return colors.ContainsKey(nameID); }
        public bool HasColor(string name) { return colors.ContainsKey(Shader.PropertyToID(name)); }

        public Color GetColor(int nameID)
        {
            return colors.TryGetValue(nameID, out var c) ? c : new Color(0f, 0f, 0f, 0f);
        }

        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }

        public void SetFloat(string name, float value) { floats[Shader.PropertyToID(name)] = value; }
        public void SetFloat(int nameID, float value) { floats[nameID] = value; }

        public float GetFloat(int nameID)
        {
            return floats.TryGetValue(nameID, out var f) ? f : 0f;
        }

        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }

        /// <summary>For Renderer.Get/SetPropertyBlock: replaces this block's values by a copy of
        /// <paramref name="source"/>'s (null leaves it empty).</summary>
        internal void CopyFrom(MaterialPropertyBlock source)
        {
            if (ReferenceEquals(source, this)) return;
            Clear();
            if (source == null) return;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value;
        }
    }
}
