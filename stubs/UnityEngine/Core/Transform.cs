// Stand-in for the Unity engine: UnityEngine.Transform (the hierarchy with local and world position, rotation and scale).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        // The world matrix is kept until this transform or one above it changes (physics reads it for every collider).
        private Matrix4x4 m_World;
        private bool m_WorldValid;
        private long m_WorldStamp;
        private static long s_Stamps;

        internal Transform()
        {
        }

        // ----------------------------------------------------------------- hierarchy

        public Transform parent
        {
            get { return m_Parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!(t.m_Parent is null)) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here; Unity throws a
        /// UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => m_Children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_Parent)) return;
            if (!(parent is null))
                for (Transform t = parent; !(t is null); t = t.m_Parent)
                    if (ReferenceEquals(t, this)) return; // would make a loop
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            bool wasActive = m_GameObject.activeInHierarchy;
            string scene = root.m_GameObject.m_Scene;
            if (!(m_Parent is null)) m_Parent.m_Children.Remove(this);
            m_Parent = parent is null || parent.m_Destroyed ? null : parent;
            if (!(m_Parent is null)) m_Parent.m_Children.Add(this);
            else m_GameObject.m_Scene = scene;
            Dirty();
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = m_Parent is null ? Vector3.one : m_Parent.lossyScale;
                m_LocalScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                Dirty();
            }
            if (wasActive != m_GameObject.activeInHierarchy) EngineLoop.RefreshTree(m_GameObject);
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.m_Children)
                    if (c.m_GameObject.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => new Enumerator(this);

        private sealed class Enumerator : IEnumerator
        {
            private readonly Transform outer;
            private int index = -1;

            internal Enumerator(Transform outer)
            {
                this.outer = outer;
            }

            public object Current => outer.GetChild(index);

            public bool MoveNext() => ++index < outer.childCount;

            public void Reset()
            {
                index = -1;
            }
        }

        // ----------------------------------------------------------------- local values

        public Vector3 localPosition
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; Dirty(); }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = value; Dirty(); }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; Dirty(); }
        }

        public Vector3 localEulerAngles
        {
            get { return m_LocalRotation.eulerAngles; }
            set { m_LocalRotation = Quaternion.Euler(value.x, value.y, value.z); Dirty(); }
        }

        // ----------------------------------------------------------------- world values

        public Vector3 position
        {
            get { return m_Parent is null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition); }
            set { m_LocalPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value); Dirty(); }
        }

        public Quaternion rotation
        {
            get { return m_Parent is null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value; Dirty(); }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value.x, value.y, value.z); }
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = m_LocalScale;
                for (Transform p = m_Parent; !(p is null); p = p.m_Parent) s = Vector3.Scale(s, p.m_LocalScale);
                return s;
            }
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            return localToWorldMatrix.MultiplyPoint3x4(p);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = m_Parent is null ? p : m_Parent.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(m_LocalRotation) * (inParent - m_LocalPosition);
            return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                if (m_WorldValid) return m_World;
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                m_World = m_Parent is null ? local : m_Parent.localToWorldMatrix * local;
                m_WorldValid = true;
                m_WorldStamp = ++s_Stamps;
                return m_World;
            }
        }

        /// <summary>Changes whenever the world matrix is computed anew.</summary>
        internal long WorldStamp
        {
            get
            {
                if (!m_WorldValid) _ = localToWorldMatrix;
                return m_WorldStamp;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var s = new Vector3(Div(1f, m_LocalScale.x), Div(1f, m_LocalScale.y), Div(1f, m_LocalScale.z));
                Matrix4x4 inverse = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, s)
                    * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(m_LocalRotation), Vector3.one)
                    * Matrix4x4.Translate(-m_LocalPosition);
                return m_Parent is null ? inverse : inverse * m_Parent.worldToLocalMatrix;
            }
        }

        public void LookAt(Vector3 worldPosition)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude < 1e-12f) return;
            rotation = Quaternion.LookRotation(dir, Vector3.up);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            m_LocalRotation = m_LocalRotation * Quaternion.Euler(xAngle, yAngle, zAngle);
            Dirty();
        }

        /// <summary>A valid world matrix implies valid ones above it, so an invalid one has only invalid ones below.</summary>
        internal void Dirty()
        {
            if (!m_WorldValid) return;
            m_WorldValid = false;
            foreach (Transform c in m_Children) c.Dirty();
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;
    }
}
