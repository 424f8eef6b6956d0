/*
 * Formats validation messages: an empty or null key becomes "Empty Key", GameObject resources are
 * named "Prefab", and other types are named by their own name.
 */
using UnityEngine;

namespace Settings.Validation.Attributes
{
    public static class Helper
    {
        public static string GetNiceKey(string keyName)
        {
            return string.IsNullOrEmpty(keyName) ? "Empty Key" : keyName;
        }

        public static string GetResourceTypeName(System.Type resourceType)
        {
            return resourceType == typeof(GameObject) ? "Prefab" : resourceType.Name;
        }
    }
}
