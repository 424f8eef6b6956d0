/*
 * Stores name and prefab pairs, and CreatePrefabDict copies them into a new dictionary keyed by
 * name.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Create Named Prefab List")]
public class NamedPrefabsList : ScriptableObject
{
    [Serializable]
    public class PrefabInfo
    {
        public string name;
        public GameObject prefab;
    }
   
    
    public PrefabInfo[] items;

    public static Dictionary<string, GameObject> CreatePrefabDict(NamedPrefabsList list)
    {
        var namedPrefabs = new Dictionary<string, GameObject>();

        foreach (var item in list.items)
        {
            // Dictionary.Add throws on a repeated or null name, so each entry needs a distinct,
            // non-null name.
            namedPrefabs.Add(item.name, item.prefab);
        }

        return namedPrefabs;
    }
}
