// Stand-in for the Unity engine: UI Toolkit queries (Q, Q<T>, Query, Query<T>) by type, name and class.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// Matches the element and its descendants (depth first, in hierarchy order) of type T with the given name and class.
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name;
        readonly string className;

        internal UQueryBuilder(VisualElement root, string name, string className)
        {
            this.root = root;
            this.name = name;
            this.className = className;
        }

        public List<T> ToList()
        {
            var list = new List<T>();
            if (root != null) Collect(root, list, false);
            return list;
        }

        public T First()
        {
            var list = new List<T>();
            if (root != null) Collect(root, list, true);
            return list.Count > 0 ? list[0] : null;
        }

        public void ForEach(Action<T> funcCall)
        {
            foreach (var e in ToList()) funcCall(e);
        }

        bool Collect(VisualElement e, List<T> list, bool firstOnly)
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
            {
                list.Add(t);
                if (firstOnly) return true;
            }
            foreach (var c in e.children)
                if (Collect(c, list, firstOnly)) return true;
            return false;
        }
    }

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) =>
            new UQueryBuilder<VisualElement>(e, name, className).First();

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className).First();

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) =>
            new UQueryBuilder<VisualElement>(e, name, className);

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new UQueryBuilder<T>(e, name, className);
    }
}
