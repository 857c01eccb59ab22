// Stand-in for the Unity engine: coroutines and yield instructions (YieldInstruction, Coroutine, WaitForSeconds, WaitForSecondsRealtime, WaitUntil, WaitWhile, AsyncOperation) and InvokeRepeating.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal float m_WaitUntil;
        internal int m_WaitFrame;
        internal bool m_Done;

        internal Coroutine()
        {
        }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_WaitUntilTime = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }

        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntilTime < 0f) m_WaitUntilTime = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntilTime;
                if (!wait) m_WaitUntilTime = -1f;
                return wait;
            }
        }

        public override void Reset()
        {
            m_WaitUntilTime = -1f;
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => m_Predicate();
    }

    /// <summary>An operation a coroutine can wait for; derived operations override isDone or set it through MarkDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private bool m_IsDone;

        public virtual bool isDone => m_IsDone;

        internal void MarkDone()
        {
            m_IsDone = true;
        }
    }

    /// <summary>Runs the coroutines and repeating invokes of all MonoBehaviours.</summary>
    internal static class Coroutines
    {
        private static readonly List<Coroutine> s_Running = new List<Coroutine>();

        private sealed class Invoke
        {
            public MonoBehaviour Owner;
            public Action<Component> Method;
            public float Next;
            public float Rate;
        }

        private static readonly List<Invoke> s_Invokes = new List<Invoke>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_Owner = owner, m_Routine = routine };
            co.m_Stack.Push(routine);
            s_Running.Add(co);
            Step(co);
            return co;
        }

        internal static void Stop(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in s_Running)
                if (ReferenceEquals(co.m_Owner, owner) && (routine == null || ReferenceEquals(co.m_Routine, routine)))
                    co.m_Done = true;
            if (routine == null) s_Invokes.RemoveAll(i => ReferenceEquals(i.Owner, owner) && owner.m_Destroyed);
        }

        internal static void Clear()
        {
            foreach (Coroutine co in s_Running) co.m_Done = true;
            s_Running.Clear();
            s_Invokes.Clear();
        }

        /// <summary>Runs the coroutine until it yields something to wait for, or ends.</summary>
        private static void Step(Coroutine co)
        {
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_Done = true;
                    return;
                }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0)
                    {
                        co.m_Done = true;
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                co.m_Wait = y;
                co.m_WaitFrame = Time.frameCount;
                if (y is Coroutine other)
                {
                    if (other.m_Done || ReferenceEquals(other, co)) continue;
                    return;
                }
                if (y is CustomYieldInstruction)
                    return;
                if (y is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                if (y is WaitForSeconds w) co.m_WaitUntil = Time.time + w.m_Seconds;
                return;
            }
        }

        private static bool Ready(Coroutine co)
        {
            if (EngineLoop.InFrame && co.m_WaitFrame == Time.frameCount) return false;
            switch (co.m_Wait)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= co.m_WaitUntil;
                case CustomYieldInstruction c:
                    try
                    {
                        return !c.keepWaiting;
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        co.m_Done = true;
                        return false;
                    }
                case AsyncOperation a: return a.isDone;
                case Coroutine other: return other.m_Done;
                default: return true;
            }
        }

        internal static void Run()
        {
            Coroutine[] running = s_Running.ToArray();
            foreach (Coroutine co in running)
            {
                if (co.m_Done) continue;
                MonoBehaviour owner = co.m_Owner;
                if (owner.m_Destroyed || !owner.m_GameObject.activeInHierarchy)
                {
                    co.m_Done = true;
                    continue;
                }
                if (Ready(co)) Step(co);
            }
            s_Running.RemoveAll(c => c.m_Done);
        }

        // ----------------------------------------------------------------- InvokeRepeating

        private static readonly Dictionary<(Type, string), Action<Component>> s_InvokeCache = new Dictionary<(Type, string), Action<Component>>();

        internal static void AddInvoke(MonoBehaviour owner, string methodName, float time, float repeatRate)
        {
            Type type = owner.GetType();
            if (!s_InvokeCache.TryGetValue((type, methodName), out Action<Component> method))
            {
                MethodInfo mi = Messages.Method(type, methodName);
                method = mi == null ? null : Messages.Compile(mi);
                s_InvokeCache[(type, methodName)] = method;
            }
            if (method == null)
            {
                Debug.LogError("Trying to Invoke method: " + type.Name + "." + methodName + " couldn't be called.");
                return;
            }
            s_Invokes.Add(new Invoke { Owner = owner, Method = method, Next = Time.time + time, Rate = repeatRate });
        }

        internal static void RunInvokes()
        {
            Invoke[] all = s_Invokes.ToArray();
            foreach (Invoke i in all)
            {
                if (i.Owner.m_Destroyed)
                {
                    s_Invokes.Remove(i);
                    continue;
                }
                if (!i.Owner.m_GameObject.activeInHierarchy || Time.time < i.Next) continue;
                if (i.Rate > 0f) i.Next += i.Rate;
                else s_Invokes.Remove(i);
                EngineLoop.Call(i.Method, i.Owner);
            }
        }
    }
}
