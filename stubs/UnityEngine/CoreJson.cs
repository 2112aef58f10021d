// Stand-in for the engine's JsonUtility, written from the mod's calls; not the engine's code. It follows the
// engine's serialization rules (SerializationRules: public and [SerializeField] fields, no properties, no
// dictionaries, nested [Serializable] classes, arrays and lists) and hands the JSON work to Newtonsoft.Json.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializer s_Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new EngineContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Culture = CultureInfo.InvariantCulture,
            Error = (sender, args) =>
            {
                // A value of the wrong kind for its field is skipped, as the engine does; broken JSON still fails.
                if (!(args.ErrorContext.Error is JsonReaderException)) args.ErrorContext.Handled = true;
            }
        });

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type type = obj.GetType();
            if (type.IsPrimitive || obj is string || obj is IEnumerable || type.IsEnum) return "{}";
            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text))
            {
                writer.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                writer.Indentation = 4;
                s_Serializer.Serialize(writer, obj, type);
            }
            return text.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object result = SerializationRules.NewInstance(type);
            Populate(json, result);
            return result;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            Populate(json, objectToOverwrite);
        }

        static void Populate(string json, object target)
        {
            try
            {
                using (var reader = new JsonTextReader(new StringReader(json)))
                {
                    reader.DateParseHandling = DateParseHandling.None;
                    if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                        throw new ArgumentException("JSON must represent an object type.");
                    s_Serializer.Populate(reader, target);
                }
            }
            catch (JsonReaderException ex)
            {
                throw new ArgumentException("JSON parse error: " + ex.Message, ex);
            }
        }

        /// <summary>Members are the serialized fields; engine object references are written as {"instanceID":n}.</summary>
        sealed class EngineContractResolver : DefaultContractResolver
        {
            public EngineContractResolver()
            {
                IgnoreSerializableInterface = true;
                IgnoreSerializableAttribute = true;
                SerializeCompilerGeneratedMembers = true;
            }

            protected override JsonContract CreateContract(Type objectType)
            {
                if (objectType.IsPrimitive || objectType == typeof(string) || objectType.IsEnum || objectType.IsArray ||
                    SerializationRules.IsList(objectType))
                    return base.CreateContract(objectType);
                JsonObjectContract contract = CreateObjectContract(objectType);
                if (!objectType.IsValueType) contract.DefaultCreator = () => SerializationRules.NewInstance(objectType);
                contract.DefaultCreatorNonPublic = false;
                contract.OverrideCreator = null;
                return contract;
            }

            protected override System.Collections.Generic.IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var properties = new System.Collections.Generic.List<JsonProperty>();
                foreach (FieldInfo field in SerializationRules.SerializedFields(type))
                {
                    JsonProperty property = CreateProperty(field, memberSerialization);
                    property.PropertyName = field.Name;
                    property.UnderlyingName = field.Name;
                    property.Readable = true;
                    property.Writable = true;
                    property.Ignored = false;
                    property.ShouldSerialize = null;
                    property.DefaultValueHandling = DefaultValueHandling.Include;
                    property.NullValueHandling = NullValueHandling.Include;
                    property.ValueProvider = new FilledValueProvider(property.ValueProvider, field.FieldType);
                    Type element = SerializationRules.ElementType(field.FieldType);
                    if (typeof(Object).IsAssignableFrom(field.FieldType)) property.Converter = ReferenceConverter.Instance;
                    else if (element != null && typeof(Object).IsAssignableFrom(element)) property.ItemConverter = ReferenceConverter.Instance;
                    else property.Converter = null;
                    properties.Add(property);
                }
                return properties;
            }
        }

        /// <summary>Writes a missing string, list or nested class as an empty one, as the engine does.</summary>
        sealed class FilledValueProvider : IValueProvider
        {
            readonly IValueProvider m_Inner;
            readonly Type m_Type;

            public FilledValueProvider(IValueProvider inner, Type type)
            {
                m_Inner = inner;
                m_Type = type;
            }

            public void SetValue(object target, object value) => m_Inner.SetValue(target, value);

            public object GetValue(object target)
            {
                object value = m_Inner.GetValue(target);
                if (value != null) return value;
                if (typeof(Object).IsAssignableFrom(m_Type)) return ReferenceConverter.Missing;
                if (m_Type == typeof(string)) return "";
                if (m_Type.IsArray) return Array.CreateInstance(m_Type.GetElementType(), 0);
                if (SerializationRules.IsList(m_Type)) return Activator.CreateInstance(m_Type);
                if (!typeof(Object).IsAssignableFrom(m_Type) && !Recursive(m_Type, m_Type, 0)) return SerializationRules.NewInstance(m_Type);
                return null;
            }

            // A class that contains itself stays null rather than being filled without end.
            static bool Recursive(Type root, Type type, int depth)
            {
                if (depth > 10) return true;
                foreach (FieldInfo f in SerializationRules.SerializedFields(type))
                {
                    Type t = SerializationRules.ElementType(f.FieldType) ?? f.FieldType;
                    if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) continue;
                    if (t == root || Recursive(root, t, depth + 1)) return true;
                }
                return false;
            }
        }

        sealed class ReferenceConverter : JsonConverter
        {
            internal static readonly ReferenceConverter Instance = new ReferenceConverter();

            // Stands for a null reference, which is written as {"instanceID":0}.
            internal static readonly object Missing = new object();

            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(value is Object o && o ? o.GetInstanceID() : 0);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                var token = Newtonsoft.Json.Linq.JToken.ReadFrom(reader);
                int id = token.Type == Newtonsoft.Json.Linq.JTokenType.Object ? (int?)token["instanceID"] ?? 0 : 0;
                Object found = id != 0 ? Object.FindLive(id) : null;
                return found != null && objectType.IsInstanceOfType(found) ? found : null;
            }
        }
    }
}
