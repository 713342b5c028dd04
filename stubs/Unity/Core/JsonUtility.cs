// Stand-in for UnityEngine.JsonUtility: Unity's field rules (public and [SerializeField] fields) over Newtonsoft.Json.
#pragma warning disable SYSLIB0050 // [Serializable]/[NonSerialized] are what Unity's serializer reads
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public static class JsonUtility
    {
        static readonly JsonSerializerSettings s_Settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldResolver(),
            MissingMemberHandling = MissingMemberHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            MaxDepth = 64,
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (t.IsPrimitive || obj is string || t.IsEnum) return "{}";
            return JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, s_Settings);
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (type.IsAbstract || type.IsInterface) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var obj = UnityFieldResolver.New(type);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            try
            {
                JsonConvert.PopulateObject(json, objectToOverwrite, s_Settings);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        // Fields as Unity serializes them: public or [SerializeField], not static/readonly/[NonSerialized], of serializable types.
        sealed class UnityFieldResolver : DefaultContractResolver
        {
            static readonly Assembly s_Engine = typeof(Object).Assembly;

            internal static object New(Type t)
            {
                if (t.IsValueType) return Activator.CreateInstance(t);
                var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
            }

            static bool SerializableType(Type t, bool allowCollection)
            {
                if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
                if (typeof(Object).IsAssignableFrom(t)) return true;
                if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsPointer || t.IsGenericTypeDefinition) return false;
                if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && SerializableType(t.GetElementType(), false);
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && SerializableType(t.GetGenericArguments()[0], false);
                if (t.Assembly == s_Engine) return true;
                return t.IsSerializable && !t.IsAbstract && !IsFrameworkType(t);
            }

            static bool IsFrameworkType(Type t)
            {
                var ns = t.Namespace ?? "";
                return t.Assembly == typeof(object).Assembly || ns == "System" || ns.StartsWith("System.") || ns.StartsWith("Newtonsoft.");
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var props = new List<JsonProperty>();
                var seen = new HashSet<string>();
                var chain = new List<Type>();
                for (var t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject)
                     && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType) chain.Insert(0, t);
                foreach (var t in chain)
                {
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false) && !f.IsDefined(typeof(SerializeReference), false)) continue;
                        if (!SerializableType(f.FieldType, true)) continue;
                        if (!seen.Add(f.Name)) continue;
                        var p = base.CreateProperty(f, memberSerialization);
                        p.PropertyName = f.Name;
                        p.Readable = true;
                        p.Writable = true;
                        p.Ignored = false;
                        if (typeof(Object).IsAssignableFrom(f.FieldType)) p.Converter = ObjectReferenceConverter.Instance;
                        else if (f.FieldType.IsArray && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType())) p.ItemConverter = ObjectReferenceConverter.Instance;
                        else if (f.FieldType.IsGenericType && typeof(Object).IsAssignableFrom(f.FieldType.GetGenericArguments()[0])) p.ItemConverter = ObjectReferenceConverter.Instance;
                        props.Add(p);
                    }
                }
                return props;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                c.OverrideCreator = null;
                c.CreatorParameters.Clear();
                c.DefaultCreator = () => New(objectType);
                c.DefaultCreatorNonPublic = false;
                if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(objectType))
                {
                    c.OnSerializingCallbacks.Add((o, ctx) => ((ISerializationCallbackReceiver)o).OnBeforeSerialize());
                    c.OnDeserializedCallbacks.Add((o, ctx) => ((ISerializationCallbackReceiver)o).OnAfterDeserialize());
                }
                return c;
            }

            protected override JsonContract CreateContract(Type objectType)
            {
                // Dictionaries and other non-list collections are not serialized by Unity: treat serializable classes as plain objects.
                if (!objectType.IsPrimitive && objectType != typeof(string) && !objectType.IsArray && !objectType.IsEnum
                    && !(objectType.IsGenericType && objectType.GetGenericTypeDefinition() == typeof(List<>))
                    && !typeof(Object).IsAssignableFrom(objectType) && !IsFrameworkType(objectType)
                    && !objectType.IsGenericType && (objectType.IsClass || (objectType.IsValueType && !objectType.IsPrimitive)))
                    return CreateObjectContract(objectType);
                return base.CreateContract(objectType);
            }
        }

        // UnityEngine.Object references are written as {"instanceID":n}, as Unity does, and read back from the live objects.
        sealed class ObjectReferenceConverter : JsonConverter
        {
            public static readonly ObjectReferenceConverter Instance = new ObjectReferenceConverter();

            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                var jo = JObject.Load(reader);
                int id = jo.Value<int?>("instanceID") ?? 0;
                if (id == 0) return null;
                foreach (var o in LifeCycle.LiveObjects()) if (o.GetInstanceID() == id && objectType.IsInstanceOfType(o)) return o;
                return null;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(value is Object o && o ? o.GetInstanceID() : 0);
                writer.WriteEndObject();
            }
        }
    }
}
