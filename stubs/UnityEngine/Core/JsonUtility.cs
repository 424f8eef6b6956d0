// Stand-in for UnityEngine.JsonUtility (engine core). Hands the work to Newtonsoft.Json with
// Unity's field rules (public or [SerializeField] fields of serializable types, no properties),
// calling ISerializationCallbackReceiver around it. A reference to a UnityEngine.Object is
// written as {"instanceID":N}; read from a string it is the Resources path of the asset, and
// read from an object it is an inline ScriptableObject (of its "$type", else the field's type).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Builds one Newtonsoft settings object on first use; ToJson, FromJson and
    /// ReadScriptableObject, which Resources.Load calls for asset files, all share it.
    /// </summary>
    public static class JsonUtility
    {
        static JsonSerializerSettings s_settings;

        internal static JsonSerializerSettings settings => s_settings ??= new JsonSerializerSettings
        {
            ContractResolver = new UnityFieldsResolver(),
            Converters = { new ObjectReferenceConverter() },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor
        };

        public static string ToJson(object obj, bool prettyPrint = false)
        {
            // Any UnityEngine.Object, a MonoBehaviour or ScriptableObject included, meets
            // ObjectReferenceConverter at the root and comes out as {"instanceID":N}. Unity writes
            // the fields of a MonoBehaviour or ScriptableObject and throws ArgumentException for
            // other engine types.
            return obj == null ? "" : JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None, settings);
        }

        public static object FromJson(string json, Type type)
        {
            // Unity throws ArgumentException for an abstract type or a UnityEngine.Object type.
            // Here an Object type goes to ObjectReferenceConverter.ReadJson, which gives a
            // Resources asset, an inline ScriptableObject or null.
            return JsonConvert.DeserializeObject(json, type, settings);
        }

        internal static ScriptableObject ReadScriptableObject(JObject json, Type type, string name)
        {
            var named = (string)json["$type"];
            if (named != null)
            {
                type = FindType(named);
                json.Remove("$type");
            }
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type)) return null;
            var so = ScriptableObject.Create(type);
            so.m_name = name;
            using (var reader = json.CreateReader()) JsonSerializer.Create(settings).Populate(reader, so);
            so.Wake();
            return so;
        }

        static Type FindType(string name)
        {
            var assembly = typeof(Object).Assembly;
            return assembly.GetType(name) ?? assembly.GetTypes().FirstOrDefault(t => t.Name == name);
        }

        sealed class UnityFieldsResolver : DefaultContractResolver
        {
            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                return Cloner.Fields(objectType).Cast<MemberInfo>().ToList();
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                p.Readable = p.Writable = true;
                return p;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var c = base.CreateObjectContract(objectType);
                c.DefaultCreator ??= () => Cloner.New(objectType);
                if (typeof(ISerializationCallbackReceiver).IsAssignableFrom(objectType))
                {
                    c.OnSerializingCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnBeforeSerialize());
                    c.OnDeserializedCallbacks.Add((o, _) => ((ISerializationCallbackReceiver)o).OnAfterDeserialize());
                }
                return c;
            }
        }

        sealed class ObjectReferenceConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return typeof(Object).IsAssignableFrom(objectType);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                new JObject { ["instanceID"] = value is Object o && o ? o.GetInstanceID() : 0 }.WriteTo(writer);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var token = JToken.Load(reader);
                if (token.Type == JTokenType.String) return Resources.Load((string)token, objectType);
                return token is JObject json && json["instanceID"] == null ? ReadScriptableObject(json, objectType, "") : null;
            }
        }
    }
}
