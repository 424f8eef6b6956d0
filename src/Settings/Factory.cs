/*
 * Loads JSON text assets through ResourceLoader and turns them into settings objects: a keyed
 * dictionary, a list, or a single table object. CreateDictionaryFromFile parses a top-level JSON
 * array and passes it to CreateDictionarySettings. That method keys each entry by the field named
 * by the instance's keyName. CreateListFromFile converts each array element with a supplied
 * converter, or by default with CreateISettingsCreator, which fills instances through
 * ISettings.LoadFromJson.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using MiniJSON;

namespace Settings
{
    /// <summary>
    /// Attribute holding an optional config name key; the parameterless constructor leaves
    /// configNameKey null.
    /// </summary>
    public class Parse : System.Attribute
    {
        public string configNameKey;

        public Parse()
        {
        }

        public Parse(string configName)
        {
            configNameKey = configName;
        }
    }
   
    public class Factory
    {
        public static Dictionary<string,T> CreateDictionaryFromFile<T>(string fileName) where T :ISettings,new()
        {
            TextAsset Data = ResourceLoader.Load(fileName) as TextAsset;
            // A missing asset, or a top level that is not a JSON array, is logged and yields an
            // empty dictionary rather than null.
            if (Data != null)
            {
                List<object> objectInfo = MiniJSON.Json.Deserialize(Data.text) as List<object>;
                if (objectInfo != null)
                {
                    return CreateDictionarySettings<T>(objectInfo, fileName);
                }
                else
                {
                    Debug.LogError("failed to parse a file \""+fileName+"\"");
                }
            }
            else
            {Debug.LogError("settings file name "+fileName+" was missed or damaged");}
            return new Dictionary<string, T>();
        }
        /// <summary>
        /// When no converter is passed, the ISettings-based creator is used. Elements that are not
        /// JSON objects reach the converter as null.
        /// </summary>
        public static List<T> CreateListFromFile<T>(string fileName,Func<Dictionary<string,object>, T> dictDataConverter =null) where T: new()
        {
            List<T> result = new List<T>();
            TextAsset Data = ResourceLoader.Load(fileName) as TextAsset;
            if (Data != null)
            {
                var list = Json.Deserialize(Data.text) as List<object>;
                if (dictDataConverter == null)
                {
                    dictDataConverter = CreateISettingsCreator<T>();
                }
               

                foreach (var d in list)
                {
                   var info = d as Dictionary<string, object>;
                   result.Add(dictDataConverter(info));
                }
            }
            else
            {Debug.LogError("settings file name "+fileName+" was missed or damaged");}
            return result;
        }

        public static Func<Dictionary<string, object>, T> CreateISettingsCreator<T>() where T : new()
        {
            // If T does not implement ISettings, the error is logged and the default-constructed
            // instance is still returned unfilled.
            return dictSettings => {
                    T result = new T();
                    var settings = result as ISettings;
                    if (settings != null)
                    {
                        settings.LoadFromJson(dictSettings);
                        return result;
                    }
                    else
                    {
                        Debug.LogError("cannot load because ISettings is not supported for " + typeof(T));
                    }
                    return result;
                };
        }

        /// <summary>
        /// The whole parsed array goes to one new table object's LoadFromJson instead of being
        /// split into entries.
        /// </summary>
        public static T CreateSettingsFromFile<T>(string fileName) where T : ISettingsTable, new()
        {
            TextAsset Data = ResourceLoader.Load(fileName) as TextAsset;
            List<object> items = MiniJSON.Json.Deserialize(Data.text) as List<object>;
            var t = new T();
            t.LoadFromJson(items);
            return t;
        }
        /// <summary>
        /// when ISettings have keyName is null or empty object, Guid will be generated.
        /// </summary>
        public static Dictionary<string, T> CreateDictionarySettings<T>(List<object> objectsInfo,string debugInfo) where T : ISettings, new ()
		{
			Dictionary <string, T> dictT = new Dictionary<string, T>();
            foreach (var o in objectsInfo)
            {
                var t = new T();
                var entry = o as Dictionary<string, object>;
                string _key =string.Empty;
                // keyName is read from the fresh instance before LoadFromJson, so it must already
                // be set when the instance is constructed. For example, keyName "id" and entry
                // {"id":"sword"} give the key "sword". Entries lacking that field keep
                // string.Empty and overwrite one another.
                if (string.IsNullOrEmpty(t.keyName))
                {
                    _key = Guid.NewGuid().ToString("N");
                }
                else if (entry.ContainsKey(t.keyName))
                {
                    _key = entry[t.keyName] as string;
                }
                t.LoadFromJson(entry);
               
                // On duplicate keys the later entry replaces the earlier one. The warning appends
                // debugInfo, which is the file name when called from CreateDictionaryFromFile.
                if (dictT.ContainsKey(_key))
                {
                    Debug.LogWarning("the key " + _key + " is already exists in the dictionary, overwriting."+debugInfo);
                }
                dictT[_key] = t;
            }
            return dictT;
        }
    }

    /// <summary>
    /// Marker attribute with no members.
    /// </summary>
    public class ObjectIdKeyAttribute : Attribute
    {
    }
}
