/*
 * ScriptableObject holding a JSON config that maps types to ObjectLocalizationRule instances, plus
 * a list of languages, each with a JSON table of key to string. OnEnable runs Awake, which parses
 * the config and every language table into memory. Consumers then fetch the config or a language's
 * string dictionary. The config can also be loaded lazily on first request if it has not been
 * parsed yet. Language lookups are linear scans where the first matching entry wins.
 */
using System;
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;

[CreateAssetMenu(menuName = "Resources/Localization Settings")]
public class LocalizationSettings : ScriptableObject
{
    [SerializeField]
    TextAsset m_localizationConfigAsset;
    /// <summary>
    /// Cached parsed config; it stays null when no config asset is assigned.
    /// </summary>
    Dictionary<Type, LocalizationManager.ObjectLocalizationRule> m_localizationConfig;

    [Serializable]
    class Localization
    {
        public string fullName;
        public string name;
        public TextAsset localizationFile;
        [NonSerialized]
        public Dictionary<string, string> strings;

        public void Awake(JsonSerializerSettings serSettings)
        {
            strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(localizationFile.text, serSettings);
        }
    }
    [SerializeField]
    List<Localization> m_localizations;

    Dictionary<string, string> m_currentLocalization;

    /// <summary>
    /// Routes enable through Awake so the tables are parsed whenever Unity enables the asset.
    /// </summary>
    private void OnEnable()
    {
        Awake();
    }

    void Awake()
    {
        // TypeNameHandling.All lets the JSON name concrete types, so dictionary values can be
        // subclasses of ObjectLocalizationRule.
        JsonSerializerSettings serSettings = new JsonSerializerSettings { 
            ContractResolver = new DrateLix.Commands.FieldsOnlyContractResolver(),
            Formatting = Formatting.Indented,
            TypeNameHandling = TypeNameHandling.All
        };
        if (m_localizationConfigAsset != null)
        {
            m_localizationConfig = LoadLocalizationConfig<Dictionary<Type, LocalizationManager.ObjectLocalizationRule>, Type, LocalizationManager.ObjectLocalizationRule>(m_localizationConfigAsset);
        }

        foreach (Localization localization in m_localizations) 
        {
            // Only JSON reader errors are caught and logged per language, so one malformed file
            // does not stop the others from loading. Any other exception propagates out of Awake.
            try
            {
                localization.Awake(serSettings);
            }
            catch (JsonReaderException e)
            {
                Debug.LogError("Exception while parsing " + localization.fullName + " " + e.Message);
            }
        }
    }

    /// <summary>
    /// Returns the cached config or parses it now; it returns null when no config asset is
    /// assigned.
    /// </summary>
    public Dictionary<Type, LocalizationManager.ObjectLocalizationRule> GetLocalizationConfig()
    {
        if (m_localizationConfig != null)
        {
            return m_localizationConfig;
        }

        if (m_localizationConfigAsset != null)
        {
            m_localizationConfig = LoadLocalizationConfig<Dictionary<Type, LocalizationManager.ObjectLocalizationRule>, Type, LocalizationManager.ObjectLocalizationRule>(m_localizationConfigAsset);
        }

        return m_localizationConfig;
    }

    /// <summary>
    /// Matches on the short name; it returns null when no entry matches or when the matching entry
    /// failed to parse.
    /// </summary>
    public Dictionary<string, string> GetLocalization(string localizationName)
    {
        foreach (var localization in m_localizations)
        {
            if (localization.name == localizationName)
            {
                return localization.strings;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns null when the asset is null. Otherwise it deserializes the dictionary and calls
    /// Awake on each rule before handing the dictionary back.
    /// </summary>
    public static T LoadLocalizationConfig<T, K, V>(TextAsset configAsset) where T : Dictionary<K, V> where V : LocalizationManager.ObjectLocalizationRule
    {
        JsonSerializerSettings serSettings = new JsonSerializerSettings
        {
            ContractResolver = new DrateLix.Commands.FieldsOnlyContractResolver(),
            Formatting = Formatting.Indented,
            TypeNameHandling = TypeNameHandling.All
        };

        if (configAsset == null)
        {
            return default(T);
        }

        T config = JsonConvert.DeserializeObject<T>(configAsset.text, serSettings);
        foreach (var kvp in config)
        {
            kvp.Value.Awake();
        }

        return config;
    }

    public List<string> GetLocalizationNames()
    {
        return m_localizations.Select(x => x.fullName).ToList();
    }

    public List<string> GetLocalizationCultureNames()
    {
        return m_localizations.Select(x => x.name).ToList();
    }
    public Dictionary<string,string> GetLocalizationByFullName(string localizationFullName)
    {
        foreach (var localization in m_localizations)
        {
            if (localization.fullName == localizationFullName)
            {
                return localization.strings;
            }
        }

        return null;
    }
}
