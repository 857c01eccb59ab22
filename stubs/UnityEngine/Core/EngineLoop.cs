// Stand-in for the Unity engine: the player loop (object registry, Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy, end-of-frame Destroy).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The engine messages a component type declares, found once by reflection.</summary>
    internal sealed class Messages
    {
        /// <summary>
        /// Only these messages are looked up, so FixedUpdate, OnTriggerEnter, OnCollisionEnter and
        /// the other physics or application messages that Unity sends are never called in this
        /// stub.
        /// </summary>
        public Action<Component> Awake, OnEnable, OnDisable, OnDestroy, Update, LateUpdate, Start;
        public Func<Component, IEnumerator> StartRoutine;
        public int Order;
        public bool Scheduled => Start != null || StartRoutine != null || Update != null || LateUpdate != null;

        private static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();

        public static Messages For(Type type)
        {
            if (s_Cache.TryGetValue(type, out Messages m)) return m;
            m = new Messages
            {
                Awake = Find(type, "Awake"),
                OnEnable = Find(type, "OnEnable"),
                OnDisable = Find(type, "OnDisable"),
                OnDestroy = Find(type, "OnDestroy"),
                Update = Find(type, "Update"),
                LateUpdate = Find(type, "LateUpdate"),
            };
            MethodInfo start = Method(type, "Start");
            if (start != null)
            {
                if (typeof(IEnumerator).IsAssignableFrom(start.ReturnType)) m.StartRoutine = CompileFunc(start);
                else m.Start = Compile(start);
            }
            var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            m.Order = order?.order ?? 0;
            s_Cache[type] = m;
            return m;
        }

        internal static MethodInfo Method(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (mi != null && !mi.ContainsGenericParameters) return mi;
            }
            return null;
        }

        private static Action<Component> Find(Type type, string name)
        {
            MethodInfo mi = Method(type, name);
            return mi == null ? null : Compile(mi);
        }

        internal static Action<Component> Compile(MethodInfo mi)
        {
            ParameterExpression p = Expression.Parameter(typeof(Component), "c");
            Expression call = Expression.Call(Expression.Convert(p, mi.DeclaringType), mi);
            return Expression.Lambda<Action<Component>>(call, p).Compile();
        }

        private static Func<Component, IEnumerator> CompileFunc(MethodInfo mi)
        {
            ParameterExpression p = Expression.Parameter(typeof(Component), "c");
            Expression call = Expression.Convert(Expression.Call(Expression.Convert(p, mi.DeclaringType), mi), typeof(IEnumerator));
            return Expression.Lambda<Func<Component, IEnumerator>>(call, p).Compile();
        }
    }

    internal static class EngineLoop
    {
        // Live objects: every GameObject, and every component by its concrete type.
        private static readonly HashSet<GameObject> s_GameObjects = new HashSet<GameObject>();
        private static readonly Dictionary<Type, HashSet<Component>> s_ByType = new Dictionary<Type, HashSet<Component>>();
        private static readonly Dictionary<Type, List<HashSet<Component>>> s_Assignable = new Dictionary<Type, List<HashSet<Component>>>();

        // Components with Start/Update/LateUpdate, sorted by execution order then creation.
        private static readonly List<Component> s_Scheduled = new List<Component>();
        private static bool s_ScheduleDirty;

        private static readonly List<Object> s_DestroyQueue = new List<Object>();
        private static readonly List<KeyValuePair<Object, float>> s_TimedDestroy = new List<KeyValuePair<Object, float>>();

        internal static bool InFrame { get; private set; }

        // ----------------------------------------------------------------- registry

        internal static void Register(GameObject go)
        {
            s_GameObjects.Add(go);
        }

        internal static void Register(Component c)
        {
            Type t = c.GetType();
            if (!s_ByType.TryGetValue(t, out HashSet<Component> set))
            {
                set = new HashSet<Component>();
                s_ByType[t] = set;
                s_Assignable.Clear();
            }
            set.Add(c);
        }

        private static void Unregister(Component c)
        {
            if (s_ByType.TryGetValue(c.GetType(), out HashSet<Component> set)) set.Remove(c);
        }

        internal static IEnumerable<GameObject> GameObjects()
        {
            foreach (GameObject go in new List<GameObject>(s_GameObjects))
                if (!go.m_Destroyed) yield return go;
        }

        private static List<HashSet<Component>> SetsOf(Type type)
        {
            if (!s_Assignable.TryGetValue(type, out List<HashSet<Component>> sets))
            {
                sets = new List<HashSet<Component>>();
                foreach (KeyValuePair<Type, HashSet<Component>> kv in s_ByType)
                    if (type.IsAssignableFrom(kv.Key)) sets.Add(kv.Value);
                s_Assignable[type] = sets;
            }
            return sets;
        }

        /// <summary>The first live T on an active GameObject (components), or the first active GameObject.</summary>
        internal static T FindFirst<T>() where T : Object
        {
            if (typeof(T) == typeof(GameObject))
            {
                foreach (GameObject go in s_GameObjects)
                    if (!go.m_Destroyed && go.activeInHierarchy) return (T)(Object)go;
                return null;
            }
            if (!typeof(Component).IsAssignableFrom(typeof(T))) return null;
            foreach (HashSet<Component> set in SetsOf(typeof(T)))
                foreach (Component c in set)
                    if (!c.m_Destroyed && c.m_GameObject.activeInHierarchy) return (T)(Object)c;
            return null;
        }

        /// <summary>Every live T on an active GameObject (components), or every active GameObject.</summary>
        internal static List<T> FindAll<T>() where T : Object
        {
            var found = new List<T>();
            if (typeof(T) == typeof(GameObject))
            {
                foreach (GameObject go in s_GameObjects)
                    if (!go.m_Destroyed && go.activeInHierarchy) found.Add((T)(Object)go);
            }
            else if (typeof(Component).IsAssignableFrom(typeof(T)))
            {
                foreach (HashSet<Component> set in SetsOf(typeof(T)))
                    foreach (Component c in set)
                        if (!c.m_Destroyed && c.m_GameObject.activeInHierarchy) found.Add((T)(Object)c);
            }
            return found;
        }

        // ----------------------------------------------------------------- activation

        internal static void Call(Action<Component> message, Component c)
        {
            if (message == null) return;
            try
            {
                message(c);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>Brings one component in line with its GameObject's active state and its enabled flag.</summary>
        internal static void Refresh(Component c)
        {
            if (c.m_Destroyed || c.m_GameObject is null) return;
            Messages m = Messages.For(c.GetType());
            bool goActive = c.m_GameObject.activeInHierarchy;
            if (goActive && !c.m_Awoken)
            {
                c.m_Awoken = true;
                if (m.Scheduled && !c.m_Scheduled)
                {
                    c.m_Scheduled = true;
                    s_Scheduled.Add(c);
                    s_ScheduleDirty = true;
                }
                Call(m.Awake, c);
                if (c.m_Destroyed) return;
                goActive = c.m_GameObject.activeInHierarchy;
            }
            bool want = goActive && c.EnabledFlag && c.m_Awoken;
            if (want && !c.m_EnabledState)
            {
                c.m_EnabledState = true;
                Call(m.OnEnable, c);
            }
            else if (!want && c.m_EnabledState)
            {
                c.m_EnabledState = false;
                Call(m.OnDisable, c);
            }
            if (!goActive && c is MonoBehaviour mb) Coroutines.Stop(mb, null);
        }

        /// <summary>Refreshes every component of the GameObject and its children (after SetActive or reparenting).</summary>
        internal static void RefreshTree(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (Component c in go.m_Components.ToArray())
                Refresh(c);
            foreach (Transform child in go.transform.m_Children.ToArray())
                RefreshTree(child.m_GameObject);
        }

        // ----------------------------------------------------------------- destroying

        internal static void QueueDestroy(Object obj)
        {
            if (obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            s_DestroyQueue.Add(obj);
        }

        internal static void QueueTimedDestroy(Object obj, float when)
        {
            s_TimedDestroy.Add(new KeyValuePair<Object, float>(obj, when));
        }

        private static void FlushDestroyQueue()
        {
            for (int guard = 0; s_DestroyQueue.Count > 0 && guard < 100; guard++)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in batch)
                    DestroyNow(o);
            }
        }

        private static void DueTimedDestroys()
        {
            for (int i = s_TimedDestroy.Count - 1; i >= 0; i--)
            {
                if (s_TimedDestroy[i].Value > Time.time) continue;
                Object o = s_TimedDestroy[i].Key;
                s_TimedDestroy.RemoveAt(i);
                if (Object.Alive(o)) QueueDestroy(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                var all = new List<GameObject>();
                Collect(go, all);
                foreach (GameObject g in all)
                    foreach (Component c in g.m_Components.ToArray())
                        if (c.m_EnabledState)
                        {
                            c.m_EnabledState = false;
                            Call(Messages.For(c.GetType()).OnDisable, c);
                        }
                foreach (GameObject g in all)
                    foreach (Component c in g.m_Components.ToArray())
                        if (!c.m_Destroyed) FinishComponent(c);
                Transform p = go.transform.m_Parent;
                if (!(p is null)) p.m_Children.Remove(go.transform);
                foreach (GameObject g in all)
                {
                    g.m_Destroyed = true;
                    s_GameObjects.Remove(g);
                }
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                obj.m_DestroyQueued = false;
            }
            else if (obj is Component comp)
            {
                if (comp.m_EnabledState)
                {
                    comp.m_EnabledState = false;
                    Call(Messages.For(comp.GetType()).OnDisable, comp);
                }
                FinishComponent(comp);
                comp.m_GameObject?.m_Components.Remove(comp);
            }
            else
            {
                // Any other Object, such as a ScriptableObject, is only marked destroyed here,
                // while Unity also sends a ScriptableObject its OnDisable and OnDestroy.
                obj.m_Destroyed = true;
            }
        }

        private static void FinishComponent(Component c)
        {
            if (c.m_Awoken) Call(Messages.For(c.GetType()).OnDestroy, c);
            c.m_Destroyed = true;
            c.m_EnabledState = false;
            if (c is MonoBehaviour mb) Coroutines.Stop(mb, null);
            Unregister(c);
        }

        private static void Collect(GameObject go, List<GameObject> into)
        {
            if (go.m_Destroyed) return;
            into.Add(go);
            foreach (Transform child in go.transform.m_Children)
                Collect(child.m_GameObject, into);
        }

        /// <summary>Destroys every root GameObject whose scene is not kept (scene change), or all of them.</summary>
        internal static void DestroyRoots(Func<GameObject, bool> which)
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in GameObjects())
                if (go.transform.m_Parent is null && which(go)) roots.Add(go);
            foreach (GameObject go in roots)
                DestroyNow(go);
        }

        // ----------------------------------------------------------------- the frame

        private static Component[] SortedSchedule()
        {
            s_Scheduled.RemoveAll(c => c.m_Destroyed);
            if (s_ScheduleDirty)
            {
                var keyed = s_Scheduled.ToArray();
                Array.Sort(keyed, (a, b) =>
                {
                    int o = Messages.For(a.GetType()).Order.CompareTo(Messages.For(b.GetType()).Order);
                    return o != 0 ? o : a.m_InstanceId.CompareTo(b.m_InstanceId);
                });
                s_Scheduled.Clear();
                s_Scheduled.AddRange(keyed);
                s_ScheduleDirty = false;
            }
            return s_Scheduled.ToArray();
        }

        /// <summary>
        /// A frame in this stub has no FixedUpdate step, physics simulation or rendering, all of
        /// which Unity's player loop runs each frame.
        /// </summary>
        internal static void Frame(float deltaTime)
        {
            InFrame = true;
            try
            {
                Time.Advance(deltaTime);
                FlushDestroyQueue();
                Component[] list = SortedSchedule();
                foreach (Component c in list)
                {
                    if (c.m_Destroyed || c.m_Started || !c.m_EnabledState) continue;
                    c.m_Started = true;
                    Messages m = Messages.For(c.GetType());
                    if (m.Start != null) Call(m.Start, c);
                    else if (m.StartRoutine != null)
                    {
                        IEnumerator routine = null;
                        try
                        {
                            routine = m.StartRoutine(c);
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                        if (routine != null) ((MonoBehaviour)c).StartCoroutine(routine);
                    }
                }
                foreach (Component c in list)
                {
                    if (c.m_Destroyed || !c.m_Started || !c.m_EnabledState) continue;
                    Call(Messages.For(c.GetType()).Update, c);
                }
                Coroutines.RunInvokes();
                Coroutines.Run();
                foreach (Component c in list)
                {
                    if (c.m_Destroyed || !c.m_Started || !c.m_EnabledState) continue;
                    Call(Messages.For(c.GetType()).LateUpdate, c);
                }
                DueTimedDestroys();
                FlushDestroyQueue();
                SceneManagement.SceneManager.RunPendingLoad();
                FlushDestroyQueue();
            }
            finally
            {
                InFrame = false;
                InputSystem.InputState.EndFrame();
            }
        }

        /// <summary>Destroys everything at once and forgets all engine state (tests).</summary>
        internal static void Reset()
        {
            InFrame = false;
            s_DestroyQueue.Clear();
            s_TimedDestroy.Clear();
            DestroyRoots(go => true);
            foreach (GameObject go in new List<GameObject>(s_GameObjects))
                DestroyNow(go);
            s_GameObjects.Clear();
            s_ByType.Clear();
            s_Assignable.Clear();
            s_Scheduled.Clear();
            s_DestroyQueue.Clear();
            s_TimedDestroy.Clear();
            Coroutines.Clear();
        }
    }
}
