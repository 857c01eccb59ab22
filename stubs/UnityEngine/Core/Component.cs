// Stand-in for the Unity engine: UnityEngine.Component and Behaviour (component lookup, enabled state).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        // Lifecycle bookkeeping (see EngineLoop).
        internal bool m_Awoken;
        internal bool m_EnabledState;
        internal bool m_Started;
        internal bool m_Scheduled;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        internal override string GetName() => m_GameObject is null ? base.GetName() : m_GameObject.name;

        internal override void SetName(string value)
        {
            if (m_GameObject is null) base.SetName(value);
            else m_GameObject.name = value;
        }

        /// <summary>The component's own enabled flag; always true for components without one.</summary>
        internal virtual bool EnabledFlag => true;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);

        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();

        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();

        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!(m_GameObject is null) && !m_Destroyed) EngineLoop.Refresh(this);
            }
        }

        internal override bool EnabledFlag => m_Enabled;

        internal void SetEnabledSilently(bool value)
        {
            m_Enabled = value;
        }

        public bool isActiveAndEnabled => !m_Destroyed && m_EnabledState;
    }
}
