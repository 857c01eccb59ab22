// Stand-in for the Unity engine: Object.Instantiate's copying (a GameObject hierarchy with its components, or a single asset).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool hasParent, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source is null) return CloneAsset(original);

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            var active = new List<KeyValuePair<GameObject, bool>>();
            GameObject root = Build(source, map, pairs, active);
            root.name = source.name + "(Clone)";
            foreach (KeyValuePair<Component, Component> p in pairs)
                CopyComponent(p.Key, p.Value, map);

            Transform rt = root.transform;
            Transform st = source.transform;
            if (hasParent && Object.Alive(parent))
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
            }
            if (hasPose)
            {
                rt.position = position;
                rt.rotation = rotation;
            }
            else if (!hasParent || !Object.Alive(parent))
            {
                rt.position = st.position;
                rt.rotation = st.rotation;
            }
            foreach (KeyValuePair<GameObject, bool> a in active)
                a.Key.m_ActiveSelf = a.Value;
            EngineLoop.RefreshTree(root);
            return (Object)map[original];
        }

        private static GameObject Build(GameObject src, Dictionary<object, object> map, List<KeyValuePair<Component, Component>> pairs,
            List<KeyValuePair<GameObject, bool>> active)
        {
            var dst = new GameObject(src.name, false);
            active.Add(new KeyValuePair<GameObject, bool>(dst, src.m_ActiveSelf));
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.hideFlags = src.hideFlags;
            map[src] = dst;
            Transform s = src.transform;
            Transform d = dst.transform;
            map[s] = d;
            d.m_LocalPosition = s.m_LocalPosition;
            d.m_LocalRotation = s.m_LocalRotation;
            d.m_LocalScale = s.m_LocalScale;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = dst.AddComponentRaw(c.GetType());
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in s.m_Children)
            {
                if (child.m_GameObject.m_Destroyed) continue;
                GameObject cd = Build(child.m_GameObject, map, pairs, active);
                cd.transform.m_Parent = d;
                d.m_Children.Add(cd.transform);
            }
            return dst;
        }

        private static void CopyComponent(Component src, Component dst, Dictionary<object, object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).SetEnabledSilently(sb.enabled);
            dst.hideFlags = src.hideFlags;
            CopyFields(src, dst, map);
        }

        /// <summary>Engine classes copy all their fields; the game's classes the fields Unity serializes.</summary>
        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            Type type = src.GetType();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component)
                 && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                if (!SerializationRules.IsEngineType(t)) continue;
                foreach (FieldInfo f in t.GetFields(Declared))
                    f.SetValue(dst, CloneValue(f.GetValue(src), map, true, 0));
            }
            foreach (FieldInfo f in SerializationRules.Fields(type, true))
            {
                if (SerializationRules.IsEngineType(f.DeclaringType)) continue;
                f.SetValue(dst, CloneValue(f.GetValue(src), map, false, 0));
            }
        }

        private static object CloneValue(object v, Dictionary<object, object> map, bool engine, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type vt = v.GetType();
            if (vt.IsValueType || v is string) return v;
            if (v is Array a)
            {
                if (a.Rank != 1) return a.Clone();
                Array copy = Array.CreateInstance(vt.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++)
                    copy.SetValue(CloneValue(a.GetValue(i), map, engine, depth + 1), i);
                return copy;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                foreach (object item in (IList)v)
                    list.Add(CloneValue(item, map, engine, depth + 1));
                return list;
            }
            if (engine || depth > 10 || !SerializationRules.IsSerializable(vt, true)) return v;
            object obj = New(vt);
            foreach (FieldInfo f in SerializationRules.Fields(vt, true))
                f.SetValue(obj, CloneValue(f.GetValue(v), map, false, depth + 1));
            return obj;
        }

        private static object New(Type t)
        {
            try
            {
                return Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                object o = RuntimeHelpers.GetUninitializedObject(t);
                if (o is Object uo) uo.m_InstanceId = Object.NewId();
                return o;
            }
        }

        private static Object CloneAsset(Object original)
        {
            var copy = (Object)New(original.GetType());
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance) { [original] = copy };
            CopyFields(original, copy, map);
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            return copy;
        }
    }
}
