/*
 * Holds an inspector-edited list of name and color pairs. GetColorForName scans the list in order
 * and returns the first entry whose name matches, or white when none does, so a duplicate name
 * resolves to the earliest entry.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Create Color List")]
public class ColorListObject : ScriptableObject
{
    [Serializable]
    public struct Item
    {
        public string name;
        public Color color;
    }

    [SerializeField]
    public Item[] m_items;

    public Color GetColorForName(string name)
    {
        Color color  = Color.white;
        foreach (var item in m_items)
        {
            if (item.name == name)
            {
                color = item.color;
                break;
            }
        }

        return color;
    }
}
