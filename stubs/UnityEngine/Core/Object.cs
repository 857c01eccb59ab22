// Stand-in for the Unity engine: UnityEngine.Object (registry, Destroy at the end of the frame, the destroyed-equals-null rule, Instantiate).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Object
    {
        private static int s_NextId;

        internal int m_InstanceId;
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;
        private string m_Name = "";

        public Object()
        {
            m_InstanceId = NewId();
        }

        internal static int NewId() => ++s_NextId;

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        internal virtual string GetName() => m_Name;

        internal virtual void SetName(string value)
        {
            m_Name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceId;

        public override int GetHashCode() => m_InstanceId;

        public override bool Equals(object other)
        {
            if (other == null) return m_Destroyed;
            return ReferenceEquals(this, other);
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>True for a live object; false for null and for destroyed objects.</summary>
        internal static bool Alive(Object o) => !(o is null) && !o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !Alive(x);
            bool yNull = !Alive(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => Alive(exists);

        // ----------------------------------------------------------------- destroying

        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            EngineLoop.QueueDestroy(obj);
        }

        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t <= 0f) EngineLoop.QueueDestroy(obj);
            else EngineLoop.QueueTimedDestroy(obj, Time.time + t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            EngineLoop.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject;
            if (go is null && target is Component c) go = c.gameObject;
            if (!Alive(go)) return;
            // This moves the root of a child object's hierarchy. Unity instead applies
            // DontDestroyOnLoad only to root GameObjects, or to components on them, and ignores a
            // child with a warning.
            go.transform.root.gameObject.m_Scene = SceneManagement.SceneManager.DontDestroyOnLoadScene;
        }

        // ----------------------------------------------------------------- finding

        public static T FindAnyObjectByType<T>() where T : Object
        {
            return EngineLoop.FindFirst<T>();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> list = EngineLoop.FindAll<T>();
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.m_InstanceId.CompareTo(b.m_InstanceId));
            return list.ToArray();
        }

        // ----------------------------------------------------------------- instantiating

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, true, false, Vector3.zero, Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloner.Clone(original, null, false, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloner.Clone(original, parent, true, true, position, rotation);
        }
    }
}
