/*
 * Shows a titled group of stat items and reuses their objects between updates. UpdateView moves
 * every active item into a cache grouped by the prefab's component type. For each stat, it takes a
 * cached item of that type or instantiates the prefab, updates it, and moves it to the end so the
 * display order matches the stats list. Cached items left unused are then deactivated.
 */
using System;
using System.Collections.Generic;
using Classes.Core;
using Classes.Game.UI.InfoPanel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


public class ObjectInfoPanelGroup : MonoBehaviour
{
    [SerializeField] private TMP_Text title;
    [SerializeField] private Transform statsContainer;

    /// <summary>
    /// Both pools are keyed by the runtime type of the data's prefab component, so items are only
    /// reused for stats of the same item class.
    /// </summary>
    [NonSerialized] private Dictionary<Type, List<ObjectInfoPanelStatItem>> m_cachedStatItems
        = new Dictionary<Type, List<ObjectInfoPanelStatItem>>();
    [NonSerialized] private Dictionary<Type, List<ObjectInfoPanelStatItem>> m_activeStatItems
        = new Dictionary<Type, List<ObjectInfoPanelStatItem>>();

    private void ReleaseActive()
    {
        foreach (var kvp in m_activeStatItems)
        {
            foreach (var statItem in kvp.Value)
            {
                if (!m_cachedStatItems.TryGetValue(kvp.Key, out var cachedStatItems))
                {
                    cachedStatItems = new List<ObjectInfoPanelStatItem>();
                    m_cachedStatItems.Add(kvp.Key, cachedStatItems);
                }

                cachedStatItems.Add(statItem);
            }
        }
        m_activeStatItems.Clear();
    }

    private ObjectInfoPanelStatItem GetFromCache(ObjectInfoPanelStatItemData data)
    {
        ObjectInfoPanelStatItem statItem = null;
        if (m_cachedStatItems.TryGetValue(data.behaviour.GetType(), out List<ObjectInfoPanelStatItem> cachedStatItems)
            && cachedStatItems.Count > 0)
        {
            // Items are taken from the end of the list so removal does not shift the other
            // elements.
            statItem = cachedStatItems[cachedStatItems.Count - 1];
            cachedStatItems.RemoveAt(cachedStatItems.Count - 1);
        }
        if (statItem == null)
        {
            statItem = Instantiate(data.behaviour, statsContainer);
        }
        if (!statItem.gameObject.activeSelf)
        {
            statItem.gameObject.SetActive(true);
        }

        if (!m_activeStatItems.TryGetValue(data.behaviour.GetType(), out List<ObjectInfoPanelStatItem> activeStatItems))
        {
            activeStatItems = new List<ObjectInfoPanelStatItem>();
            m_activeStatItems.Add(data.behaviour.GetType(), activeStatItems);
        }
        activeStatItems.Add(statItem);

        return statItem;
    }

    public void UpdateView(ObjectInfoPanelGroupData dataGroup)
    {
        ReleaseActive();
        title.text = dataGroup.title;

        for (var index = 0; index < dataGroup.stats.Count; index++)
        {
            var statItem = GetFromCache(dataGroup.stats[index]);
            statItem.UpdateView(dataGroup.stats[index]);
            // Moving each item to the end in turn leaves the children in the same order as
            // dataGroup.stats.
            statItem.transform.SetAsLastSibling();
        }

        // At this point the cache holds only items not used in this update, so hiding them removes
        // leftovers from earlier groups.
        foreach (var kvp in m_cachedStatItems)
        {
            foreach (var statItem in kvp.Value)
            {
                if (statItem.gameObject.activeSelf)
                {
                    statItem.gameObject.SetActive(false);
                }
            }
        }
    }
}
