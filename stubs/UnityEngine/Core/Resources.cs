// Stand-in for the Unity engine: UnityEngine.Resources, TextAsset, ScriptableObject and AssetBundle (assets read from the Resources folder beside the assemblies).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            return (ScriptableObject)Activator.CreateInstance(type, true);
        }
    }

    public class TextAsset : Object
    {
        private readonly byte[] m_Bytes;

        public TextAsset(string text)
        {
            m_Bytes = Encoding.UTF8.GetBytes(text ?? "");
        }

        internal TextAsset(byte[] bytes)
        {
            m_Bytes = bytes;
        }

        public string text
        {
            get
            {
                // A UTF-8 byte order mark is not part of the text.
                int skip = m_Bytes.Length >= 3 && m_Bytes[0] == 0xEF && m_Bytes[1] == 0xBB && m_Bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(m_Bytes, skip, m_Bytes.Length - skip);
            }
        }

        public byte[] bytes => (byte[])m_Bytes.Clone();

        public override string ToString() => text;
    }

    /// <summary>Bundles built by Unity cannot be read here: LoadFromFile gives null, as for a broken bundle.</summary>
    public sealed class AssetBundle : Object
    {
        private AssetBundle()
        {
        }

        public static AssetBundle LoadFromFile(string path) => null;

        /// <summary>
        /// Always null here; in Unity it returns the named asset from the bundle.
        /// </summary>
        public Object LoadAsset(string name, Type type) => null;
    }

    public static class Resources
    {
        private static readonly string[] s_TextExtensions = { ".txt", ".json", ".bytes", ".csv", ".xml", ".html", ".htm", ".yaml", ".md" };
        private static readonly string[] s_ImageExtensions = { ".png", ".jpg", ".jpeg" };
        private static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();

        /// <summary>The Resources folders: beside the running program, and beside Assembly-CSharp.dll.</summary>
        private static List<string> Roots()
        {
            var roots = new List<string>();
            Add(roots, AppContext.BaseDirectory);
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name != "Assembly-CSharp" || a.IsDynamic || string.IsNullOrEmpty(a.Location)) continue;
                Add(roots, Path.GetDirectoryName(a.Location));
            }
            return roots;
        }

        private static void Add(List<string> roots, string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            string r = Path.GetFullPath(Path.Combine(dir, "Resources"));
            if (Directory.Exists(r) && !roots.Contains(r)) roots.Add(r);
        }

        private static string[] ExtensionsFor(Type type)
        {
            if (type == typeof(TextAsset)) return s_TextExtensions;
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return new[] { ".json", ".asset" };
            if (type == typeof(Texture2D) || type == typeof(Texture)) return s_ImageExtensions;
            // A plain Object request finds only text files and yields a TextAsset, whereas Unity
            // returns whatever asset has that path, image or otherwise.
            if (type == typeof(Object)) return s_TextExtensions;
            // Any other type, such as GameObject, Sprite or AudioClip, matches no files, so Load
            // gives null and LoadAll gives an empty array where Unity would load those assets.
            return new string[0];
        }

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string[] extensions = ExtensionsFor(systemTypeInstance);
            foreach (string root in Roots())
                foreach (string ext in extensions)
                {
                    string file = Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)) + ext;
                    if (File.Exists(file)) return LoadFile(file, systemTypeInstance);
                }
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in LoadAll(path, typeof(T)))
                if (o is T t) found.Add(t);
            return found.ToArray();
        }

        /// <summary>Every asset of the type in the folder and its subfolders, in path order.</summary>
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var found = new List<Object>();
            var extensions = new List<string>(ExtensionsFor(systemTypeInstance));
            var seen = new HashSet<string>();
            foreach (string root in Roots())
            {
                string dir = Path.Combine(root, (path ?? "").Replace('/', Path.DirectorySeparatorChar));
                if (!Directory.Exists(dir)) continue;
                string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    if (!extensions.Contains(Path.GetExtension(file).ToLowerInvariant())) continue;
                    string rel = Path.GetRelativePath(root, file);
                    if (!seen.Add(rel)) continue;
                    Object o = LoadFile(file, systemTypeInstance);
                    if (o != null) found.Add(o);
                }
            }
            return found.ToArray();
        }

        /// <summary>Engine-built resources: an empty object of the type (no art is here).</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            try
            {
                var o = (T)Activator.CreateInstance(typeof(T), true);
                o.name = Path.GetFileNameWithoutExtension(path);
                return o;
            }
            catch (MissingMethodException)
            {
                return null;
            }
        }

        private static Object LoadFile(string file, Type type)
        {
            if (s_Cache.TryGetValue((file, type), out Object cached) && cached != null) return cached;
            Object o = null;
            try
            {
                o = Read(file, type);
            }
            catch (Exception e)
            {
                Debug.LogError("Resources: " + file + " could not be read: " + e.Message);
            }
            if (o != null)
            {
                o.name = Path.GetFileNameWithoutExtension(file);
                s_Cache[(file, type)] = o;
            }
            return o;
        }

        private static Object Read(string file, Type type)
        {
            string ext = Path.GetExtension(file).ToLowerInvariant();
            if (Array.IndexOf(s_ImageExtensions, ext) >= 0)
            {
                var tex = new Texture2D(2, 2);
                return tex.LoadImage(File.ReadAllBytes(file)) ? tex : null;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) && type != typeof(ScriptableObject) && !type.IsAbstract)
            {
                ScriptableObject so = ScriptableObject.CreateInstance(type);
                JsonUtility.FromJsonOverwrite(File.ReadAllText(file), so);
                return so;
            }
            if (type == typeof(TextAsset) || type == typeof(Object)) return new TextAsset(File.ReadAllBytes(file));
            return null;
        }

        internal static void Reset()
        {
            s_Cache.Clear();
        }
    }
}
