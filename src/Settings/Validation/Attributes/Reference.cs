/*
 * Checks that every key a member holds exists in another config table. The table is fetched by
 * calling SettingsProvider.Get through reflection with Dictionary<string, configType>. The path
 * comes from the constructor or from the ConfigPath attribute on configType. A missing path or a
 * missing table throws instead of returning a failure, while a missing key returns false with a
 * message.
 */
using DrateLix;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Settings.Validation.Attributes
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class Reference : Attribute, IValidationAttribute
    {
        Type m_configType;
        string m_configPath;

        public Reference(Type configType, string configPath = null)
        {
            m_configType = configType;
            m_configPath = configPath;
        }

        /// <summary>
        /// Yields a string as one key, each element of a string[] as a key, and recurses into the
        /// values of a dictionary. Any other value, including null or a List&lt;string&gt;, yields
        /// nothing and so passes.
        /// </summary>
        IEnumerable<string>GetKeys(object source)
        {
            switch (source)
            {
                case string value:
                    yield return value;
                    break;

                case string[] values:
                    foreach (var element in values)
                        yield return element;
                    break;

                case IDictionary dict:
                    foreach (var val in dict.Values)
                    {
                        foreach (var element in GetKeys(val))
                            yield return element;
                    }
                    break;
            }
        }

        public (bool, string) Validate(object targetObject, string keyName, MemberInfo memberInfo)
        {            
            if (m_configPath == null)
            {
                var configPathAttrib = m_configType.GetCustomAttribute<ConfigPath>();
                if (configPathAttrib == null)
                {
                    throw new System.NullReferenceException($"{Helper.GetNiceKey(keyName)}: '{memberInfo.Name}' field path to referenced config not specified");
                }
                // The resolved path is cached in m_configPath, so the attribute lookup happens
                // once per attribute instance.
                m_configPath = configPathAttrib.configPath;
            }
            
            var GetMethod = typeof(SettingsProvider).GetMethod("Get", BindingFlags.Public | BindingFlags.Static);
            var dictionaryType = typeof(Dictionary<,>).MakeGenericType(typeof(string), m_configType);
            var GenericMethod = GetMethod.MakeGenericMethod(dictionaryType);

            var dictionary = GenericMethod.Invoke(null, new object[] { m_configPath }) as IDictionary;
            if (dictionary == null)
            {
                throw new System.NullReferenceException($"{Helper.GetNiceKey(keyName)}: Referenced by '{memberInfo.Name}' field config not found");
            }

            //actual validation
            var value = TypesUtils.GetValue(memberInfo, targetObject);
            // Stops at the first key missing from the table, so the message reports only that key.
            foreach (var referenceKey in GetKeys(value))
            {
                if (!dictionary.Contains(referenceKey))
                {
                    return (false, $"{Helper.GetNiceKey(keyName)}: Value '{referenceKey}' referenced from '{memberInfo.Name}' isn't found in {m_configPath}");
                }
            }

            return (true, null);
        }
    }
}
