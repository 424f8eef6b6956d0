/*
 * Holds prefabs. GetPrefabByPrefabName returns the first one whose GameObject name matches, or
 * null when none does.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Create Prefab List")]
public class PrefabsList : ScriptableObject
{
    public GameObject[] items;


    public GameObject GetPrefabByPrefabName(string name)
    {
        GameObject prefab = null;
        foreach (var item in items)
        {
            if (item.name == name)
            {
                prefab = item;
                break;
            }
        }

        return prefab;
    }
}
