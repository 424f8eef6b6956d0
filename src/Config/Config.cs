/*
 * Applies configuration to static fields found by reflection. The constructor scans the executing
 * assembly for classes marked RequireConfig and records their ConfigField fields under the
 * attribute's name or the type's full name. InitWithConfig reads a JSON object whose top-level
 * keys are those names and assigns each nested value to the static field with the same name.
 * CreateConfig and UpdateConfig go the other way, taking a snapshot of the current static values
 * and writing it to a file or merging it into one. ConfigField instance fields are recorded but
 * skipped on every read and write path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using TrafficSystem;
using TypeReferences;
using UnityEngine;

namespace Config
{
    public class Config
    {
        public static string DefaultCustomConfigPath = Application.dataPath + "/Resources/";
        public static string CustomConfigExtension = "shconfig";

        /// <summary>
        /// Exposes every instance field, private ones included, as a readable and writable JSON
        /// property and ignores properties. Type.GetFields does not return private fields declared
        /// on base classes, so those are left out.
        /// </summary>
        private class FieldsOnlyContractResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(System.Type type, MemberSerialization memberSerialization)
            {
                var fieldProperties = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Select(f => base.CreateProperty(f, memberSerialization)).ToList();

                fieldProperties.ForEach(p => { p.Writable = true; p.Readable = true; });

                return fieldProperties;
            }
        }

        private List<System.Type> m_configurableTypes;
        /// <summary>
        /// Key is the section name used in JSON; value is the declaring type and its ConfigField
        /// fields.
        /// </summary>
        private Dictionary<string, (System.Type type, List<FieldInfo> fields)> m_typeConfigurableFields;
        private JsonSerializer m_sharedJsonSerializer;

        /// <summary>
        /// CreateConfig and UpdateConfig pass false here, so the files they write carry no $type
        /// metadata.
        /// </summary>
        private static JsonSerializerSettings GetSerializerSettings(bool typeNameHandling = true)
        {
            return new JsonSerializerSettings
            {
                ContractResolver = new FieldsOnlyContractResolver(),
                Formatting = Formatting.Indented,
                TypeNameHandling = typeNameHandling ? TypeNameHandling.All : TypeNameHandling.None
            };
        }

        /// <summary>
        /// Created on first use and reused for every token conversion; its resolver comes from
        /// TrafficSystemManager, not FieldsOnlyContractResolver, so reading and merging may map
        /// members differently from CreateConfig(string).
        /// </summary>
        private JsonSerializer sharedJsonSerializer
        {
            get => m_sharedJsonSerializer ??= new JsonSerializer
            {
                ContractResolver = TrafficSystemManager.GetSerializerSettings(true).ContractResolver
            };
        }

        public Config()
        {
            m_configurableTypes = new List<System.Type>();
            // The reflection scan runs once per Config instance, and the result is reused by every
            // later call.
            m_typeConfigurableFields = GetTypeConfigurableFields(ref m_configurableTypes);
        }

        /// <summary>
        /// Performs a search for all types that have a field with a ConfigField attribute.
        ///
        /// WARNING!
        /// Avoid calling the method often, it is a heavy-loaded one 
        /// </summary>
        /// 
        /// <param name="configurableTypes">
        /// An optional reference to the list of configurable types. It will be filled by valid types 
        /// </param>
        /// 
        /// <returns>
        /// A dictionary of key-value pairs [type-configurable fields] 
        /// </returns>
        public static Dictionary<string, (System.Type type, List<FieldInfo> fields)> GetTypeConfigurableFields(ref List<System.Type> configurableTypes)
        {
            // Accepts any type carrying RequireConfig, abstract classes included.
            TypeHasAttributeAttribute classFilter = new TypeHasAttributeAttribute(typeof(RequireConfig))
            {
                AllowAbstract = true
            };

            // Only the executing assembly is scanned; matches go into the caller's
            // configurableTypes list.
            ClassTypeReference.Utils.FilterTypes(Assembly.GetExecutingAssembly(), classFilter, null, configurableTypes);

            return SetupConfigurableTypes(configurableTypes);
        }

        /// <summary>
        /// A null or empty list yields an empty dictionary, and types without any ConfigField field
        /// are left out.
        /// </summary>
        private static Dictionary<string, (System.Type type, List<FieldInfo> fields)> SetupConfigurableTypes(List<System.Type> configurableTypes)
        {
            int configurableTypesCount = configurableTypes?.Count ?? 0;

            Dictionary<string, (System.Type type, List<FieldInfo> fields)> result = new Dictionary<string, (System.Type type, List<FieldInfo> fields)>(configurableTypesCount);

            if (configurableTypesCount == 0)
            {
                return result;
            }

            foreach (System.Type type in configurableTypes)
            {
                List<FieldInfo> types = ReflectionUtils.GetAllFields(type, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(fi => fi.GetCustomAttribute<ConfigField>() != null).ToList();

                if (types.Count > 0)
                {
                    RequireConfig attribute = type.GetCustomAttribute<RequireConfig>();
                    // A later type with the same section name overwrites an earlier one; for
                    // example, two classes both tagged RequireConfig("Traffic") leave only the one
                    // scanned last.
                    result[attribute.configName ?? type.FullName] = (type, types);
                }
            }

            return result;
        }

        /// <summary>
        /// Decodes the asset text as Base64, using Encoding.Default when no encoding is passed;
        /// malformed text throws FormatException.
        /// </summary>
        private string GetJSONString(TextAsset defaultConfig, System.Text.Encoding encoding = null)
        {
            byte[] data = System.Convert.FromBase64String(defaultConfig.text);
            return encoding != null ? encoding.GetString(data) : System.Text.Encoding.Default.GetString(data);
        }

        public void InitWithConfig(string configPath, TextAsset defaultConfig)
        {
            string config = string.Empty;

            // A readable file at configPath takes priority, and otherwise the asset's text is
            // parsed as it is.
            if (configPath != null && File.Exists(configPath))
            {
                config = File.ReadAllText(configPath);
            }
            else
            {
                config = defaultConfig.text;
            }

            JsonSerializerSettings readSettings = TrafficSystemManager.GetSerializerSettings(true);
            // Type-name handling is turned off for this read, so any $type entries in the text are
            // not used to pick types.
            readSettings.TypeNameHandling = TypeNameHandling.None;

            // Input whose root is not a JSON object gives null here, and the loop below then
            // throws NullReferenceException.
            JObject jObject = JsonConvert.DeserializeObject(config, readSettings) as JObject;

            foreach (var prop in jObject.Children())
            {
                if (prop is JProperty jProp)
                {
                    if (!m_typeConfigurableFields.TryGetValue(jProp.Name, out (System.Type type, List<FieldInfo> fields) inf))
                    {
                        // Sections with no matching configurable type are logged and skipped, so
                        // unknown sections never stop the load.
                        Debug.Log("Cannot apply config to - " + jProp.Name);
                        continue;
                    }

                    foreach (FieldInfo fi in inf.fields)
                    {
                        // For now, we support only static fields!
                        if (fi.IsStatic)
                        {
                            // Matches the field name exactly; a field missing from the section
                            // keeps its current value.
                            var jToken = jProp.Value[fi.Name];

                            if (jToken != null)
                            {
                                System.Type data_type = fi.FieldType;

                                // A HashSet<ServiceType> is read as a list of names and converted
                                // one by one; for example, ["Bus", "Bus"] ends up as a one-element
                                // set.
                                bool typeWasOverwritten = data_type == typeof(HashSet<ServiceType>);

                                if (typeWasOverwritten)
                                {
                                    data_type = typeof(List<string>);
                                }

                                var data = jToken.ToObject(data_type, sharedJsonSerializer);                                

                                if(typeWasOverwritten)
                                {
                                    List<string> buf = (List<string>)data;

                                    HashSet<ServiceType> set = new HashSet<ServiceType>();

                                    foreach(string serviceName in buf)
                                    {
                                        DrateLix.Utilities.EnumUtils.TryEnumFromString(serviceName, out ServiceType var);
                                        set.Add(var);
                                    }

                                    // Static fields are set with a null target; the whole value is
                                    // replaced, not merged into the field's current contents.
                                    fi.SetValue(null, set);
                                }
                                else
                                {
                                    fi.SetValue(null, data);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes a snapshot of the current static values for each section; sections whose
        /// ConfigField fields are all instance fields are omitted entirely.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> CreateConfig()
        {
            Dictionary<string, Dictionary<string, object>> config = new Dictionary<string, Dictionary<string, object>>();

            foreach (var kv in m_typeConfigurableFields)
            {
                string typeName = kv.Key;
                System.Type type = kv.Value.type;
                List<FieldInfo> fields = kv.Value.fields;

                bool hasStaticFields = false;
                Dictionary<string, object> data = new Dictionary<string, object>();

                foreach (FieldInfo field in fields)
                {
                    // For now, we support only static fields!
                    if (field.IsStatic)
                    {
                        hasStaticFields = true;
                        object value = field.GetValue(null);
                        data[field.Name] = value;
                    }
                }

                if (hasStaticFields)
                {
                    config[typeName] = data;
                }
            }

            return config;
        }

        /// <summary>
        /// Works only in play mode, then overwrites the file with the indented snapshot and no type
        /// names.
        /// </summary>
        public void CreateConfig(string configPath)
        {
            if (!Application.isPlaying)
            {
                Debug.Log("New Config can be create only in play mode");
                return;
            }

            string jsonString = JsonConvert.SerializeObject(CreateConfig(), GetSerializerSettings(false));

            File.WriteAllText(configPath, jsonString);
        }

        /// <summary>
        /// Merges the snapshot into the file: missing sections are added whole, missing fields are
        /// added, and existing fields are replaced only when forceFieldsOverride is set. Entries in
        /// the file that the code no longer knows are kept. Example: file {"A":{"x":1}} with code
        /// fields x=2 and y=3 and no override becomes {"A":{"x":1,"y":3}}.
        /// </summary>
        public bool UpdateConfig(string configPath, bool forceFieldsOverride)
        {
            Dictionary<string, Dictionary<string, object>> newConfig = CreateConfig();
            string text = File.ReadAllText(configPath);

            // Throws FileNotFoundException when configPath does not exist.
            JObject configJObject = JsonConvert.DeserializeObject(text, GetSerializerSettings(false)) as JObject;
            bool somethingIsChanged = false;

            foreach (var kv in m_typeConfigurableFields)
            {
                var fields = kv.Value.fields;

                if (newConfig.TryGetValue(kv.Key, out Dictionary<string, object> values))
                {
                    if (configJObject.TryGetValue(kv.Key, out JToken config))
                    {
                        // A section whose value is not a JSON object gives null here and makes the
                        // TryGetValue below throw.
                        JObject cfgValues = config as JObject;

                        foreach (FieldInfo field in fields)
                        {
                            // We can support only static fields!
                            if (field.IsStatic)
                            {
                                string fieldName = field.Name;
                                if (!cfgValues.TryGetValue(fieldName, out JToken cfgValue))
                                {
                                    JToken newValue = JToken.FromObject(values[fieldName], sharedJsonSerializer);
                                    cfgValues.Add(fieldName, newValue);
                                    somethingIsChanged = true;
                                }
                                else if (forceFieldsOverride)
                                {
                                    JToken newValue = JToken.FromObject(values[fieldName], sharedJsonSerializer);
                                    // Replace swaps the token inside its parent, so the field
                                    // keeps its position in the file.
                                    cfgValue.Replace(newValue);
                                    somethingIsChanged = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        JToken newCfg = JToken.FromObject(values, sharedJsonSerializer);
                        configJObject.Add(kv.Key, newCfg);
                        somethingIsChanged = true;
                    }
                }
            }

            // Returns false and leaves the file untouched when the merge added or replaced
            // nothing.
            if (!somethingIsChanged)
            {
                return false;
            }

            // CreateText truncates the file before the merged object is written back in full.
            using (StreamWriter file = File.CreateText(configPath))
            using (JsonTextWriter writer = new JsonTextWriter(file))
            {
                writer.Formatting = Formatting.Indented;
                configJObject.WriteTo(writer);
            }

            return true;
        }
    }
}
