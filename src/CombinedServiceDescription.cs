/*
 * Asset that gives each CombinedServiceType an icon and title, and looks them up by type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;

[Serializable]
[CreateAssetMenu(menuName = "Resources/CombinedServiceTypeInfo")]
public class CombinedServiceDescription : ScriptableObject
{
    [Serializable]
    public class Item
    {
        public CombinedServiceType type;
        public Sprite icon;
        public string title;
    }

    public List<Item> items;

    public Dictionary<CombinedServiceType, Item> m_itemByCombinedType;
    
    /// <summary>
    /// Built from items on first read and then cached, so later edits to items are not seen; a
    /// repeated type makes ToDictionary throw.
    /// </summary>
    public Dictionary<CombinedServiceType, Item> itemByCombinedType => m_itemByCombinedType ??= items.ToDictionary(item => item.type);
}
