// Stand-in for the Unity engine: UnityEngine.GameObject (components, active state, Find, CreatePrimitive).
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere = 0,
        Capsule = 1,
        Cylinder = 2,
        Cube = 3,
        Plane = 4,
        Quad = 5
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal string m_Scene;
        private Transform m_Transform;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            Init(name, true);
            if (components != null)
                foreach (Type t in components)
                    AddComponent(t);
        }

        /// <summary>Engine-side construction (Instantiate): a GameObject that starts inactive.</summary>
        internal GameObject(string name, bool active)
        {
            Init(name, active);
        }

        private void Init(string name, bool active)
        {
            this.name = name;
            m_ActiveSelf = active;
            m_Scene = SceneManager.ActiveSceneName;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            EngineLoop.Register(this);
            EngineLoop.Register(m_Transform);
        }

        public Transform transform => m_Transform;

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is stored in this stub, while Unity accepts only layers 0 to 31 and logs an
        /// error for others.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted here and CompareTag is plain equality, while Unity throws when a
        /// tag not defined in the project is assigned.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                Transform p = m_Transform.m_Parent;
                return p is null || p.m_GameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Destroyed || m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            EngineLoop.RefreshTree(this);
        }

        public Scene scene => new Scene(m_Transform.root.gameObject.m_Scene);

        // ----------------------------------------------------------------- components

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            // A destroyed GameObject yields null in this stub, where Unity throws a
            // MissingReferenceException.
            if (m_Destroyed) return null;
            if (componentType == typeof(Transform)) return m_Transform;
            foreach (object a in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                var req = (RequireComponent)a;
                foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && GetComponent(r) is null) AddComponent(r);
            }
            // DisallowMultipleComponent is not checked here, so a second instance is added where
            // Unity refuses it.
            Component c = AddComponentRaw(componentType);
            if (c is BoxCollider box) box.FitToMesh();
            EngineLoop.Refresh(c);
            return c;
        }

        /// <summary>Creates and attaches the component without sending it any message.</summary>
        internal Component AddComponentRaw(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            EngineLoop.Register(c);
            return c;
        }

        private static bool Matches(Component c, Type type) => !c.m_Destroyed && type.IsInstanceOfType(c);

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (Matches(c, type)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            for (int i = 0; i < m_Transform.m_Children.Count; i++)
            {
                T found = m_Transform.m_Children[i].m_GameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_Transform; !(t is null); t = t.m_Parent)
            {
                if (!t.m_GameObject.activeInHierarchy) continue;
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(list, includeInactive);
            return list.ToArray();
        }

        private void CollectInChildren<T>(List<T> list, bool includeInactive)
        {
            if (m_Destroyed) return;
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && c is T t) list.Add(t);
            for (int i = 0; i < m_Transform.m_Children.Count; i++)
                m_Transform.m_Children[i].m_GameObject.CollectInChildren(list, includeInactive);
        }

        // ----------------------------------------------------------------- finding

        /// <summary>The first active GameObject with this name, or at this path ("Root/Child") when the name holds '/'.</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (name.IndexOf('/') < 0)
            {
                foreach (GameObject go in EngineLoop.GameObjects())
                    if (go.name == name && go.activeInHierarchy) return go;
                return null;
            }
            bool rootOnly = name[0] == '/';
            string path = rootOnly ? name.Substring(1) : name;
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            string rest = slash < 0 ? null : path.Substring(slash + 1);
            foreach (GameObject go in EngineLoop.GameObjects())
            {
                if (go.name != first) continue;
                if (rootOnly && !(go.m_Transform.m_Parent is null)) continue;
                Transform t = rest == null ? go.m_Transform : ActiveChild(go.m_Transform, rest.Split('/'), 0);
                if (!(t is null) && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        /// <summary>The path's active object below t: an inactive child does not hide an active one of the same name.</summary>
        private static Transform ActiveChild(Transform t, string[] parts, int i)
        {
            if (i == parts.Length) return t;
            if (parts[i].Length == 0) return ActiveChild(t, parts, i + 1);
            foreach (Transform c in t.m_Children)
            {
                if (c.m_GameObject.name != parts[i] || !c.m_GameObject.activeSelf) continue;
                Transform found = ActiveChild(c, parts, i + 1);
                if (!(found is null)) return found;
            }
            return null;
        }

        // ----------------------------------------------------------------- primitives

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = Primitives.MeshFor(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            // Unity gives the Sphere a SphereCollider and the Capsule and Cylinder a
            // CapsuleCollider, while this stub gives all three a BoxCollider instead.
            switch (type)
            {
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
                    break;
                default:
                    go.AddComponent<BoxCollider>().size = Vector3.one;
                    break;
            }
            return go;
        }
    }
}
