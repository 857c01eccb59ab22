// Stand-in for the Unity engine: UnityEngine.JsonUtility and ISerializationCallbackReceiver (Unity's field rules on top of Newtonsoft.Json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();

        void OnAfterDeserialize();
    }

    /// <summary>Which fields Unity's serializer keeps (shared by JsonUtility and Instantiate).</summary>
    internal static class SerializationRules
    {
        private static readonly Dictionary<(Type, bool), List<FieldInfo>> s_Fields = new Dictionary<(Type, bool), List<FieldInfo>>();

        internal static bool IsEngineType(Type t) => t.Assembly == typeof(Object).Assembly;

        /// <summary>Public or [SerializeField] instance fields, not readonly, not [NonSerialized], of a type Unity serializes
        /// (engine-object references only with allowObjects: JSON leaves them out, Instantiate copies them).</summary>
        internal static List<FieldInfo> Fields(Type type, bool allowObjects)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue((type, allowObjects), out List<FieldInfo> list)) return list;
                list = new List<FieldInfo>();
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(MonoBehaviour)
                     && t != typeof(ScriptableObject) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                    chain.Insert(0, t);
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                        if (!IsSerializable(f.FieldType, allowObjects)) continue;
                        list.Add(f);
                    }
                s_Fields[(type, allowObjects)] = list;
                return list;
            }
        }

        internal static bool IsSerializable(Type t, bool allowObjects)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return allowObjects;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsElement(t.GetElementType(), allowObjects);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsElement(t.GetGenericArguments()[0], allowObjects);
            if (t.IsInterface || t.IsAbstract || t.IsGenericTypeDefinition || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == typeof(object).Assembly) return false;
            if (IsEngineType(t)) return t.IsValueType || t.GetConstructor(Type.EmptyTypes) != null;
#pragma warning disable SYSLIB0050 // the [Serializable] flag is what Unity's serializer looks at
            return (t.Attributes & TypeAttributes.Serializable) != 0 && !typeof(System.Collections.IDictionary).IsAssignableFrom(t);
#pragma warning restore SYSLIB0050
        }

        private static bool IsElement(Type e, bool allowObjects)
        {
            if (e.IsArray || (e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>))) return false;
            return IsSerializable(e, allowObjects);
        }
    }

    public static class JsonUtility
    {
        private sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                foreach (FieldInfo f in SerializationRules.Fields(objectType, false))
                    members.Add(f);
                return members;
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                JsonProperty p = base.CreateProperty(member, memberSerialization);
                p.Readable = true;
                p.Writable = true;
                p.Ignored = false;
                var field = (FieldInfo)member;
                if (field.FieldType == typeof(string)) p.ValueProvider = new NullAsEmpty(p.ValueProvider, field.FieldType);
                else if (field.FieldType.IsArray || (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>)))
                    p.ValueProvider = new NullAsEmpty(p.ValueProvider, field.FieldType);
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract c = base.CreateObjectContract(objectType);
                // Unity builds an object without a parameterless constructor from its fields alone.
                if (c.DefaultCreator == null && !objectType.IsAbstract && !objectType.IsInterface)
                {
                    c.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                    c.OverrideCreator = null;
                    c.CreatorParameters.Clear();
                }
                if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(objectType))
                {
                    c.OnSerializingCallbacks.Add((o, ctx) => ((ISerializationCallbackReceiver)o).OnBeforeSerialize());
                    c.OnDeserializedCallbacks.Add((o, ctx) => ((ISerializationCallbackReceiver)o).OnAfterDeserialize());
                }
                return c;
            }

            protected override JsonContract CreateContract(Type objectType)
            {
                // Unity's own structs and the game's [Serializable] types are plain objects of their fields,
                // never strings through a TypeConverter or ISerializable.
                if (!objectType.IsPrimitive && !objectType.IsEnum && objectType != typeof(string) && !objectType.IsArray
                    && !(objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(List<>))
                    && !(objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(Nullable<>))
                    && objectType != typeof(decimal) && objectType != typeof(object))
                    return CreateObjectContract(objectType);
                return base.CreateContract(objectType);
            }
        }

        /// <summary>Unity writes a null string as "" and a null list or array as [].</summary>
        private sealed class NullAsEmpty : IValueProvider
        {
            private readonly IValueProvider inner;
            private readonly Type type;

            public NullAsEmpty(IValueProvider inner, Type type)
            {
                this.inner = inner;
                this.type = type;
            }

            public object GetValue(object target)
            {
                object v = inner.GetValue(target);
                if (v != null) return v;
                if (type == typeof(string)) return "";
                if (type.IsArray) return Array.CreateInstance(type.GetElementType(), 0);
                return Activator.CreateInstance(type);
            }

            public void SetValue(object target, object value) => inner.SetValue(target, value);
        }

        private static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            TypeNameHandling = TypeNameHandling.None,
            FloatFormatHandling = FloatFormatHandling.Symbol,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            MaxDepth = 64
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            JsonSerializer serializer = JsonSerializer.Create(s_Settings);
            var sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(sw))
            {
                writer.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                writer.Indentation = 4;
                // A top-level primitive, array or list is written here as a bare JSON value,
                // whereas Unity's JsonUtility serializes only the fields of a class or struct at
                // the top level.
                serializer.Serialize(writer, obj, obj.GetType());
            }
            return sw.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            // Unity rejects JSON that does not describe an object type, such as a top-level array,
            // with an ArgumentException, while this stub hands such input straight to
            // Newtonsoft.Json and returns the array or value.
            return JsonConvert.DeserializeObject(json, type, s_Settings);
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            JsonConvert.PopulateObject(json, objectToOverwrite, s_Settings);
        }
    }
}
