/*
 * Translates text by key, where the key is given directly or built from a template such as
 * "{$PREFAB.NAME}_{$COMPONENT.NAME}_{$FIELD.NAME}". Init loads per-type rules and two dictionaries
 * from LocalizationSettings: one for the stored or system language and the English fallback. A
 * lookup tries the current dictionary, then the fallback, then the caller's default. Keys are
 * built by Regex.Replace, with HandleVariable resolving each placeholder against an environment
 * dictionary through reflection and capitalising the result. ObjectLocalizationRule applies
 * per-field rules, using each field's current text as the key. Static helpers use one instance
 * obtained from DependencyResolver and cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;

public class LocalizationManager
{
    /// <summary>
    /// Resolved on first use and cached in m_instance, so later calls reuse the same object.
    /// </summary>
    private static LocalizationManager instance
    {
        get
        {
            return m_instance ?? (m_instance = DependencyResolver.Get<LocalizationManager>(true));
        }
    }
    
    /// <summary>
    /// Marks a member whose text is looked up under a key built from a template;
    /// GetLocalizedString(Type, ...) finds it by member name.
    /// </summary>
    public class LocalizedStringAttribute : Attribute
    {
        private const string DefaultKeyRule = "{$OBJECT.NAME}_{$FIELD.NAME}";
        /// <summary>
        /// Static and shared by every attribute instance; each key build overwrites the OBJECT and
        /// FIELD entries first.
        /// </summary>
        private static Dictionary<string, object> m_envMap = new Dictionary<string, object>(4);
        private readonly string m_keyRule;
        private readonly string m_dictionaryKey;

        public LocalizedStringAttribute(string dictionaryKey = null)
        {
            m_dictionaryKey = dictionaryKey;
        }

        public LocalizedStringAttribute(string keyRule, string dictionaryKey = null) : this(dictionaryKey)
        {
            m_keyRule = keyRule;
        }
        
        public string GetLocalizationKey(string fieldName, string objectName)
        {
            // OBJECT has no entry in VariablesMapByObjectNames, so NAME is read as the property
            // NAME. FIELD maps NAME to Name, hence this property is Name. With the default rule,
            // object "Door" and field "title" give "Door_Title".
            m_envMap["OBJECT"] = new { NAME = objectName };
            m_envMap["FIELD"] = new { Name = m_dictionaryKey ?? fieldName };

            return ObjectFieldLocalizationRule.GetLocalizationKey(
                m_keyRule ?? DefaultKeyRule,
                m_envMap,
                ObjectFieldLocalizationRule.HandleVariable
            );
        }
    }
    
    /// <summary>
    /// Per-field rule held by ObjectLocalizationRule; Awake must run after loading so the rule can
    /// find its member again.
    /// </summary>
    public interface IObjectFieldLocalizationRule
    {
        bool ignore { get; set; }
        
        string keyRule { get; set; }
        
        bool isValid { get; }

        void Awake(ObjectLocalizationRule objectLocalizationRule);

        string GetLocalizationKey(Dictionary<string, object> env);

        object GetValue(object o);

        void SetValue(object o, object newValue);
    }
    
    [System.Serializable]
    public class ObjectFieldLocalizationRule : IObjectFieldLocalizationRule
    {
        public const BindingFlags FieldDefaultBindingFlags =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        [NonSerialized] public static string PREFAB = "PREFAB";
        [NonSerialized] public static string COMPONENT = "COMPONENT";
        [NonSerialized] public static string PARENT = "PARENT";
        [NonSerialized] public static string FIELD = "FIELD";
        [NonSerialized] private static StringBuilder m_stringBuilder = new StringBuilder(255);
        /// <summary>
        /// Maps template member names to reflected names: Unity objects expose name, while
        /// FieldInfo and the attribute's FIELD object expose Name.
        /// </summary>
        [NonSerialized] private static Dictionary<string, string> UnityObjectVariableNames = new Dictionary<string, string>() {
            {"NAME", "name"}
        };
        [NonSerialized] private static Dictionary<string, string> FieldObjectVariableNames = new Dictionary<string, string>() {
            {"NAME", "Name"}
        };
        
        [NonSerialized]
        public static Dictionary<string, Dictionary<string, string>> VariablesMapByObjectNames = new Dictionary<string, Dictionary<string, string>>()
        {
            { PREFAB, UnityObjectVariableNames },
            { COMPONENT, UnityObjectVariableNames },
            { PARENT, UnityObjectVariableNames },
            { FIELD, FieldObjectVariableNames }
        };
        /// <summary>
        /// Not serialized; only m_fieldName persists, and Awake looks the field up again from it.
        /// </summary>
        [NonSerialized] private FieldInfo m_fieldInfo;
        private readonly String m_fieldName;
        private FieldInfo fieldInfo => m_fieldInfo;
        public bool ignore { get; set; }
        public string keyRule { get; set; }
        /// <summary>
        /// False until a FieldInfo is bound, for example on a deserialised rule before Awake, or
        /// when Awake finds no field of the stored name.
        /// </summary>
        public bool isValid => m_fieldInfo != null && keyRule != null;
        
        [JsonConstructor] private ObjectFieldLocalizationRule()
        {
        }

        public ObjectFieldLocalizationRule(FieldInfo fieldInfo)
        {
            m_fieldInfo = fieldInfo;
            m_fieldName = m_fieldInfo.Name;
            keyRule = "{$PREFAB.NAME}_{$COMPONENT.NAME}_{$FIELD.NAME}";
        }

        /// <summary>
        /// Reflection failures, such as a target of the wrong type, are written to the console and
        /// yield null, which ApplyLocalization skips.
        /// </summary>
        public object GetValue(object o)
        {
            try
            {
                return fieldInfo.GetValue(o);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            return null;
        }

        public void SetValue(object o, object newValue)
        {
            fieldInfo.SetValue(o, newValue);
        }

        /// <summary>
        /// Uppercases the first letter after an optional "m_" prefix, dropping the prefix.
        /// "m_speed" gives "Speed" and "title" gives "Title". "m_Speed" and "Speed" come back
        /// unchanged, keeping the prefix in "m_Speed". It uses one shared static StringBuilder.
        /// </summary>
        public static string NicifyVariableName(string variableName)
        {
            int offset = 0;
            if (string.IsNullOrEmpty(variableName))
            {
                return variableName;
            }
            if (variableName.StartsWith("m_"))
            {
                offset = 2;
            }
            if (Char.IsUpper(variableName, offset))
            {
                return variableName;
            }
            m_stringBuilder.Clear();
            m_stringBuilder.Append(Char.ToUpperInvariant(variableName[offset]));
            m_stringBuilder.Append(variableName, offset + 1, variableName.Length - (offset + 1));
            return m_stringBuilder.ToString();
        }

        /// <summary>
        /// Group 1 is the path inside "{$...}", e.g. "PREFAB.NAME". The first part picks the root
        /// object from env. Each later part is read as a field or property of the previous value,
        /// renamed through VariablesMapByObjectNames when the previous part has a map. An unknown
        /// root or a null result leaves the placeholder text in the key.
        /// </summary>
        public static string HandleVariable(Match match, Dictionary<string, object> env)
        {
            String[] varParts = match.Groups[1].Value.Split('.');
            
            if (!env.TryGetValue(varParts[0], out object o))
            {
                return match.Value;
            }
            
            for (int iPart = 1; iPart < varParts.Length; iPart++)
            {
                string varPart = varParts[iPart];
                if (VariablesMapByObjectNames.TryGetValue(varParts[iPart - 1], out Dictionary<string, string> varMap) && varMap.TryGetValue(varPart, out string actualVarName)) {
                    varPart = actualVarName;
                }
                o = ReflectionUtils.GetFieldOrPropertyValue(o.GetType(), o, varPart, true,
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }
            
            if (o == null)
            {
                return match.Value;
            }
            
            return NicifyVariableName(o.ToString());
        }

        public string GetLocalizationKey(Dictionary<string, object> env)
        {
            return GetLocalizationKey(keyRule, env, fieldInfo);
        }

        public static string GetLocalizationKey(string keyRule, Dictionary<string, object> env, Func<Match, Dictionary<string, object>, string> variableHandler)
        {
            // The pattern captures letters, commas and dots plus at most one more character before
            // the closing brace. Each match is replaced by the handler's result, and text outside
            // placeholders is kept.
            return Regex.Replace(keyRule, @"{\$([A-Z,a-z,.]*.?)}", m => variableHandler(m, env));
        }
        
        private static string GetLocalizationKey(string keyRule, Dictionary<string, object> env, FieldInfo fieldInfo)
        {
            // Puts the FieldInfo under FIELD so {$FIELD.NAME} reads FieldInfo.Name. The entry is
            // removed afterwards, so env ends without FIELD.
            env[FIELD] = fieldInfo;
            var resultKey = GetLocalizationKey(keyRule, env, HandleVariable);
            env.Remove(FIELD);
            return resultKey;
        }

        public void Awake(ObjectLocalizationRule objectLocalizationRule)
        {
            // Looks up the stored name on the owning rule's objectType; if no such field exists,
            // m_fieldInfo is null and isValid is false.
            m_fieldInfo = objectLocalizationRule.objectType.GetField(m_fieldName, FieldDefaultBindingFlags);
        }
    }

    [System.Serializable]
    public class ObjectLocalizationRule
    {
        public bool ignore { get; set; }
        
        /// <summary>
        /// Get-only, so only the Type constructor sets it; the JSON constructor leaves it and
        /// m_fields null.
        /// </summary>
        public Type objectType { get; }
        
        private Dictionary<string, IObjectFieldLocalizationRule> m_fields;
        public IReadOnlyDictionary<string, IObjectFieldLocalizationRule> fields => m_fields;

        [JsonConstructor] public ObjectLocalizationRule()
        {
        }

        public ObjectLocalizationRule(Type objectType)
        {
            this.objectType = objectType;
            m_fields = new Dictionary<string, IObjectFieldLocalizationRule>();
        }
        
        /// <summary>
        /// Each field's current text is the lookup key. A missing key returns the key itself, so a
        /// field is written only when a different translation exists. Ignored and null fields are
        /// skipped.
        /// </summary>
        public void ApplyLocalization(object localizedObject, LocalizationManager localizationManager)
        {
            foreach (KeyValuePair<string, IObjectFieldLocalizationRule> field in m_fields)
            {
                if (field.Value.ignore)
                {
                    continue;
                }
                string originalValue = field.Value.GetValue(localizedObject)?.ToString();
                if (originalValue == null)
                {
                    continue;
                }
                string localizedText = localizationManager.GetLocalizedString(originalValue);
                if (localizedText != originalValue)
                {
                    field.Value.SetValue(localizedObject, localizedText);
                }
            }
        }

        public void Awake()
        {
            foreach (KeyValuePair<string, IObjectFieldLocalizationRule> field in m_fields)
            {
                field.Value.Awake(this);
            }
        }
    }
    
    /// <summary>
    /// Keeps key and default so the text can be looked up again. The cached translation is not
    /// serialized; Awake rebuilds it, and value looks it up through the shared instance while it is
    /// absent.
    /// </summary>
    [Serializable]
    public struct LocalizedString
    {
        public string key => m_localizationKey;
        public string value => m_localizedValue ?? GetLocalized(m_localizationKey, m_defaultValue);
        private string m_localizationKey;
        private string m_defaultValue;
        [NonSerialized] private string m_localizedValue;

        public LocalizedString(LocalizationManager lm, string localizationKey, string defaultValue)
        {
            m_localizationKey = localizationKey;
            m_defaultValue = defaultValue;
            m_localizedValue = lm.GetLocalizedString(m_localizationKey, defaultValue);
        }
        
        public LocalizedString(LocalizationManager lm, Type t, string fieldName, string objectName, string defaultValue)
        {
            m_defaultValue = defaultValue;
            // The key comes from the member's LocalizedStringAttribute; with no such member the
            // key stays null and the cached value is defaultValue.
            m_localizedValue = lm.GetLocalizedString(t, fieldName, objectName, m_defaultValue, out m_localizationKey);
        }

        public void Awake(LocalizationManager lm)
        {
            m_localizedValue = lm.GetLocalizedString(m_localizationKey, m_defaultValue);
        }
    }

    public IReadOnlyDictionary<string, string> currentLocalization => m_currentLocalization;

    private static LocalizationManager m_instance = null;
    private List<Localized> m_localizationChangeListeners = new List<Localized>();

    private static string DefaultLocalizationFullName = "English";

    private LocalizationSettings m_localizationSettings;
    private TextAsset m_localizationConfigAsset;
    private Dictionary<Type, ObjectLocalizationRule> m_localizationConfig;
    private Dictionary<String, String> m_currentLocalization;
    private Dictionary<String, String> m_defaultLocalization;
    private string[] m_objectStatusNames;

    /// <summary>
    /// Built once from the dictionaries loaded at that time, then cached, so later language changes
    /// do not refresh it.
    /// </summary>
    public static string[] objectStatusNames
    {
        get
        {
            return instance.m_objectStatusNames ?? (instance.m_objectStatusNames = new string[]
            {
                instance.GetLocalizedString("OPERATION_STATUS_OPEN_STRING"),
                instance.GetLocalizedString("OPERATION_STATUS_STOPPING_STRING"),
                instance.GetLocalizedString("OPERATION_STATUS_STOPPED_STRING")
            });
        }
    }

    /// <summary>
    /// Both dictionaries are chosen only here, the current one from the name
    /// GetCurrentLocalizationName returns.
    /// </summary>
    private void Init(LocalizationSettings localizationSettings)
    {
        m_localizationSettings = localizationSettings;
        m_localizationConfig = m_localizationSettings.GetLocalizationConfig();
        m_currentLocalization = m_localizationSettings.GetLocalizationByFullName(GetCurrentLocalizationName());
        m_defaultLocalization = m_localizationSettings.GetLocalizationByFullName(DefaultLocalizationFullName);
    }

    public LocalizationManager(LocalizationSettings localizationSettings)
    {
        Init(localizationSettings);
    }
    
    public LocalizationManager()
    {
        Init(ResourceLoader.Load<LocalizationSettings>("LocalizationSettings"));
    }

    public ObjectLocalizationRule GetObjectLocalizationRule(Type objectType)
    {
        m_localizationConfig.TryGetValue(objectType, out ObjectLocalizationRule rule);
        return rule;
    }

    public List<string> GetLocalizationNames() => m_localizationSettings.GetLocalizationNames();

    /// <summary>
    /// A stored "Language" preference always wins. Otherwise the system language picks a display
    /// name, English for English and any unlisted language; Belarusian shares the Russian entry and
    /// Catalan the Spanish one.
    /// </summary>
    public string GetCurrentLocalizationName()
    {
        string language = DefaultLocalizationFullName;
        if (!PlayerPrefs.HasKey("Language"))
        {
            switch (Application.systemLanguage)
            {
                case SystemLanguage.English:
                    break;
                case SystemLanguage.Belarusian:
                case SystemLanguage.Russian:
                    language = "Русский";
                    break;
                case SystemLanguage.German:
                    language = "Deutsch";
                    break;
                case SystemLanguage.French:
                    language = "Français";
                    break;
                case SystemLanguage.Italian:
                    language = "Italiano";
                    break;
                case SystemLanguage.Catalan:
                case SystemLanguage.Spanish:
                    language = "Español";
                    break;
                case SystemLanguage.Chinese:
                case SystemLanguage.ChineseSimplified:
                case SystemLanguage.ChineseTraditional:
                    language = "中国人";
                    break;
                case SystemLanguage.Lithuanian:
                    language = "Lietuvių";
                    break;
            }
        }
        
        return PlayerPrefs.GetString("Language", language);
    }

    public void SetCurrentLocalization(string localizationName)
    {
        // An empty or null name stores English. Only the preference changes; the loaded
        // dictionaries stay as Init set them.
        PlayerPrefs.SetString("Language", String.IsNullOrEmpty(localizationName) ? DefaultLocalizationFullName : localizationName);
        PlayerPrefs.Save();
    }

    public string GetLocalizedString(Type t, string fieldName, string objectName, string defaultValue)
    {
        return GetLocalizedString(t, fieldName, objectName, defaultValue, out _);
    }

    public string GetLocalizedString(Type t, string fieldName, string objectName, string defaultValue, out string localizationKey)
    {
        // GetMember returns the public members of that name, and the first one carrying the
        // attribute is used.
        MemberInfo fieldInfo = t.GetMember(fieldName).FirstOrDefault(member => member.GetCustomAttribute<LocalizedStringAttribute>() != null);
        LocalizedStringAttribute localizedStringAttribute = fieldInfo?.GetCustomAttribute<LocalizedStringAttribute>();
        localizationKey = null;
        if (fieldInfo == null || localizedStringAttribute == null)
        {
            return defaultValue;
        }
        localizationKey = localizedStringAttribute.GetLocalizationKey(fieldName, objectName);
        return GetLocalizedString(localizationKey, defaultValue);
    }

    public string GetLocalizedString(string localizationKey, string defaultValue)
    {
        try
        {
            // Order is current language, then English when it is a different dictionary object,
            // then defaultValue. Any exception, such as from a null key, is logged and returns the
            // literal "No localization" instead of the default.
            if (m_currentLocalization.TryGetValue(localizationKey, out string localizedValue))
            {
                return localizedValue;
            }
            else if (m_currentLocalization != m_defaultLocalization && m_defaultLocalization.TryGetValue(localizationKey, out localizedValue))
            {
                return localizedValue;
            }
            return defaultValue;
        }
        catch (Exception)
        {
            Debug.LogWarning("No localization");
            return "No localization";
        }
    }
    
    public string GetLocalizedString(string localizationKey)
    {
        // The key doubles as the default, so untranslated keys come back as themselves.
        return GetLocalizedString(localizationKey, localizationKey);
    }

    public static string GetLocalized(string localizationKey)
    {
        return instance.GetLocalizedString(localizationKey);
    }

    public static string GetLocalized(string localizationKey, string defaultValue)
    {
        return instance.GetLocalizedString(localizationKey, defaultValue);
    }
    
    public void LocalizeDropdown(TMP_Dropdown dropdown)
    {
        // Option texts serve as keys, so options without an entry keep their text.
        foreach (TMP_Dropdown.OptionData option in dropdown.options)
        {
            option.text = GetLocalizedString(option.text);
        }
    }

    /// <summary>
    /// List semantics: registering twice keeps two entries, and Unregister removes only the first
    /// match.
    /// </summary>
    public void Register(Localized localized)
    {
        m_localizationChangeListeners.Add(localized);
    }

    public void Unregister(Localized localized)
    {
        m_localizationChangeListeners.Remove(localized);
    }
}
