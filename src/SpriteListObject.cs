/*
 * Holds name and sprite pairs. GetSpriteForName returns the sprite of the first entry whose name
 * matches, or null when none does, so a duplicate name resolves to the earliest entry.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Create Sprite List")]
public class SpriteListObject : ScriptableObject
{
    [Serializable]
    public struct Item
    {
        public string name;
        public Sprite sprite;
    }

    [SerializeField]
    public Item[] m_items;

    public Sprite GetSpriteForName(string name)
    {
        Sprite sprite = null;
        foreach (var item in m_items)
        {
            if (item.name == name)
            {
                sprite = item.sprite;
                break;
            }
        }

        return sprite;
    }
}
